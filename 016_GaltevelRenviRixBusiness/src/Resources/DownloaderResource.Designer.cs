namespace Galtevel.RenviRix.Business.Resources {
    /// <summary>Strongly-typed resource accessor for the Downloader module.</summary>
    [global::System.CodeDom.Compiler.GeneratedCodeAttribute("System.Resources.Tools.StronglyTypedResourceBuilder", "17.0.0.0")]
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
    internal class DownloaderResource {
        private static global::System.Resources.ResourceManager resourceMan;
        private static global::System.Globalization.CultureInfo resourceCulture;
        internal DownloaderResource() {
        }
        [global::System.ComponentModel.EditorBrowsableAttribute(global::System.ComponentModel.EditorBrowsableState.Advanced)]
        internal static global::System.Resources.ResourceManager ResourceManager {
            get {
                if (object.ReferenceEquals(resourceMan, null)) {
                    global::System.Resources.ResourceManager temp = new global::System.Resources.ResourceManager("Galtevel.RenviRix.Business.Resources.DownloaderResource", typeof(DownloaderResource).Assembly);
                    resourceMan = temp;
                }
                return resourceMan;
            }
        }
        [global::System.ComponentModel.EditorBrowsableAttribute(global::System.ComponentModel.EditorBrowsableState.Advanced)]
        internal static global::System.Globalization.CultureInfo Culture {
            get {
                return resourceCulture;
            }
            set {
                resourceCulture = value;
            }
        }

        internal static string Bilibili_DiskFull {
            get {
                return ResourceManager.GetString("Bilibili.DiskFull", resourceCulture);
            }
        }

        internal static string Bilibili_Favorites {
            get {
                return ResourceManager.GetString("Bilibili.Favorites", resourceCulture);
            }
        }

        internal static string Bilibili_Favorites_Description {
            get {
                return ResourceManager.GetString("Bilibili.Favorites.Description", resourceCulture);
            }
        }

        internal static string Bilibili_FavoritesNotFound {
            get {
                return ResourceManager.GetString("Bilibili.FavoritesNotFound", resourceCulture);
            }
        }

        internal static string Bilibili_NotLoggedIn {
            get {
                return ResourceManager.GetString("Bilibili.NotLoggedIn", resourceCulture);
            }
        }

        internal static string Bilibili_RiskControl {
            get {
                return ResourceManager.GetString("Bilibili.RiskControl", resourceCulture);
            }
        }

        internal static string Bilibili_RiskControlWaiting {
            get {
                return ResourceManager.GetString("Bilibili.RiskControlWaiting", resourceCulture);
            }
        }

        internal static string Bilibili_Skip_AccessDenied {
            get {
                return ResourceManager.GetString("Bilibili.Skip.AccessDenied", resourceCulture);
            }
        }

        internal static string Bilibili_Skip_CdnUnavailable {
            get {
                return ResourceManager.GetString("Bilibili.Skip.CdnUnavailable", resourceCulture);
            }
        }

        internal static string Bilibili_Skip_Deleted {
            get {
                return ResourceManager.GetString("Bilibili.Skip.Deleted", resourceCulture);
            }
        }

        internal static string Bilibili_Skip_InteractiveVideo {
            get {
                return ResourceManager.GetString("Bilibili.Skip.InteractiveVideo", resourceCulture);
            }
        }

        internal static string Bilibili_Skip_InvalidItem {
            get {
                return ResourceManager.GetString("Bilibili.Skip.InvalidItem", resourceCulture);
            }
        }

        internal static string Bilibili_Skip_MergeFailed {
            get {
                return ResourceManager.GetString("Bilibili.Skip.MergeFailed", resourceCulture);
            }
        }

        internal static string Bilibili_Skip_PgcEpisodeNotSupported {
            get {
                return ResourceManager.GetString("Bilibili.Skip.PgcEpisodeNotSupported", resourceCulture);
            }
        }

        internal static string Bilibili_Skip_PgcMemberOrPaid {
            get {
                return ResourceManager.GetString("Bilibili.Skip.PgcMemberOrPaid", resourceCulture);
            }
        }

        internal static string Bilibili_Skip_PreviewOnly {
            get {
                return ResourceManager.GetString("Bilibili.Skip.PreviewOnly", resourceCulture);
            }
        }

        internal static string Bilibili_Skip_PrivateToUploader {
            get {
                return ResourceManager.GetString("Bilibili.Skip.PrivateToUploader", resourceCulture);
            }
        }

        internal static string Bilibili_Skip_RegionRestrictedOrHidden {
            get {
                return ResourceManager.GetString("Bilibili.Skip.RegionRestrictedOrHidden", resourceCulture);
            }
        }

        internal static string Bilibili_Skip_SupporterOnly {
            get {
                return ResourceManager.GetString("Bilibili.Skip.SupporterOnly", resourceCulture);
            }
        }

        internal static string Bilibili_Skip_SupporterOnlyPreview {
            get {
                return ResourceManager.GetString("Bilibili.Skip.SupporterOnlyPreview", resourceCulture);
            }
        }

        internal static string Bilibili_Skip_Unavailable {
            get {
                return ResourceManager.GetString("Bilibili.Skip.Unavailable", resourceCulture);
            }
        }

        internal static string Bilibili_Skip_UnderReview {
            get {
                return ResourceManager.GetString("Bilibili.Skip.UnderReview", resourceCulture);
            }
        }

        internal static string Bilibili_Skip_UnsupportedAudio {
            get {
                return ResourceManager.GetString("Bilibili.Skip.UnsupportedAudio", resourceCulture);
            }
        }

        internal static string Bilibili_Skip_UnsupportedCollection {
            get {
                return ResourceManager.GetString("Bilibili.Skip.UnsupportedCollection", resourceCulture);
            }
        }

        internal static string Bilibili_Skip_UnsupportedItemType {
            get {
                return ResourceManager.GetString("Bilibili.Skip.UnsupportedItemType", resourceCulture);
            }
        }

        internal static string Bilibili_Skip_UnsupportedOgvEpisode {
            get {
                return ResourceManager.GetString("Bilibili.Skip.UnsupportedOgvEpisode", resourceCulture);
            }
        }

        internal static string Bilibili_SkipFooter {
            get {
                return ResourceManager.GetString("Bilibili.SkipFooter", resourceCulture);
            }
        }

        internal static string Bilibili_SkipNotice {
            get {
                return ResourceManager.GetString("Bilibili.SkipNotice", resourceCulture);
            }
        }

        internal static string BilibiliDownloadTaskType_Favorites {
            get {
                return ResourceManager.GetString("BilibiliDownloadTaskType.Favorites", resourceCulture);
            }
        }

        internal static string BilibiliNamingFields_AId {
            get {
                return ResourceManager.GetString("BilibiliNamingFields.AId", resourceCulture);
            }
        }

        internal static string BilibiliNamingFields_BvId {
            get {
                return ResourceManager.GetString("BilibiliNamingFields.BvId", resourceCulture);
            }
        }

        internal static string BilibiliNamingFields_CId {
            get {
                return ResourceManager.GetString("BilibiliNamingFields.CId", resourceCulture);
            }
        }

        internal static string BilibiliNamingFields_Extension {
            get {
                return ResourceManager.GetString("BilibiliNamingFields.Extension", resourceCulture);
            }
        }

        internal static string BilibiliNamingFields_PartName {
            get {
                return ResourceManager.GetString("BilibiliNamingFields.PartName", resourceCulture);
            }
        }

        internal static string BilibiliNamingFields_PartNo {
            get {
                return ResourceManager.GetString("BilibiliNamingFields.PartNo", resourceCulture);
            }
        }

        internal static string BilibiliNamingFields_PostTitle {
            get {
                return ResourceManager.GetString("BilibiliNamingFields.PostTitle", resourceCulture);
            }
        }

        internal static string BilibiliNamingFields_QualityName {
            get {
                return ResourceManager.GetString("BilibiliNamingFields.QualityName", resourceCulture);
            }
        }

        internal static string BilibiliNamingFields_UploaderId {
            get {
                return ResourceManager.GetString("BilibiliNamingFields.UploaderId", resourceCulture);
            }
        }

        internal static string BilibiliNamingFields_UploaderName {
            get {
                return ResourceManager.GetString("BilibiliNamingFields.UploaderName", resourceCulture);
            }
        }

        internal static string Cien_Creator {
            get {
                return ResourceManager.GetString("Cien.Creator", resourceCulture);
            }
        }

        internal static string Cien_Creator_Description {
            get {
                return ResourceManager.GetString("Cien.Creator.Description", resourceCulture);
            }
        }

        internal static string Cien_Following {
            get {
                return ResourceManager.GetString("Cien.Following", resourceCulture);
            }
        }

        internal static string Cien_Following_Description {
            get {
                return ResourceManager.GetString("Cien.Following.Description", resourceCulture);
            }
        }

        internal static string Cien_SinglePost {
            get {
                return ResourceManager.GetString("Cien.SinglePost", resourceCulture);
            }
        }

        internal static string Cien_SinglePost_Description {
            get {
                return ResourceManager.GetString("Cien.SinglePost.Description", resourceCulture);
            }
        }

        internal static string CienDownloadTaskType_Creator {
            get {
                return ResourceManager.GetString("CienDownloadTaskType.Creator", resourceCulture);
            }
        }

        internal static string CienDownloadTaskType_Following {
            get {
                return ResourceManager.GetString("CienDownloadTaskType.Following", resourceCulture);
            }
        }

        internal static string CienDownloadTaskType_SinglePost {
            get {
                return ResourceManager.GetString("CienDownloadTaskType.SinglePost", resourceCulture);
            }
        }

        internal static string CienNamingFields_ArticleId {
            get {
                return ResourceManager.GetString("CienNamingFields.ArticleId", resourceCulture);
            }
        }

        internal static string CienNamingFields_ArticleTitle {
            get {
                return ResourceManager.GetString("CienNamingFields.ArticleTitle", resourceCulture);
            }
        }

        internal static string CienNamingFields_AuthorId {
            get {
                return ResourceManager.GetString("CienNamingFields.AuthorId", resourceCulture);
            }
        }

        internal static string CienNamingFields_AuthorName {
            get {
                return ResourceManager.GetString("CienNamingFields.AuthorName", resourceCulture);
            }
        }

        internal static string CienNamingFields_Extension {
            get {
                return ResourceManager.GetString("CienNamingFields.Extension", resourceCulture);
            }
        }

        internal static string CienNamingFields_FileNo {
            get {
                return ResourceManager.GetString("CienNamingFields.FileNo", resourceCulture);
            }
        }

        internal static string CienNamingFields_PublishDate {
            get {
                return ResourceManager.GetString("CienNamingFields.PublishDate", resourceCulture);
            }
        }

        internal static string DownloaderSource_Bilibili {
            get {
                return ResourceManager.GetString("DownloaderSource.Bilibili", resourceCulture);
            }
        }

        internal static string DownloaderSource_Cien {
            get {
                return ResourceManager.GetString("DownloaderSource.Cien", resourceCulture);
            }
        }

        internal static string DownloaderSource_ExHentai {
            get {
                return ResourceManager.GetString("DownloaderSource.ExHentai", resourceCulture);
            }
        }

        internal static string DownloaderSource_Fanbox {
            get {
                return ResourceManager.GetString("DownloaderSource.Fanbox", resourceCulture);
            }
        }

        internal static string DownloaderSource_Fantia {
            get {
                return ResourceManager.GetString("DownloaderSource.Fantia", resourceCulture);
            }
        }

        internal static string DownloaderSource_Patreon {
            get {
                return ResourceManager.GetString("DownloaderSource.Patreon", resourceCulture);
            }
        }

        internal static string DownloaderSource_Pixiv {
            get {
                return ResourceManager.GetString("DownloaderSource.Pixiv", resourceCulture);
            }
        }

        internal static string DownloadNotices_Summary {
            get {
                return ResourceManager.GetString("DownloadNotices.Summary", resourceCulture);
            }
        }

        internal static string DownloadNotices_Truncated {
            get {
                return ResourceManager.GetString("DownloadNotices.Truncated", resourceCulture);
            }
        }

        internal static string DownloadPathNotSet {
            get {
                return ResourceManager.GetString("DownloadPathNotSet", resourceCulture);
            }
        }

        internal static string ExHentai_List {
            get {
                return ResourceManager.GetString("ExHentai.List", resourceCulture);
            }
        }

        internal static string ExHentai_List_Description {
            get {
                return ResourceManager.GetString("ExHentai.List.Description", resourceCulture);
            }
        }

        internal static string ExHentai_SingleWork {
            get {
                return ResourceManager.GetString("ExHentai.SingleWork", resourceCulture);
            }
        }

        internal static string ExHentai_SingleWork_Description {
            get {
                return ResourceManager.GetString("ExHentai.SingleWork.Description", resourceCulture);
            }
        }

        internal static string ExHentai_Torrent {
            get {
                return ResourceManager.GetString("ExHentai.Torrent", resourceCulture);
            }
        }

        internal static string ExHentai_Torrent_Description {
            get {
                return ResourceManager.GetString("ExHentai.Torrent.Description", resourceCulture);
            }
        }

        internal static string ExHentai_Watched {
            get {
                return ResourceManager.GetString("ExHentai.Watched", resourceCulture);
            }
        }

        internal static string ExHentai_Watched_Description {
            get {
                return ResourceManager.GetString("ExHentai.Watched.Description", resourceCulture);
            }
        }

        internal static string ExHentaiDownloadTaskType_List {
            get {
                return ResourceManager.GetString("ExHentaiDownloadTaskType.List", resourceCulture);
            }
        }

        internal static string ExHentaiDownloadTaskType_SingleWork {
            get {
                return ResourceManager.GetString("ExHentaiDownloadTaskType.SingleWork", resourceCulture);
            }
        }

        internal static string ExHentaiDownloadTaskType_Torrent {
            get {
                return ResourceManager.GetString("ExHentaiDownloadTaskType.Torrent", resourceCulture);
            }
        }

        internal static string ExHentaiDownloadTaskType_Watched {
            get {
                return ResourceManager.GetString("ExHentaiDownloadTaskType.Watched", resourceCulture);
            }
        }

        internal static string ExHentaiNamingFields_Category {
            get {
                return ResourceManager.GetString("ExHentaiNamingFields.Category", resourceCulture);
            }
        }

        internal static string ExHentaiNamingFields_Extension {
            get {
                return ResourceManager.GetString("ExHentaiNamingFields.Extension", resourceCulture);
            }
        }

        internal static string ExHentaiNamingFields_GalleryId {
            get {
                return ResourceManager.GetString("ExHentaiNamingFields.GalleryId", resourceCulture);
            }
        }

        internal static string ExHentaiNamingFields_GalleryToken {
            get {
                return ResourceManager.GetString("ExHentaiNamingFields.GalleryToken", resourceCulture);
            }
        }

        internal static string ExHentaiNamingFields_Name {
            get {
                return ResourceManager.GetString("ExHentaiNamingFields.Name", resourceCulture);
            }
        }

        internal static string ExHentaiNamingFields_PageTitle {
            get {
                return ResourceManager.GetString("ExHentaiNamingFields.PageTitle", resourceCulture);
            }
        }

        internal static string ExHentaiNamingFields_RawName {
            get {
                return ResourceManager.GetString("ExHentaiNamingFields.RawName", resourceCulture);
            }
        }

        internal static string Fanbox_Creator {
            get {
                return ResourceManager.GetString("Fanbox.Creator", resourceCulture);
            }
        }

        internal static string Fanbox_Creator_Description {
            get {
                return ResourceManager.GetString("Fanbox.Creator.Description", resourceCulture);
            }
        }

        internal static string Fanbox_Following {
            get {
                return ResourceManager.GetString("Fanbox.Following", resourceCulture);
            }
        }

        internal static string Fanbox_Following_Description {
            get {
                return ResourceManager.GetString("Fanbox.Following.Description", resourceCulture);
            }
        }

        internal static string Fanbox_SinglePost {
            get {
                return ResourceManager.GetString("Fanbox.SinglePost", resourceCulture);
            }
        }

        internal static string Fanbox_SinglePost_Description {
            get {
                return ResourceManager.GetString("Fanbox.SinglePost.Description", resourceCulture);
            }
        }

        internal static string FanboxDownloadTaskType_Creator {
            get {
                return ResourceManager.GetString("FanboxDownloadTaskType.Creator", resourceCulture);
            }
        }

        internal static string FanboxDownloadTaskType_Following {
            get {
                return ResourceManager.GetString("FanboxDownloadTaskType.Following", resourceCulture);
            }
        }

        internal static string FanboxDownloadTaskType_SinglePost {
            get {
                return ResourceManager.GetString("FanboxDownloadTaskType.SinglePost", resourceCulture);
            }
        }

        internal static string FanboxNamingFields_CreatorId {
            get {
                return ResourceManager.GetString("FanboxNamingFields.CreatorId", resourceCulture);
            }
        }

        internal static string FanboxNamingFields_CreatorName {
            get {
                return ResourceManager.GetString("FanboxNamingFields.CreatorName", resourceCulture);
            }
        }

        internal static string FanboxNamingFields_Extension {
            get {
                return ResourceManager.GetString("FanboxNamingFields.Extension", resourceCulture);
            }
        }

        internal static string FanboxNamingFields_FileNo {
            get {
                return ResourceManager.GetString("FanboxNamingFields.FileNo", resourceCulture);
            }
        }

        internal static string FanboxNamingFields_PostId {
            get {
                return ResourceManager.GetString("FanboxNamingFields.PostId", resourceCulture);
            }
        }

        internal static string FanboxNamingFields_PostTitle {
            get {
                return ResourceManager.GetString("FanboxNamingFields.PostTitle", resourceCulture);
            }
        }

        internal static string FanboxNamingFields_PublishDate {
            get {
                return ResourceManager.GetString("FanboxNamingFields.PublishDate", resourceCulture);
            }
        }

        internal static string Fantia_Creator {
            get {
                return ResourceManager.GetString("Fantia.Creator", resourceCulture);
            }
        }

        internal static string Fantia_Creator_Description {
            get {
                return ResourceManager.GetString("Fantia.Creator.Description", resourceCulture);
            }
        }

        internal static string Fantia_Following {
            get {
                return ResourceManager.GetString("Fantia.Following", resourceCulture);
            }
        }

        internal static string Fantia_Following_Description {
            get {
                return ResourceManager.GetString("Fantia.Following.Description", resourceCulture);
            }
        }

        internal static string Fantia_SinglePost {
            get {
                return ResourceManager.GetString("Fantia.SinglePost", resourceCulture);
            }
        }

        internal static string Fantia_SinglePost_Description {
            get {
                return ResourceManager.GetString("Fantia.SinglePost.Description", resourceCulture);
            }
        }

        internal static string FantiaDownloadTaskType_Creator {
            get {
                return ResourceManager.GetString("FantiaDownloadTaskType.Creator", resourceCulture);
            }
        }

        internal static string FantiaDownloadTaskType_Following {
            get {
                return ResourceManager.GetString("FantiaDownloadTaskType.Following", resourceCulture);
            }
        }

        internal static string FantiaDownloadTaskType_SinglePost {
            get {
                return ResourceManager.GetString("FantiaDownloadTaskType.SinglePost", resourceCulture);
            }
        }

        internal static string FantiaNamingFields_Extension {
            get {
                return ResourceManager.GetString("FantiaNamingFields.Extension", resourceCulture);
            }
        }

        internal static string FantiaNamingFields_FanclubId {
            get {
                return ResourceManager.GetString("FantiaNamingFields.FanclubId", resourceCulture);
            }
        }

        internal static string FantiaNamingFields_FanclubName {
            get {
                return ResourceManager.GetString("FantiaNamingFields.FanclubName", resourceCulture);
            }
        }

        internal static string FantiaNamingFields_FileNo {
            get {
                return ResourceManager.GetString("FantiaNamingFields.FileNo", resourceCulture);
            }
        }

        internal static string FantiaNamingFields_PostId {
            get {
                return ResourceManager.GetString("FantiaNamingFields.PostId", resourceCulture);
            }
        }

        internal static string FantiaNamingFields_PostTitle {
            get {
                return ResourceManager.GetString("FantiaNamingFields.PostTitle", resourceCulture);
            }
        }

        internal static string FantiaNamingFields_PublishDate {
            get {
                return ResourceManager.GetString("FantiaNamingFields.PublishDate", resourceCulture);
            }
        }

        internal static string FfMpegIsNotReady {
            get {
                return ResourceManager.GetString("FfMpegIsNotReady", resourceCulture);
            }
        }

        internal static string InvalidCookie {
            get {
                return ResourceManager.GetString("InvalidCookie", resourceCulture);
            }
        }

        internal static string InvalidFavorites {
            get {
                return ResourceManager.GetString("InvalidFavorites", resourceCulture);
            }
        }

        internal static string Patreon_Creator {
            get {
                return ResourceManager.GetString("Patreon.Creator", resourceCulture);
            }
        }

        internal static string Patreon_Creator_Description {
            get {
                return ResourceManager.GetString("Patreon.Creator.Description", resourceCulture);
            }
        }

        internal static string Patreon_Following {
            get {
                return ResourceManager.GetString("Patreon.Following", resourceCulture);
            }
        }

        internal static string Patreon_Following_Description {
            get {
                return ResourceManager.GetString("Patreon.Following.Description", resourceCulture);
            }
        }

        internal static string Patreon_SinglePost {
            get {
                return ResourceManager.GetString("Patreon.SinglePost", resourceCulture);
            }
        }

        internal static string Patreon_SinglePost_Description {
            get {
                return ResourceManager.GetString("Patreon.SinglePost.Description", resourceCulture);
            }
        }

        internal static string PatreonDownloadTaskType_Creator {
            get {
                return ResourceManager.GetString("PatreonDownloadTaskType.Creator", resourceCulture);
            }
        }

        internal static string PatreonDownloadTaskType_Following {
            get {
                return ResourceManager.GetString("PatreonDownloadTaskType.Following", resourceCulture);
            }
        }

        internal static string PatreonDownloadTaskType_SinglePost {
            get {
                return ResourceManager.GetString("PatreonDownloadTaskType.SinglePost", resourceCulture);
            }
        }

        internal static string PatreonNamingFields_CreatorId {
            get {
                return ResourceManager.GetString("PatreonNamingFields.CreatorId", resourceCulture);
            }
        }

        internal static string PatreonNamingFields_CreatorName {
            get {
                return ResourceManager.GetString("PatreonNamingFields.CreatorName", resourceCulture);
            }
        }

        internal static string PatreonNamingFields_Extension {
            get {
                return ResourceManager.GetString("PatreonNamingFields.Extension", resourceCulture);
            }
        }

        internal static string PatreonNamingFields_FileNo {
            get {
                return ResourceManager.GetString("PatreonNamingFields.FileNo", resourceCulture);
            }
        }

        internal static string PatreonNamingFields_PostId {
            get {
                return ResourceManager.GetString("PatreonNamingFields.PostId", resourceCulture);
            }
        }

        internal static string PatreonNamingFields_PostTitle {
            get {
                return ResourceManager.GetString("PatreonNamingFields.PostTitle", resourceCulture);
            }
        }

        internal static string PatreonNamingFields_PublishDate {
            get {
                return ResourceManager.GetString("PatreonNamingFields.PublishDate", resourceCulture);
            }
        }

        internal static string PatreonNamingFields_TierLevel {
            get {
                return ResourceManager.GetString("PatreonNamingFields.TierLevel", resourceCulture);
            }
        }

        internal static string Pixiv_Following {
            get {
                return ResourceManager.GetString("Pixiv.Following", resourceCulture);
            }
        }

        internal static string Pixiv_Following_Description {
            get {
                return ResourceManager.GetString("Pixiv.Following.Description", resourceCulture);
            }
        }

        internal static string Pixiv_Ranking {
            get {
                return ResourceManager.GetString("Pixiv.Ranking", resourceCulture);
            }
        }

        internal static string Pixiv_Ranking_Description {
            get {
                return ResourceManager.GetString("Pixiv.Ranking.Description", resourceCulture);
            }
        }

        internal static string Pixiv_Search {
            get {
                return ResourceManager.GetString("Pixiv.Search", resourceCulture);
            }
        }

        internal static string Pixiv_Search_Description {
            get {
                return ResourceManager.GetString("Pixiv.Search.Description", resourceCulture);
            }
        }

        internal static string PixivDownloadTaskType_Following {
            get {
                return ResourceManager.GetString("PixivDownloadTaskType.Following", resourceCulture);
            }
        }

        internal static string PixivDownloadTaskType_Ranking {
            get {
                return ResourceManager.GetString("PixivDownloadTaskType.Ranking", resourceCulture);
            }
        }

        internal static string PixivDownloadTaskType_Search {
            get {
                return ResourceManager.GetString("PixivDownloadTaskType.Search", resourceCulture);
            }
        }

        internal static string PixivNamingFields_Extension {
            get {
                return ResourceManager.GetString("PixivNamingFields.Extension", resourceCulture);
            }
        }

        internal static string PixivNamingFields_IllustrationId {
            get {
                return ResourceManager.GetString("PixivNamingFields.IllustrationId", resourceCulture);
            }
        }

        internal static string PixivNamingFields_IllustrationTitle {
            get {
                return ResourceManager.GetString("PixivNamingFields.IllustrationTitle", resourceCulture);
            }
        }

        internal static string PixivNamingFields_PageNo {
            get {
                return ResourceManager.GetString("PixivNamingFields.PageNo", resourceCulture);
            }
        }

        internal static string PixivNamingFields_Tags {
            get {
                return ResourceManager.GetString("PixivNamingFields.Tags", resourceCulture);
            }
        }

        internal static string PixivNamingFields_UploadDate {
            get {
                return ResourceManager.GetString("PixivNamingFields.UploadDate", resourceCulture);
            }
        }

        internal static string PixivNamingFields_UserId {
            get {
                return ResourceManager.GetString("PixivNamingFields.UserId", resourceCulture);
            }
        }

        internal static string PixivNamingFields_UserName {
            get {
                return ResourceManager.GetString("PixivNamingFields.UserName", resourceCulture);
            }
        }

        internal static string TransientNetworkErrorRetrying {
            get {
                return ResourceManager.GetString("TransientNetworkErrorRetrying", resourceCulture);
            }
        }
    }
}

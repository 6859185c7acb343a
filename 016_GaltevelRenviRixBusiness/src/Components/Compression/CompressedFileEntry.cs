/*
 * Holds an archive member's path and byte size.
 */
namespace Galtevel.RenviRix.Business.Components.Compression
{
    /// <summary>
    /// 压缩文件条目。
    /// </summary>
    public class CompressedFileEntry
    {
        public string Path { get; set; } = null!;
        public long Size { get; set; }

        /// <summary>
        /// Bytes divided by 1024 twice; 1,572,864 bytes gives 1.5.
        /// </summary>
        public decimal SizeInMb => (decimal)Size / 1024 / 1024;
    }
}

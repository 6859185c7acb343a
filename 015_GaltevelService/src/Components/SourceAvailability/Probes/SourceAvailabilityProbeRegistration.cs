/*
 * Sets up the source-availability probes and the named HttpClients they use, all through the
 * dependency-injection container. Each named client gets an infinite timeout, has logging removed,
 * and gets a proxy-aware primary handler. Each handler takes a proxy from GaltevelWebProxy scoped
 * to a download tool and third party, and a URI predicate where one is given. The probes are then
 * registered as singletons under ISourceAvailabilityProbe, with GoFile's session and token as
 * shared singletons.
 */
using Galtevel.Abstractions.Components.Network;
using Galtevel.RenviRix.Models.Constants;
using Galtevel.Modules.Downloader.Cloud;
using Galtevel.Service.Components.CloudDownloads.TeraBox;
using Galtevel.Service.Components.CloudDownloads.WebProviders;
using Microsoft.Extensions.DependencyInjection;

namespace Galtevel.Service.Components.SourceAvailability.Probes;

public static class SourceAvailabilityProbeRegistration
{
    public static IServiceCollection AddSourceAvailabilityProbes(this IServiceCollection services)
    {
        // With Timeout.InfiniteTimeSpan the HttpClient never times out a request itself, so a
        // request ends only through its cancellation token or the handler.
        services.AddHttpClient("Galtevel.SourceAvailability.GoFile", client =>
        {
            client.Timeout = Timeout.InfiniteTimeSpan;
            client.DefaultRequestHeaders.UserAgent.ParseAdd(
                "Mozilla/5.0 Galtevel-SourceAvailability/1.0");
        }).RemoveAllLoggers()
            .ConfigurePrimaryHttpMessageHandler(sp =>
                GoFileMetadataHttp.Create(
                    sp.GetRequiredService<GaltevelWebProxy>().ForDownloadTool(
                        "gallery-dl",
                        ThirdPartyId.GoFile)));

        // As singletons, one session and one token instance are shared by every consumer for the
        // container's lifetime.
        services.AddSingleton<GoFileAnonymousSession>();
        services.AddSingleton<IGoFileWebsiteToken, GoFileWebsiteToken>();

        services.AddHttpClient("Galtevel.SourceAvailability.Pixeldrain", client =>
        {
            client.Timeout = Timeout.InfiniteTimeSpan;
            client.DefaultRequestHeaders.UserAgent.ParseAdd(
                "Galtevel-SourceAvailability/1.0");
        }).RemoveAllLoggers()
            .ConfigurePrimaryHttpMessageHandler(sp =>
                new ProxyAwarePublicHttpHandler(
                    sp.GetRequiredService<GaltevelWebProxy>()
                        .ForDownloadTool(
                            "gallery-dl",
                            ThirdPartyId.Pixeldrain),
                    pixeldrainUrl =>
                        pixeldrainUrl.Scheme == Uri.UriSchemeHttps &&
                        pixeldrainUrl.IdnHost == "pixeldrain.com" &&
                        pixeldrainUrl.IsDefaultPort &&
                        pixeldrainUrl.UserInfo.Length == 0 &&
                        pixeldrainUrl.AbsolutePath.StartsWith(
                            "/api/",
                            StringComparison.Ordinal)));

        // The allowed endpoints come from GoogleDriveFolderAvailabilityProbe.AllowedEndpoint, and
        // the proxy is scoped to the gdown tool.
        services.AddHttpClient("Galtevel.SourceAvailability.GoogleDriveFolder", client =>
        {
            client.Timeout = Timeout.InfiniteTimeSpan;
        })
            .RemoveAllLoggers()
            .ConfigurePrimaryHttpMessageHandler(
                sp => ProxyAwarePublicHttpHandler.ForFixedMetadataEndpoints(
                    sp.GetRequiredService<GaltevelWebProxy>().ForDownloadTool(
                        "gdown",
                        ThirdPartyId.GoogleDrive),
                    GoogleDriveFolderAvailabilityProbe.AllowedEndpoint));

        // Only an exact AbsoluteUri match with MegaPublicShare.MetadataEndpoint passes, so any
        // change in query or path is rejected. This client name lacks the
        // Galtevel.SourceAvailability prefix, so lookups must use it verbatim.
        services.AddHttpClient("Mega.PublicShareMetadata", client =>
        {
            client.Timeout = Timeout.InfiniteTimeSpan;
        })
            .RemoveAllLoggers()
            .ConfigurePrimaryHttpMessageHandler(
                sp => ProxyAwarePublicHttpHandler.ForFixedMetadataEndpoints(
                    sp.GetRequiredService<GaltevelWebProxy>().ForDownloadTool(
                        "megacmd",
                        ThirdPartyId.Mega),
                    uri => uri.AbsoluteUri ==
                            Modules.Downloader.Cloud.MegaPublicShare.MetadataEndpoint.AbsoluteUri));

        // This client takes the unscoped proxy with no URI predicate, and asks the handler to keep
        // the request method across redirects.
        services.AddHttpClient("Galtevel.SourceAvailability.Http", client =>
        {
            client.Timeout = Timeout.InfiniteTimeSpan;
            client.DefaultRequestHeaders.UserAgent.ParseAdd(
                "Galtevel-SourceAvailability/1.0");
        }).RemoveAllLoggers()
            .ConfigurePrimaryHttpMessageHandler(sp =>
                new ProxyAwarePublicHttpHandler(
                    sp.GetRequiredService<GaltevelWebProxy>(),
                    preserveMethodAcrossRedirects: true));

        // Resolving IEnumerable<ISourceAvailabilityProbe> returns these registrations in this
        // order, which puts the HTTP probe second to last and the unsupported probe last.
        services.AddSingleton<ISourceAvailabilityProbe, BaiduShareAvailabilityProbe>();
        services.AddSingleton<ISourceAvailabilityProbe, GoFileAvailabilityProbe>();
        services.AddSingleton<PixeldrainAvailabilityProbe>();
        // Forwarding to the concrete registration means the concrete type and this interface entry
        // resolve to the same Pixeldrain instance.
        services.AddSingleton<ISourceAvailabilityProbe>(sp => sp.GetRequiredService<PixeldrainAvailabilityProbe>());
        services.AddSingleton<ISourceAvailabilityProbe, GoogleDriveFolderAvailabilityProbe>();
        services.AddSingleton<ISourceAvailabilityProbe, MegaAvailabilityProbe>();
        services.AddSingleton<ISourceAvailabilityProbe, SharePointAvailabilityProbe>();
        services.AddSingleton<ISourceAvailabilityProbe, TeraBoxSourceAvailabilityProbe>();
        services.AddSingleton<ISourceAvailabilityProbe, HttpSourceAvailabilityProbe>();
        services.AddSingleton<ISourceAvailabilityProbe, UnsupportedSourceAvailabilityProbe>();

        // Returns the same collection so registrations can be chained.
        return services;
    }
}

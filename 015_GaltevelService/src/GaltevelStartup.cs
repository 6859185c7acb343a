/*
 * Registers the service's dependencies against one data directory, then builds the request
 * pipeline over them. ConfigureServices has to run first, because Configure resolves the database
 * context (to migrate it) and ServiceCorsOrigins from the built provider. Options of each type
 * live in a JSON file under the data directory, read and saved through one singleton manager per
 * type. A global MVC filter turns known error kinds raised by actions into 400 or 404 answers.
 */
using Bootstrap.Components.Configuration.Abstractions;
using Bootstrap.Models.ResponseModels;
using Galtevel.Abstractions.Components.Localization;
using Galtevel.Abstractions.Components.Network;
using Galtevel.Abstractions.Components.Tasks;
using Galtevel.Abstractions.Components.FileSystem;
using Galtevel.Abstractions.Services;
using Galtevel.Modules.Acquisition.Components.Workflow;
using Galtevel.Modules.Workflow.Abstractions.Components;
using Galtevel.Modules.Workflow.Artifacts;
using Galtevel.Modules.Player.Extensions;
using Galtevel.Modules.Player.Services;
using Galtevel.Modules.Workflow.Extensions;
using Galtevel.RenviRix.Business.Components.Artifacts;
using Galtevel.RenviRix.Business.Components.PostParser.Models.Domain;
using Galtevel.RenviRix.Business.Components.PostParser.Workflow;
using Galtevel.Service.Components.Workflow;
using Galtevel.RenviRix.Business.Services;
using Galtevel.Infrastructures.Components.App;
using Galtevel.Modules.Federation.Identity;
using Galtevel.Modules.Bittorrent.Abstractions;
using Galtevel.Modules.Bittorrent.Components;
using Galtevel.Modules.Downloader.Abstractions;
using Galtevel.Modules.Downloader.Components;
using Galtevel.Modules.HttpDownloads.Abstractions;
using Galtevel.Modules.HttpDownloads.Components;
using Galtevel.RenviRix.Business;
using Galtevel.RenviRix.Business.Components.CollectionMemo;
using Galtevel.Modules.RemoteAccess.Abstractions.Components;
using Galtevel.Modules.RemoteAccess.Abstractions.Services;
using Galtevel.Modules.RemoteAccess.Components.Pairing;
using Galtevel.RenviRix.Business.Components.Gui;
using Galtevel.Service.Components.Access;
using Galtevel.Service.Components.Acquisition.Planning;
using Galtevel.RenviRix.Business.Components.PostParser.Extensions;
using Galtevel.Service.Components.Changelog;
using Galtevel.Service.Components.RemoteAccess;
using Galtevel.Service.Components.Federation;
using Galtevel.Service.Components.Federation.MetadataReplicas;
using Galtevel.Service.Components.Localization;
using Galtevel.Service.Components.CloudDownloads;
using Galtevel.Service.Components.DownloadIntents;
using Galtevel.Service.Components.Downloader;
using Galtevel.Service.Components.Mcp;
using Galtevel.Service.Components.ModelBinding;
using Galtevel.Service.Components.SourceAvailability;
using Galtevel.Service.Components.SourceAvailability.Probes;
using Galtevel.Service.Services;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.Filters;
using Microsoft.AspNetCore.SignalR;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection.Extensions;

namespace Galtevel.Service;

/// <summary>
/// Builds the web service the desktop app hosts: its services over the data directory, the
/// database, and the HTTP pipeline.
/// </summary>
public sealed class GaltevelStartup
{
    /// <summary>
    /// Joined to the data directory for the SQLite connection string below.
    /// </summary>
    public const string DatabaseFileName = "galtevel.db";

    /// <summary>
    /// Several registrations capture dataDirectory (AppService, the database, download folders,
    /// access sessions, player preferences), so all of them share one directory.
    /// </summary>
    public static void ConfigureServices(IServiceCollection services, string dataDirectory)
    {
        // The directory is created first so the SQLite file and the file-backed services can write
        // into it.
        Directory.CreateDirectory(dataDirectory);
        services.AddSingleton(new AppService(dataDirectory));
        // An open generic registration gives one manager per options type T, kept for the app's
        // lifetime.
        services.AddSingleton(typeof(IBOptionsManager<>), typeof(DataDirectoryOptionsManager<>));
        // IBOptions<T> reads through that same singleton manager, so a SaveAsync is visible to
        // every reader.
        services.AddSingleton(typeof(IBOptions<>), typeof(DataDirectoryOptions<>));
        // The context is scoped, one per request or scope, over the data directory's SQLite file.
        services.AddDbContext<GaltevelDbContext>(o =>
            o.UseSqlite($"Data Source={Path.Combine(dataDirectory, DatabaseFileName)}"));
        services.AddScoped<IResourceService, ResourceService>();
        services.AddScoped<IResourceProfileService, ResourceProfileService>();
        services.AddScoped<IMediaPathGuard, MediaPathGuard>();
        services.AddSingleton<AcquisitionLocalRecoveryBatchService>();
        // The hosted service is the same singleton instance, not a second one, so callers and the
        // host share its state.
        services.AddHostedService(sp => sp.GetRequiredService<AcquisitionLocalRecoveryBatchService>());
        services.AddSingleton<ChangelogService>();
        services.AddSingleton<ResourceUsageService>();
        services.AddSingleton<FederationStateStore>();
        // Both lookups resolve to one FederationStateStore instance, which acts as the node
        // identity.
        services.AddSingleton<INodeIdentityProvider>(sp => sp.GetRequiredService<FederationStateStore>());
        services.AddSingleton<ManagedLibraryMappingTreeTokens>();
        services.AddSingleton<MetadataSourceJournalGate>();
        services.AddScoped<ManagedLibraryService>();
        services.AddScoped<SourceResourceProfileService>();
        services.AddScoped<AcquisitionPlanService>();
        services.AddScoped<CollectionMemoService>();
        services.AddScoped<ManagedLibraryMappingTreeService>();
        services.AddScoped<MetadataSourceFeed>();
        services.AddSingleton<IFederationDataDirectory, FederationDataDirectory>();
        services.AddSingleton<MetadataReplicaStore>();
        services.AddSingleton<MetadataReplicaRegistry>();
        services.AddSingleton<MetadataSyncActivityStore>();
        services.AddSingleton<MetadataReplicaCoordinator>();
        services.AddSingleton<MetadataReplicaQuery>();
        services.AddSingleton<ManagedMetadataReader>();
        services.AddScoped<MetadataReplicaSyncService>();
        services.AddSingleton<IGaltevelLocalizer, GaltevelLocalizer>();
        // TryAdd leaves any BTaskManager registered earlier in place.
        services.TryAddSingleton<BTaskManager>();
        services.AddSingleton<AbstractPredefinedBTaskBuilder, MetadataSyncTask>();
        services.AddHostedService<PredefinedBTaskHost>();
        // This registers IHttpClientFactory, which the probes use through their named clients.
        services.AddHttpClient();
        services.AddSingleton<IHttpDownloader, HttpDownloader>();
        services.AddSingleton<ITorrentDownloader, TorrentEngine.StandInTorrentDownloader>();
        // Download folders are passed as functions, so the path is computed when the manager asks
        // for it: downloads/http here and downloads/bt below.
        services.AddSingleton<IHttpDownloadManager>(sp => new HttpDownloadManager(
            sp.GetRequiredService<IHttpDownloader>(), () => Path.Combine(dataDirectory, "downloads", "http"),
            appDataDirectory: () => dataDirectory));
        services.AddSingleton<IBtDownloadManager>(sp => new BtDownloadManager(
            sp.GetRequiredService<ITorrentDownloader>(), () => Path.Combine(dataDirectory, "downloads", "bt"),
            appDataDirectory: () => dataDirectory));
        services.AddHostedService<DownloadManagersHost>();
        services.AddScoped<IDownloadTaskRegistry, DownloadTaskRegistry>();
        services.AddScoped<DownloadIntentService>();
        services.AddScoped<CloudDownloadOwnedCopyService>();
        // One instance for the app, built over the data directory with the system clock.
        services.AddSingleton(new InstanceAccessSessions(dataDirectory, TimeProvider.System));
        services.AddSingleton<RemoteDeviceAuthenticator>();
        services.AddSingleton<IManagedServerService, ManagedServerService>();
        services.AddSingleton<ServiceCorsOrigins>();
        services.AddSingleton<IRemoteAccessService, RemoteAccessService>();
        services.AddCors();
        // Every SignalR hub call passes through InstanceAccessHubFilter.
        services.AddSignalR(o => o.AddFilter<InstanceAccessHubFilter>());
        services.AddGaltevelMcp();
        services.AddSingleton<GaltevelWebProxy>();
        // The batch service picks the first probe, in the order registered here, that accepts a
        // link.
        services.AddSourceAvailabilityProbes();
        // Scoped because it depends on the scoped GaltevelDbContext.
        services.AddScoped<SourceAvailabilityBatchService>();
        services.AddPostParser();
        services.AddWorkflow<GaltevelDbContext>();
        // The player's device preferences file sits directly in the data directory.
        services.AddPlayerModule(o => o.DevicePlaybackPreferencesFile =
            () => Path.Combine(dataDirectory, DevicePlaybackPreferencesStore.FileName));
        // GetService yields null when no IUserStoragePolicy is registered, so the store is built
        // without one.
        services.AddScoped<IArtifactOperationStore>(sp => new ArtifactOperationStore(sp.GetRequiredService<GaltevelDbContext>(),
            sp.GetRequiredService<AppService>(), sp.GetService<IUserStoragePolicy>()));
        // There are several IWorkflowItemTypeDescriptor registrations. Resolving IEnumerable gives
        // all of them in this order, while resolving just one gives the last, the post-parser
        // descriptor.
        services.AddSingleton<IWorkflowTrigger, AcquisitionStatusChangedTrigger>();
        services.AddSingleton<IWorkflowItemTypeDescriptor, AcquisitionItemTypeDescriptor>();
        services.AddSingleton<IWorkflowItemTypeDescriptor, AcquisitionStatusChangeItemTypeDescriptor>();
        services.AddSingleton<IWorkflowItemTypeDescriptor, SubscriptionAnyItemTypeDescriptor>();
        services.AddSingleton<IWorkflowItemTypeDescriptor, PixivIllustItemTypeDescriptor>();
        services.AddSingleton<IWorkflowItemTypeDescriptor, ExHentaiGalleryItemTypeDescriptor>();
        services.AddSingleton<IWorkflowItemTypeDescriptor, SearchQueryItemTypeDescriptor>();
        services.AddSingleton<IWorkflowItemTypeDescriptor, DownloaderCompletedItemTypeDescriptor>();
        // A fixed instance with its own item key, display name and item type.
        services.AddSingleton<IWorkflowItemTypeDescriptor>(
            new PostParserItemTypeDescriptor("item.postParser.task", "Post parser task", typeof(PostParserTask)));

        // The binder and filters added here apply to every controller action in both assemblies.
        services.AddControllers(o =>
            {
                FlagsEnumModelBinderProvider.Register(o.ModelBinderProviders);
                // Registered as one shared instance for all actions.
                o.Filters.Add(new ErrorResponseFilter());
                o.Filters.Add(new ManagedLibraryEpochFilter());
                o.Conventions.Add(new McpApiCatalog.AllActionsVisible());
            })
            .AddApplicationPart(typeof(GaltevelStartup).Assembly)
            .AddApplicationPart(typeof(GaltevelDbContext).Assembly)
            .AddNewtonsoftJson();
    }

    /// <summary>
    /// Runs on the built app, after ConfigureServices.
    /// </summary>
    public static void Configure(WebApplication app)
    {
        // Scoped services must be resolved from a scope; this one is disposed once the migrations
        // are done.
        using (var scope = app.Services.CreateScope())
        {
            // Pending migrations are applied before any request is served.
            scope.ServiceProvider.GetRequiredService<GaltevelDbContext>().Database.Migrate();
        }

        // Before routing: a tool call runs through everything registered after it.
        app.UseGaltevelMcp();
        // Routing runs before the middlewares below so they can see the matched endpoint and its
        // metadata, such as the RemoteAccessibleAttribute set on /mcp.
        app.UseRouting();
        // The remote access check runs first, then the instance password, then federation
        // administration.
        app.UseMiddleware<RemoteAccessMiddleware>();
        app.UseMiddleware<InstanceAccessMiddleware>();
        app.UseMiddleware<FederationAdministrationMiddleware>();
        // CORS is used only when the dev server is trusted. Credentials are allowed, so origins
        // must be listed rather than opened to any origin.
        if (app.Services.GetRequiredService<ServiceCorsOrigins>().TrustsDevServer)
            app.UseCors(p => p.WithOrigins(ServiceCorsOrigins.DevServerOrigins).AllowAnyHeader().AllowAnyMethod().AllowCredentials());
        app.MapControllers();
        // The UI hub; its calls go through InstanceAccessHubFilter.
        app.MapHub<WebGuiHub>("/hub/ui");
        // A remote caller may reach /mcp; each tool call meets the rules of its own route.
        app.MapMcp("/mcp").WithMetadata(new RemoteAccessibleAttribute());
    }

    /// <summary>
    /// Answers the errors the services raise for a bad request (400) or a missing item (404) with a
    /// BaseResponse carrying that code and the message, instead of a 500.
    /// </summary>
    private sealed class ErrorResponseFilter : IExceptionFilter
    {
        /// <summary>
        /// The exception's message becomes the response message unchanged.
        /// </summary>
        public void OnException(ExceptionContext context)
        {
            // Subclasses match too. ArgumentNullException gives 400, and so does
            // ObjectDisposedException, since it derives from InvalidOperationException. For
            // example, SOURCE_AVAILABILITY_BATCH_EMPTY is answered as 400.
            var code = context.Exception switch
            {
                KeyNotFoundException or DirectoryNotFoundException or FileNotFoundException => 404,
                ArgumentException or InvalidOperationException => 400,
                _ => 0
            };
            // Other exceptions are left unhandled and continue to the default handling.
            if (code == 0) return;
            // The body's code and the HTTP status are the same number.
            context.Result = new ObjectResult(new BaseResponse(code, context.Exception.Message)) { StatusCode = code };
            // Marking the exception handled stops it from propagating past MVC.
            context.ExceptionHandled = true;
        }
    }

    /// <summary>Options of type T kept as T's name in JSON under the data directory's options folder.</summary>
    private sealed class DataDirectoryOptionsManager<T>(AppService app) : IBOptionsManager<T> where T : class, new()
    {
        /// <summary>
        /// The file is options/{T's simple name}.json under the data directory.
        /// </summary>
        private readonly JsonFileOptionsManager<T> _inner =
            new(Path.Combine(app.AppDataDirectory, "options", $"{typeof(T).Name}.json"));

        public T Value => _inner.Value;

        public Task SaveAsync(T options) => _inner.SaveAsync(options);
    }

    /// <summary>Reads T through its one manager, so a save is seen by every reader.</summary>
    private sealed class DataDirectoryOptions<T>(IBOptionsManager<T> manager) : IBOptions<T> where T : class, new()
    {
        /// <summary>
        /// Reads the manager on each access; nothing is cached here.
        /// </summary>
        public T Value => manager.Value;
    }
}

/*
 * Registers the player module with a dependency-injection container. It first sets up the options
 * and applies the optional configuration callback. It then adds the module's services, most as
 * singletons. The batch-play resource source and the batch-play service are added as scoped.
 */
using Galtevel.Modules.Player.Abstractions.Components;
using Galtevel.Modules.Player.Abstractions.Models.Domain;
using Galtevel.Modules.Player.Abstractions.Services;
using Galtevel.Modules.Player.Components;
using Galtevel.Modules.Player.Services;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.DependencyInjection.Extensions;

namespace Galtevel.Modules.Player.Extensions;

public static class ServiceCollectionExtensions
{
    /// <summary>
    /// 注册播放器模块的服务：可执行文件定位、进程启动、文件解析、播放器发现、
    /// 设备播放偏好存储，以及批量播放的资源来源与服务。
    /// </summary>
    public static IServiceCollection AddPlayerModule(
        this IServiceCollection services, Action<PlayerModuleOptions>? configure = null)
    {
        services.AddOptions<PlayerModuleOptions>();
        if (configure is not null) services.Configure(configure);

        // TryAdd registers only when the service type has no registration yet, so a host that
        // registers its own implementation before calling this keeps it.
        services.TryAddSingleton<IPlayerExecutableLocator, DefaultPlayerExecutableLocator>();
        services.TryAddSingleton<IBatchPlayProcessLauncher, ProcessBatchPlayLauncher>();

        services.TryAddSingleton<IBatchPlayFileResolver, LocalBatchPlayFileResolver>();

        services.TryAddSingleton<IPlayerDiscoveryService, PlayerDiscoveryService>();
        services.TryAddSingleton<IDevicePlaybackPreferencesStore, DevicePlaybackPreferencesStore>();
        services.TryAddScoped<IBatchPlayResourceSource, ResourceBatchPlaySource>();
        services.TryAddScoped<IBatchPlayService, BatchPlayService>();
        return services;
    }
}

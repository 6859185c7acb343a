/*
 * Each call asks the injected remote access service for its current addresses and hands back a
 * fresh list, so nothing is cached between calls.
 */
using Galtevel.RenviRix.Business.Components.DataSync.Runtime;
using Galtevel.Modules.RemoteAccess.Abstractions.Services;

namespace Galtevel.Service.Components.DataSync
{
    /// <summary>
    /// 把 RemoteAccess 模块提供的可达地址列表适配为
    /// DataSync 模块需要的纯 URL 列表（忽略大小写去重）。
    /// </summary>
    public sealed class ServiceDataSyncHostAddresses : IDataSyncHostAddresses
    {
        private readonly IRemoteAccessService _remoteAccess;

        public ServiceDataSyncHostAddresses(IRemoteAccessService remoteAccess)
        {
            _remoteAccess = remoteAccess;
        }

        public IReadOnlyList<string> GetReachableAddresses() =>
            _remoteAccess.GetReachableAddresses()
                .Select(a => a.Url)
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .ToList();
    }
}

/*
 * Supplies cover image paths that were set by hand on a resource. They are read from its internal
 * cover property. The provider claims every resource, always reports ready and returns its result
 * synchronously inside a completed task.
 */
using System.Linq;
using System.Threading.Tasks;
using Galtevel.Abstractions.Models.Domain;
using Galtevel.Abstractions.Models.Domain.Constants;
using Galtevel.Abstractions.Services;

namespace Galtevel.RenviRix.Business.Components.Providers.Cover
{
    public class ManualCoverProvider : ICoverProvider
    {
        public DataOrigin Origin => DataOrigin.Manual;
        public int Priority => 0;

        public bool AppliesTo(Resource resource) => true;
        public DataStatus GetStatus(Resource resource) => DataStatus.Ready;

        public Task<System.Collections.Generic.List<string>?> GetCoversAsync(Resource resource, System.Threading.CancellationToken ct)
        {
            // Any missing link in the null-conditional chain (properties, pool, cover property or
            // values) leaves paths null. Values are ordered by ascending Scope, and values that
            // are not string lists are dropped.
            var paths = resource.Properties?
                .GetValueOrDefault((int)PropertyPool.Internal)?.GetValueOrDefault((int)InternalProperty.Cover)?.Values?
                .OrderBy(x => x.Scope)
                .Select(x => x.Value as System.Collections.Generic.List<string>)
                .OfType<System.Collections.Generic.List<string>>();

            // A null chain yields a null result rather than an empty list.
            return Task.FromResult(paths == null ? null : CoverPathSelection.FirstAvailable(paths));
        }

        /// <summary>
        /// Invalidation does nothing here.
        /// </summary>
        public Task InvalidateAsync(int resourceId) => Task.CompletedTask;
    }
}

// Stand-in for the maker's framework library "Bootstrap", which no package registry serves:
// the full-table memory cache service. The code only takes it as a dependency and calls none of
// its members, so it holds none.
namespace Bootstrap.Components.Orm;

public class FullMemoryCacheResourceService<TDbContext, TResource, TKey>;

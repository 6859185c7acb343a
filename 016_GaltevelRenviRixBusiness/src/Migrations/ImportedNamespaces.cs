// Namespaces that the migration files import; the types that belong in them come with the
// features that use them. Declared here so that those imports resolve.
namespace Galtevel.Abstractions.Components.Data { }
namespace Galtevel.Abstractions.Components.Database { }
namespace Galtevel.Abstractions.Components.Db { }
namespace Galtevel.RenviRix.Business.Data.EntityFramework { }
namespace Galtevel.RenviRix.Business.Components.Db { }
namespace Galtevel.RenviRix.Business.Components.Configuration.Models.Db { }
namespace Galtevel.RenviRix.Business.Components.Configurations.Db { }

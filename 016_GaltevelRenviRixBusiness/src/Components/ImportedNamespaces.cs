// Namespaces that files under Components import without taking a type from them; the types that
// belong in them come with the features that use them. Declared here so that those imports resolve.
namespace Bootstrap.Components.Logging.LogService.Services { }
namespace Galtevel.RenviRix.Business.Components.General { }
namespace Galtevel.Modules.StandardValue.Extensions { }

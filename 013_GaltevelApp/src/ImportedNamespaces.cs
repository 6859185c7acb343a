// A namespace that DesktopProfileService imports and that holds no type this program has yet.
// Declared here so that the import resolves.
namespace Galtevel.Service.Components.ServerData { }

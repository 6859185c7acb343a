using Microsoft.AspNetCore.SignalR;

namespace Galtevel.RenviRix.Business.Components.Gui;

/// <summary>What the service pushes to a connected UI. Nothing calls it yet.</summary>
public interface IWebGuiClient;

/// <summary>The UI's live connection, mapped at /hub/ui.</summary>
public sealed class WebGuiHub : Hub<IWebGuiClient>;

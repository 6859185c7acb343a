namespace Galtevel.Modules.RemoteAccess.Abstractions.Models;

/// <summary>A base URL this instance answers at, such as http://192.168.1.20:5080.</summary>
public sealed record RemoteAccessAddress(string Url);

using Microsoft.AspNetCore.Http;

namespace Galtevel.Service.Components.OAuth;

/// <summary>Sign-in providers whose callbacks pass the access gate. None is built in this program.</summary>
public static class OAuthProviderRegistry
{
    public static bool IsCallbackRequest(HttpRequest request) => false;
}

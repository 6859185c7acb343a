using System.Security.Cryptography;
using System.Text;

namespace Galtevel.RenviRix.Business.Components.PostParser.Fetchers;

public static class SharedContentPurchasePolicy
{
    /// <summary>The purchasing account's key as 64 uppercase hex digits (SHA-256), so quotes never carry the key itself.</summary>
    public static string HashAccountKey(string accountKey) =>
        Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(accountKey)));
}

using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json.Nodes;

namespace BlogDesk;

/// <summary>
/// Keeps a secret (the website's token) with the username it belongs to, in a file in Log.Dir that
/// only the person signed in to this computer can decrypt.
/// </summary>
public static class CredentialStore
{
    private static string PathOf(string target) => Path.Combine(Log.Dir, target.Replace(':', '-') + ".dat");

    public static string? Read(string target) => Load(target)?["secret"]?.ToString();

    public static string? ReadUser(string target) => Load(target)?["user"]?.ToString();

    public static void Save(string target, string user, string secret)
    {
        var plain = Encoding.UTF8.GetBytes(new JsonObject { ["user"] = user, ["secret"] = secret }.ToJsonString());
        Directory.CreateDirectory(Log.Dir);
        File.WriteAllBytes(PathOf(target), ProtectedData.Protect(plain, null, DataProtectionScope.CurrentUser));
    }

    public static void Delete(string target)
    {
        if (File.Exists(PathOf(target))) File.Delete(PathOf(target));
    }

    /// <summary>A missing file, or one this user can't decrypt, gives null.</summary>
    private static JsonNode? Load(string target)
    {
        try
        {
            var plain = ProtectedData.Unprotect(File.ReadAllBytes(PathOf(target)), null, DataProtectionScope.CurrentUser);
            return JsonNode.Parse(Encoding.UTF8.GetString(plain));
        }
        catch (Exception ex) when (ex is IOException or CryptographicException or System.Text.Json.JsonException or UnauthorizedAccessException)
        {
            return null;
        }
    }
}

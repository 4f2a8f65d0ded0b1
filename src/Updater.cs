using System.IO;
using System.Net.Http;
using System.Security.Cryptography;

namespace BlogDesk;

/// <summary>New versions of Blog Desk, offered by the website and checked before they run.</summary>
public static class Updater
{
    private static readonly HttpClient Http = new() { Timeout = TimeSpan.FromMinutes(30) };

    /// <summary>
    /// The running version. Any "+" suffix in the product version is dropped, so "1.2.0+abc" shows
    /// as "1.2.0".
    /// </summary>
    public static string CurrentDisplay => Application.ProductVersion.Split('+')[0];

    /// <summary>The newer version's number, installer address and SHA-256, or null when this one is the newest.</summary>
    public static async Task<(string, string, string)?> CheckAsync()
    {
        var r = await Api.CallAsync("update");
        string version = Api.S(r, "version");
        if (!Version.TryParse(version, out var offered) || offered <= Version.Parse(CurrentDisplay)) return null;
        return (version, Api.S(r, "url"), Api.S(r, "sha256"));
    }

    /// <summary>Downloads the installer, refuses it unless its SHA-256 matches, then starts it.</summary>
    public static async Task InstallAsync(string version, string url, string sha256)
    {
        var bytes = await Http.GetByteArrayAsync(url);
        using (var sha = SHA256.Create())
        {
            if (!string.Equals(BitConverter.ToString(sha.ComputeHash(bytes)).Replace("-", ""), sha256, StringComparison.OrdinalIgnoreCase))
                throw new InvalidDataException($"The download of Blog Desk {version} was damaged on the way, so it wasn't installed. Try again later.");
        }
        string file = Path.Combine(Path.GetTempPath(), $"BlogDeskSetup-{version}.exe");
        File.WriteAllBytes(file, bytes);
        Ui.Open(file);
    }
}

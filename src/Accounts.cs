using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace BlogDesk;

/// <summary>A call the website refused (a password, a code), or a website we couldn't reach. Shown to the person.</summary>
public class ApiException : Exception
{
    private readonly int _status;
    public ApiException(string message, int status) : base(message) => _status = status;
    /// <summary>
    /// Only 401 asks for a new sign-in. Calls that couldn't reach the website or timed out use
    /// status 0.
    /// </summary>
    public bool SignInNeeded => _status == 401;
}

/// <summary>
/// The website's api.php, reached over HTTPS and signed in with a Bearer token. Only the token
/// the website sends back is kept, never the password.
/// </summary>
public static class Api
{
    /// <summary>The environment variable BLOGDESK_API, when set, points Blog Desk at another website.</summary>
    public static readonly string Url = Environment.GetEnvironmentVariable("BLOGDESK_API") ?? "https://blog.penfield.example/desk/api.php";
    private const string TokenTarget = "BlogDesk:token";
    private static readonly HttpClient Http = new() { Timeout = TimeSpan.FromMinutes(30) };

    /// <summary>The token Keep saved, read again on the next start.</summary>
    public static string? Token { get; private set; } = CredentialStore.Read(TokenTarget);
    /// <summary>The username that token belongs to, saved with it.</summary>
    public static string Username { get; private set; } = CredentialStore.ReadUser(TokenTarget) ?? "";

    public static string Help { get; set; } = "";
    public static bool SignedIn => !string.IsNullOrEmpty(Token);

    /// <summary>One call to the website. Throws <see cref="ApiException"/> with the website's own sentence.</summary>
    public static async Task<JsonObject> CallAsync(string action, object? fields = null)
    {
        // Fields must serialize to a JSON object, such as an anonymous type. "action" is set after
        // them, so it replaces any field with that name.
        JsonObject body = fields == null ? [] : JsonSerializer.SerializeToNode(fields)!.AsObject();
        body["action"] = action;
        using var req = new HttpRequestMessage(HttpMethod.Post, Url)
        {
            Content = new StringContent(body.ToJsonString(), Encoding.UTF8, "application/json")
        };
        // These calls never carry the kept token, even when one is saved.
        if (Token is not null && action is not ("login" or "status" or "create_account" or "forgot" or "reset" or "setup"))
            req.Headers.Authorization = new AuthenticationHeaderValue("Bearer", Token);
        return await SendAsync(req);
    }

    private static async Task<JsonObject> SendAsync(HttpRequestMessage req)
    {
        HttpResponseMessage resp;
        try { resp = await Http.SendAsync(req); }
        catch (TaskCanceledException)
        { throw new ApiException("The website didn't answer in time. Check your internet connection.", 0); }
        catch (HttpRequestException ex)
        { throw new ApiException("Couldn't reach blog.penfield.example. Check your internet connection. (" + ex.Message + ")", 0); }

        using (resp)
        {
            string text = await resp.Content.ReadAsStringAsync();
            JsonObject? d = null;
            // A body that isn't a JSON object, such as an empty or HTML reply, leaves d null.
            try { d = JsonNode.Parse(text) as JsonObject; } catch (JsonException) { }
            if (d == null)
                throw new ApiException(resp.StatusCode == System.Net.HttpStatusCode.RequestEntityTooLarge
                    ? "The file is too big for the website (up to 500 MB)."
                    : $"The website sent an answer that couldn't be read (HTTP {(int)resp.StatusCode}).", (int)resp.StatusCode);
            // Only an "ok" of true counts as success. A missing "ok" fails even with HTTP 200.
            if (d["ok"]?.GetValue<bool>() != true)
            {
                string error = S(d, "error");
                throw new ApiException(error.Length > 0 ? error : "Something went wrong.", (int)resp.StatusCode);
            }
            return d;
        }
    }

    /// <summary>Trades a username and password for a Blog Desk token, and keeps that token from then on.</summary>
    public static async Task SignInAsync(string username, string password)
        => Keep(await CallAsync("login", new { username, password, device = Environment.MachineName }));

    /// <summary>Creates the owner's own account. Returns the website's welcome sentence.</summary>
    public static async Task<string> CreateAccountAsync(string username, string name, string email, string password)
        => S(Keep(await CallAsync("create_account",
            new { username, name, email, password, device = Environment.MachineName })), "message");

    /// <summary>
    /// Uses a setup or reset code from an email to set a new password and sign in.
    /// </summary>
    public static async Task<string> UseCodeAsync(string kind, string username, string code, string password)
        => S(Keep(await CallAsync(kind,
            new { username, code, password, device = Environment.MachineName })), "message");

    private static JsonObject Keep(JsonObject r)
    {
        // A reply without a token leaves Token empty, so SignedIn becomes false.
        Token = S(r, "token");
        Username = S(r, "username");
        CredentialStore.Save(TokenTarget, Username, Token);
        return r;
    }

    public static async Task SignOutAsync()
    {
        // A failed logout call must not keep the token here.
        try { if (SignedIn) await CallAsync("logout"); }
        catch (Exception ex) { Log.Error(ex); }
        Forget();
    }

    /// <summary>
    /// Username is left as it was.
    /// </summary>
    public static void Forget()
    {
        Token = null;
        CredentialStore.Delete(TokenTarget);
    }

    // --- small conveniences ---
    public static string S(JsonNode? n, string key) => n?[key] is JsonValue v && v.TryGetValue<string>(out var s) ? s : n?[key]?.ToString() ?? "";
    /// <summary>
    /// Anything not readable as an int, including a missing key, gives 0.
    /// </summary>
    public static int I(JsonNode? n, string key) => n?[key] is JsonValue v && v.TryGetValue<int>(out var i) ? i : 0;
    public static JsonArray A(JsonNode? n, string key) => n?[key] as JsonArray ?? [];
}

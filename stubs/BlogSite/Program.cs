// A stand-in for the blog website's desk/api.php, the only part of the website Blog Desk talks to.
// It keeps everything in memory (a restart forgets every account), writes emails as text files into
// an outbox folder instead of sending them, and serves a few bytes as the installer of the version
// given with --latest. Start it with: dotnet run --project stubs/BlogSite -- --urls http://127.0.0.1:5080

using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;

var builder = WebApplication.CreateBuilder(args);
// The console shows the emails and where the website listens, not every request.
builder.Logging.AddFilter("Microsoft.AspNetCore", LogLevel.Warning);
var app = builder.Build();
string latest = app.Configuration["latest"] ?? "1.0.0";
string outbox = app.Configuration["outbox"] ?? Path.Combine(Path.GetTempPath(), "BlogSite-outbox");
Directory.CreateDirectory(outbox);
Console.WriteLine("Emails go to " + outbox);
byte[] installer = Encoding.UTF8.GetBytes($"Blog Desk {latest} installer (stand-in)\n");
var site = new Site(outbox, latest, installer);

app.MapGet("/desk/BlogDeskSetup.exe", () => Results.Bytes(installer, "application/octet-stream"));
app.MapPost("/desk/api.php", async (HttpContext ctx) =>
{
    JsonObject reply;
    int status = 200;
    try
    {
        var q = await JsonNode.ParseAsync(ctx.Request.Body) as JsonObject ?? throw new Refused(400, "The request wasn't a JSON object.");
        string auth = ctx.Request.Headers.Authorization.ToString();
        lock (site) reply = site.Handle(q, auth.StartsWith("Bearer ") ? auth[7..] : "", $"http://{ctx.Request.Host}/");
        reply["ok"] = true;
    }
    catch (Refused r) { status = r.Status; reply = new JsonObject { ["ok"] = false, ["error"] = r.Message }; }
    return Results.Json(reply, statusCode: status);
});
app.Run();

/// <summary>A call the website turns down, with the sentence the person sees.</summary>
class Refused(int status, string message) : Exception(message)
{
    public int Status => status;
}

class Post
{
    public string Id = "", Title = "", Topics = "", Body = "", Status = "draft", Published = "";
}

class Person
{
    public string Username = "", Name = "", Email = "", Role = "writer", PasswordHash = "", SetupCode = "", ResetCode = "";
    public string BlogTitle = "", Tagline = "", About = "";
    public int PerPage = 10;
    /// <summary>Newest first.</summary>
    public List<Post> Posts = new();
}

class TrashItem
{
    public string Id = "", DeletedBy = "", Kind = "", Label = "";
    public DateTime Deleted;
    public Person? Person;
    public Post? Post;
}

/// <summary>Every account, post and deleted thing; emails go to outbox, and latest is the version offered with installer.</summary>
class Site(string outbox, string latest, byte[] installer)
{
    private readonly Dictionary<string, Person> _people = new();
    private readonly Dictionary<string, string> _tokens = new();
    private readonly List<TrashItem> _trash = new();
    private string _title = "Blogs", _tagline = "";
    private int _next;

    private const string Help =
        "Formatting: a blank line starts a new paragraph.\n" +
        "A line that starts with # and a space is a heading.\n" +
        "Words between *stars* are emphasised.\n" +
        "Everything else shows exactly as typed.";

    public JsonObject Handle(JsonObject q, string token, string root)
    {
        string F(string key) => q[key]?.ToString() ?? "";
        string action = F("action");
        switch (action)
        {
            case "status": return new() { ["has_account"] = _people.Count > 0 };
            case "create_account":
            {
                if (_people.Count > 0) throw new Refused(403, "This site already has accounts. Sign in instead.");
                var p = new Person { Username = ValidUsername(F("username")), Name = Needed(F("name"), "Type your name."), Email = F("email"), Role = "owner" };
                p.PasswordHash = Hash(ValidPassword(F("password")));
                p.BlogTitle = p.Name + "'s Blog";
                _people[p.Username] = p;
                return SignIn(p, $"Welcome to Blog Desk, {p.Name}. Your blog is at {root}{p.Username}/.");
            }
            case "login":
            {
                if (!_people.TryGetValue(F("username").Trim().ToLowerInvariant(), out var p) || p.PasswordHash == "" || p.PasswordHash != Hash(F("password")))
                    throw new Refused(403, "Wrong username or password.");
                return SignIn(p, "");
            }
            case "forgot":
            {
                var p = Find(F("username"));
                p.ResetCode = Code();
                Email(p, "Reset your Blog Desk password", $"Your code to reset your password is {p.ResetCode}.");
                return new() { ["message"] = $"We emailed a 6-digit reset code to {p.Name}'s email address." };
            }
            case "setup":
            case "reset":
            {
                var p = Find(F("username"));
                string code = action == "setup" ? p.SetupCode : p.ResetCode;
                if (code == "" || code != F("code").Trim()) throw new Refused(403, "That code isn't right, or it was used already. Check the newest email.");
                p.PasswordHash = Hash(ValidPassword(F("password")));
                p.SetupCode = p.ResetCode = "";
                return SignIn(p, action == "setup" ? $"Your blog is ready at {root}{p.Username}/." : "Your password is changed.");
            }
        }

        // Every other call needs a sign-in.
        if (!_tokens.TryGetValue(token, out var username) || !_people.TryGetValue(username, out var me))
            throw new Refused(401, "Please sign in again.");
        string blog = root + me.Username + "/";
        switch (action)
        {
            case "logout":
                _tokens.Remove(token);
                return new();
            case "me":
                return new() { ["name"] = me.Name, ["username"] = me.Username, ["email"] = me.Email, ["blog_url"] = blog, ["owner"] = me.Role == "owner", ["help"] = Help };
            case "posts":
                return new() { ["blog_url"] = blog, ["posts"] = new JsonArray(me.Posts.Select(p => (JsonNode)Json(p, blog)).ToArray()) };
            case "post":
                return new() { ["post"] = Json(OwnPost(me, F("id")), blog) };
            case "post_save":
            {
                string title = Needed(F("title"), "Give the post a title.");
                var post = F("id") == "" ? null : OwnPost(me, F("id"));
                if (post == null) me.Posts.Insert(0, post = new Post { Id = (++_next).ToString() });
                post.Title = title;
                post.Topics = F("topics");
                post.Body = F("body").Replace("\r\n", "\n");
                bool publishing = F("publish") == "yes" && post.Status == "draft";
                if (publishing) { post.Status = "published"; post.Published = DateTime.Now.ToString("yyyy-MM-dd"); }
                return new()
                {
                    ["message"] = publishing ? $"\"{title}\" is published." : post.Status == "published" ? $"\"{title}\" is saved; it stays published." : $"The draft \"{title}\" is saved.",
                    ["post"] = Json(post, blog)
                };
            }
            case "preview":
                return new() { ["html"] = Page(F("title"), F("body")) };
            case "delete":
            {
                var post = OwnPost(me, F("id"));
                me.Posts.Remove(post);
                return Trashed(me, new TrashItem { Kind = "Post", Label = post.Title, Post = post }, $"\"{post.Title}\" is deleted.");
            }
            case "trash":
                _trash.RemoveAll(t => DaysLeft(t) <= 0);
                return new() { ["items"] = new JsonArray(Visible(me).Select(t => (JsonNode)new JsonObject
                {
                    ["id"] = t.Id, ["kind_label"] = t.Kind, ["label"] = t.Label, ["deleted"] = t.Deleted.ToString("yyyy-MM-dd HH:mm"), ["days_left"] = DaysLeft(t)
                }).ToArray()) };
            case "trash_restore":
            {
                var t = OwnTrash(me, F("id"));
                if (t.Person != null)
                {
                    if (_people.ContainsKey(t.Person.Username)) throw new Refused(400, $"Someone else has the username {t.Person.Username} now.");
                    _people[t.Person.Username] = t.Person;
                }
                else me.Posts.Insert(0, t.Post!);
                _trash.Remove(t);
                return new() { ["message"] = $"{t.Label} is back, exactly as it was." };
            }
            case "trash_purge":
            {
                var t = OwnTrash(me, F("id"));
                _trash.Remove(t);
                return new() { ["message"] = $"{t.Label} is deleted for good." };
            }
            case "settings":
                return new() { ["settings"] = new JsonObject { ["title"] = me.BlogTitle, ["tagline"] = me.Tagline, ["about"] = me.About, ["per_page"] = me.PerPage } };
            case "settings_save":
            {
                string title = Needed(F("title"), "Give your blog a name.");
                if (!int.TryParse(F("per_page"), out int per) || per < 3 || per > 50) throw new Refused(400, "Each page shows 3 to 50 posts.");
                (me.BlogTitle, me.Tagline, me.About, me.PerPage) = (title, F("tagline"), F("about").Replace("\r\n", "\n"), per);
                return new() { ["message"] = "Your blog's settings are saved." };
            }
            case "account_save":
            {
                if (Hash(F("current")) != me.PasswordHash) throw new Refused(403, "Your current password isn't right.");
                if (F("password") != "") me.PasswordHash = Hash(ValidPassword(F("password")));
                me.Name = Needed(F("name"), "Type your name.");
                me.Email = F("email");
                return new() { ["message"] = "Your account is saved." };
            }
            case "update":
                return new() { ["version"] = latest, ["url"] = root + "desk/BlogDeskSetup.exe", ["sha256"] = Convert.ToHexString(SHA256.HashData(installer)).ToLowerInvariant() };
        }

        if (me.Role != "owner") throw new Refused(403, "Only owners can do that.");
        switch (action)
        {
            case "site":
                return new() { ["site"] = new JsonObject { ["title"] = _title, ["tagline"] = _tagline } };
            case "site_save":
                (_title, _tagline) = (Needed(F("title"), "Give the front page a name."), F("tagline"));
                return new() { ["message"] = "The front page is saved." };
            case "people":
                return new() { ["people"] = new JsonArray(_people.Values.OrderBy(p => p.Name).Select(p => (JsonNode)new JsonObject
                {
                    ["name"] = p.Name, ["username"] = p.Username, ["role"] = p.Role, ["status"] = p.PasswordHash == "" ? "waiting for setup" : "active",
                    ["posts"] = p.Posts.Count, ["email"] = p.Email, ["blog_url"] = root + p.Username + "/"
                }).ToArray()) };
            case "person_add":
            {
                string user = ValidUsername(F("username"));
                if (_people.ContainsKey(user)) throw new Refused(400, $"The username {user} is taken. Choose another.");
                var p = new Person { Username = user, Name = Needed(F("name"), "Type their name."), Email = F("email"), Role = F("role") == "owner" ? "owner" : "writer", SetupCode = Code() };
                p.BlogTitle = F("blog_title").Trim() is { Length: > 0 } t ? t : p.Name + "'s Blog";
                _people[user] = p;
                if (F("send") != "yes") return new() { ["message"] = $"{p.Name} is added. Their setup code is {p.SetupCode}; it wasn't emailed." };
                Email(p, "Your new blog", $"You have a new blog at {root}{user}/. Your setup code is {p.SetupCode}.");
                return new() { ["message"] = $"{p.Name} is added, and their setup code is emailed to {p.Email}." };
            }
            case "person_save":
            {
                var p = Find(F("username"));
                (p.Name, p.Email, p.Role) = (Needed(F("name"), "Type their name."), F("email"), F("role") == "owner" ? "owner" : "writer");
                return new() { ["message"] = $"{p.Name} is saved." };
            }
            case "person_resend":
            {
                var p = Find(F("username"));
                p.SetupCode = Code();
                Email(p, "Your new setup code", $"Your new setup code for {root}{p.Username}/ is {p.SetupCode}.");
                return new() { ["message"] = $"A new setup code is emailed to {p.Email}." };
            }
            case "person_delete":
            {
                var p = Find(F("username"));
                if (p == me) throw new Refused(400, "You can't remove your own account.");
                _people.Remove(p.Username);
                foreach (var k in _tokens.Where(t => t.Value == p.Username).Select(t => t.Key).ToList()) _tokens.Remove(k);
                return Trashed(me, new TrashItem { Kind = "Person", Label = p.Name, Person = p }, $"{p.Name} is removed.");
            }
        }
        throw new Refused(400, $"The website doesn't know the action \"{action}\".");
    }

    private JsonObject SignIn(Person p, string message)
    {
        string token = Convert.ToHexString(RandomNumberGenerator.GetBytes(24));
        _tokens[token] = p.Username;
        return new() { ["token"] = token, ["username"] = p.Username, ["message"] = message };
    }

    private JsonObject Trashed(Person me, TrashItem t, string message)
    {
        (t.Id, t.DeletedBy, t.Deleted) = ("t" + ++_next, me.Username, DateTime.Now);
        _trash.Insert(0, t);
        return new() { ["message"] = message, ["trash_id"] = t.Id };
    }

    /// <summary>What this person deleted, and, for owners, every removed person.</summary>
    private IEnumerable<TrashItem> Visible(Person me) => _trash.Where(t => t.DeletedBy == me.Username || (t.Person != null && me.Role == "owner"));

    private TrashItem OwnTrash(Person me, string id)
        => Visible(me).FirstOrDefault(t => t.Id == id && DaysLeft(t) > 0) ?? throw new Refused(404, "That isn't in Recently Deleted any more.");

    private static int DaysLeft(TrashItem t) => 30 - (int)(DateTime.Now - t.Deleted).TotalDays;

    private static Post OwnPost(Person me, string id)
        => me.Posts.FirstOrDefault(p => p.Id == id) ?? throw new Refused(404, "That post isn't yours, or it was deleted.");

    private Person Find(string username)
        => _people.TryGetValue(username.Trim().ToLowerInvariant(), out var p) ? p : throw new Refused(404, $"Nobody has the username {username}.");

    private static JsonObject Json(Post p, string blog) => new()
    {
        ["id"] = p.Id, ["title"] = p.Title, ["topics"] = p.Topics, ["body"] = p.Body, ["status"] = p.Status, ["published"] = p.Published,
        ["words"] = p.Body.Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries).Length,
        ["url"] = p.Status == "published" ? blog + p.Id + "/" : ""
    };

    /// <summary>The post as the blog shows it, with the formatting that Help describes.</summary>
    private static string Page(string title, string body)
    {
        var html = new StringBuilder($"<!DOCTYPE html>\n<html><head><meta charset=\"utf-8\"><title>{WebUtility.HtmlEncode(title)}</title></head><body>\n<h1>{WebUtility.HtmlEncode(title)}</h1>\n");
        foreach (var block in Regex.Split(body.Replace("\r\n", "\n").Trim(), @"\n\s*\n"))
        {
            if (block.Trim() == "") continue;
            string text = Regex.Replace(WebUtility.HtmlEncode(block.Trim()), @"\*([^*\n]+)\*", "<em>$1</em>");
            html.Append(text.StartsWith("# ") ? $"<h2>{text[2..]}</h2>\n" : $"<p>{text.Replace("\n", "<br>\n")}</p>\n");
        }
        return html.Append("</body></html>\n").ToString();
    }

    private void Email(Person p, string subject, string text)
    {
        string mail = $"To: {p.Name} <{p.Email}>\nSubject: {subject}\n\n{text}\n";
        File.WriteAllText(Path.Combine(outbox, $"{DateTime.Now:yyyyMMdd-HHmmss-fff}-{p.Username}.txt"), mail);
        Console.WriteLine("Email:\n" + mail);
    }

    private static string Code() => RandomNumberGenerator.GetInt32(1000000).ToString("D6");

    private static string Hash(string password) => Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(password)));

    private static string Needed(string value, string message) => value.Trim() is { Length: > 0 } v ? v : throw new Refused(400, message);

    private static string ValidPassword(string password)
        => password.Length >= 10 ? password : throw new Refused(400, "The password needs at least 10 characters.");

    private static string ValidUsername(string username)
        => Regex.IsMatch(username, "^[a-z0-9-]{2,}$") ? username : throw new Refused(400, "A username is two or more of a to z, 0 to 9 and dashes.");
}

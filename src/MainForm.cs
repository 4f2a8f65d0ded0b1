// MainForm.cs - the window that appears when Blog Desk opens: your own
// posts as an accessible list, with menus for writing, opening, deleting
// and signing out, and shortcut keys on most of them.

using System.Linq;
using System.Text.Json.Nodes;
using System.Windows.Forms;
using static BlogDesk.Api;

namespace BlogDesk;

public class MainForm : Form
{
    /// <summary>
    /// Each line of the list matches the entry at the same index in _posts. When there are no
    /// posts, the list holds one placeholder line with no entry behind it.
    /// </summary>
    private readonly ListBox _list = new() { Dock = DockStyle.Fill, IntegralHeight = false, HorizontalScrollbar = true, AccessibleName = "My posts" };
    private readonly Label _status = new() { Dock = DockStyle.Bottom, Height = 28, Padding = new Padding(6, 4, 6, 0), AccessibleName = "Status" };
    /// <summary>
    /// _posts holds the post nodes from the last "posts" call, in the same order as the list lines.
    /// </summary>
    private List<JsonNode?> _posts = new();
    /// <summary>
    /// This address is used until the first load replaces it with the "blog_url" from the server.
    /// </summary>
    private string _blogUrl = "https://blog.nordatia.net/";
    /// <summary>
    /// The "me" response is fetched at start-up. It supplies the name shown in the status and
    /// title, and the owner flag.
    /// </summary>
    private JsonNode? _me;
    /// <summary>
    /// These two items appear only for owners. StartAsync sets their visibility from the "owner"
    /// flag.
    /// </summary>
    private ToolStripMenuItem? _people, _front;

    public MainForm()
    {
        Text = "Blog Desk";
        Font = System.Drawing.SystemFonts.MessageBoxFont ?? Font;
        Size = new System.Drawing.Size(960, 640);
        StartPosition = FormStartPosition.CenterScreen;

        var menu = BuildMenu();
        var heading = new Label
        {
            Dock = DockStyle.Top,
            Height = 30,
            Padding = new Padding(8, 6, 8, 0),
            Text = "&My posts (Ctrl+N writes a new one, Enter opens, Delete deletes):",
        };
        // WinForms docks the last-added control first. So the menu takes the top edge, the heading
        // goes below it, the status takes the bottom, and the Fill list gets what is left.
        Controls.Add(_list);
        Controls.Add(heading);
        Controls.Add(_status);
        Controls.Add(menu);
        MainMenuStrip = menu;

        // Enter opens the selected post, Delete deletes it.
        _list.KeyDown += async (_, e) =>
        {
            if (e.KeyCode == Keys.Enter)
            {
                // SuppressKeyPress keeps Enter and Delete from also reaching the list box's own
                // key handling.
                e.SuppressKeyPress = true;
                await OpenAsync();
            }
            else if (e.KeyCode == Keys.Delete)
            {
                e.SuppressKeyPress = true;
                await DeleteAsync();
            }
        };
        _list.DoubleClick += async (_, _) => await OpenAsync();

        Load += (_, _) => A11y.Watch(this);
        // Start-up waits for Shown, so the sign-in or create-account dialog opens over a window
        // that is already visible.
        Shown += async (_, _) => await StartAsync();
    }

    private MenuStrip BuildMenu()
    {
        // Every menu action runs inside this wrapper. Any exception it throws is reported with
        // Ui.Error instead of escaping the async click handler.
        ToolStripMenuItem Item(string text, Keys keys, Func<Task> action)
        {
            var item = new ToolStripMenuItem(text);
            if (keys != Keys.None) item.ShortcutKeys = keys;
            item.Click += async (_, _) =>
            {
                try { await action(); }
                catch (Exception e) { Ui.Error(this, e); }
            };
            return item;
        }

        _people = Item("&People (Add and Remove Bloggers)...", Keys.Control | Keys.P, async () =>
        {
            using var form = new PeopleWindow();
            form.ShowDialog(this);
            // The posts are reloaded once the People window closes.
            await LoadAsync();
        });
        _front = Item("&Front Page Settings...", Keys.None, async () =>
        {
            var site = (await Api.CallAsync("site", null))["site"];
            using var settings = new SiteSettingsDialog(site);
            settings.ShowDialog(this);
        });

        var menu = new MenuStrip();
        menu.Items.AddRange(new ToolStripItem[]
        {
            Sub("&File",
                Item("&New Post", Keys.Control | Keys.N, () => Edit(null)),
                Item("&Open Post", Keys.None, OpenAsync),
                new ToolStripSeparator(),
                Item("My &Blog's Settings...", Keys.None, async () =>
                {
                    var settings = (await Api.CallAsync("settings", null))["settings"];
                    using var dialog = new BlogSettingsDialog(settings);
                    dialog.ShowDialog(this);
                }),
                Item("My &Account...", Keys.None, async () =>
                {
                    using var dialog = new AccountDialog(await Api.CallAsync("me", null));
                    dialog.ShowDialog(this);
                }),
                _people,
                _front,
                new ToolStripSeparator(),
                Item("Sign &Out...", Keys.None, SignOutAsync),
                Item("E&xit", Keys.Alt | Keys.F4, () => { Close(); return Task.CompletedTask; })),
            Sub("&Edit",
                Item("&Delete the Post...", Keys.None, DeleteAsync),
                Item("&Undo the Last Delete", Keys.Control | Keys.Z, async () =>
                {
                    // UndoAsync returns true only when something was restored; only then is the
                    // list reloaded.
                    if (await Deleting.UndoAsync(this)) await LoadAsync();
                }),
                Item("&Recently Deleted...", Keys.Control | Keys.D, async () =>
                {
                    using var window = new TrashWindow();
                    window.ShowDialog(this);
                    await LoadAsync();
                })),
            Sub("&View",
                Item("&Refresh", Keys.F5, LoadAsync),
                Item("Open My Blog in the &Web Browser", Keys.Control | Keys.Shift | Keys.B, () => Action(() => Ui.Open(_blogUrl))),
                Item("Open This Post in the Web &Browser", Keys.Control | Keys.B, () => Action(() =>
                {
                    // A post without a "url" value is treated as a draft, and the user is told so
                    // instead of a browser opening.
                    var url = S(Selected(), "url");
                    if (url.Length > 0) Ui.Open(url);
                    else ScreenReader.Speak(this, "This post is a draft, so it isn't on the blog yet.", true);
                })),
                Item("Open the Front Page (All Blogs)", Keys.None, () => Action(() => Ui.Open("https://blog.nordatia.net/"))),
                Item("Say the &Status", Keys.F6, () => { ScreenReader.Speak(this, _status.Text, true); return Task.CompletedTask; })),
            Sub("&Help",
                Item("&Formatting and Keys", Keys.F1, () =>
                {
                    // The server's help text uses bare \n line breaks. They are turned into \r\n
                    // so the text box shows separate lines, and the key list is appended below.
                    using var window = new TextWindow("Formatting and Keys", Api.Help.Replace("\n", "\r\n") + "\r\n\r\n" + KeysText);
                    window.ShowDialog(this);
                    return Task.CompletedTask;
                }),
                Item("Check for &Updates", Keys.None, () => CheckUpdateAsync(false)),
                Item("&About Blog Desk", Keys.None, () =>
                {
                    MessageBox.Show(this, "Blog Desk " + Updater.CurrentDisplay + "\r\nWrite your blog at blog.nordatia.net without visiting a website. Plain, fully accessible pages, no WordPress.\r\nCopyright 2026 Syrono Taltelio.", "About Blog Desk");
                    return Task.CompletedTask;
                })),
        });
        return menu;
    }

    private const string KeysText =
        "Main window: Ctrl+N new post, Enter open, Delete delete (with Undo), Ctrl+Z undo the last delete, " +
        "Ctrl+D Recently Deleted, Ctrl+B open the post on the web, Ctrl+Shift+B open your blog, F5 refresh, F6 say the status.\r\n" +
        "Writing: Ctrl+Enter publishes (or saves a published post), Ctrl+S saves, Ctrl+Shift+V previews in the web browser, F1 formatting, Escape closes.\r\n" +
        "Owners: Ctrl+P People: Ctrl+N adds a person, Enter changes them, Delete removes them (with Undo).";

    /// <summary>
    /// The index is checked against _posts, not against the list. So the placeholder line, or
    /// having no selection at all, yields null, and Open and Delete then do nothing.
    /// </summary>
    private JsonNode? Selected() => _list.SelectedIndex >= 0 && _list.SelectedIndex < _posts.Count ? _posts[_list.SelectedIndex] : null;

    // ---- Signing in, and loading the posts ----

    private async Task StartAsync()
    {
        try
        {
            if (!Api.SignedIn)
            {
                // Nobody works in a signed out window, so ask straight away.
                var status = await Api.CallAsync("status", null);
                // A missing or false "has_account" flag leads to account creation instead of
                // sign-in. Cancelling either dialog closes the main window.
                if (status["has_account"]?.GetValue<bool>() != true)
                {
                    using var first = new CreateAccountDialog();
                    if (first.ShowDialog(this) != DialogResult.OK) { Close(); return; }
                    if (first.Message.Length > 0) Ui.Tell(this, first.Message);
                }
                else
                {
                    using var signIn = new SignInDialog(Api.Username);
                    if (signIn.ShowDialog(this) != DialogResult.OK) { Close(); return; }
                    if (signIn.Message.Length > 0) Ui.Tell(this, signIn.Message);
                }
            }

            _me = await Api.CallAsync("me", null);
            Api.Help = S(_me, "help");
            // Only a present, true "owner" value counts; a missing one hides the owner items.
            bool owner = _me["owner"]?.GetValue<bool>() == true;
            _people!.Visible = _front!.Visible = owner;

            Sounds.Play(Sound.SignIn);
            await LoadAsync();
            // The start-up check runs quietly: it speaks up only when a newer version is found.
            CheckUpdateAsync(true);
        }
        catch (ApiException e) when (e.SignInNeeded)
        {
            // When the server asks for a new sign-in, the stored session is forgotten and start-up
            // runs again from the beginning.
            Api.Forget();
            await StartAsync();
        }
        catch (Exception e)
        {
            Ui.Error(this, e);
            _status.Text = "Couldn't reach the blog. Press F5 to try again.";
        }
    }

    private async Task LoadAsync()
    {
        try
        {
            var response = await Api.CallAsync("posts", null);
            _blogUrl = S(response, "blog_url");
            // The selected post's id is saved before _posts is replaced, so the same post stays
            // selected after a refresh.
            var keep = S(Selected(), "id");
            _posts = A(response, "posts").ToList();
            _list.BeginUpdate();
            _list.Items.Clear();
            foreach (var post in _posts)
            {
                // Each post becomes one line. For example, title "Spring", status "draft", 250
                // words and no topics gives "Spring, draft, 250 words".
                _list.Items.Add(S(post, "title") + ", "
                    + (S(post, "status") == "published" ? "published " + S(post, "published") : "draft")
                    + $", {I(post, "words")} words"
                    + (S(post, "topics").Length > 0 ? ", topics: " + S(post, "topics") : ""));
            }
            if (_posts.Count == 0) _list.Items.Add("No posts yet. Press Ctrl+N to write your first one.");
            int keepAt = _posts.FindIndex(p => S(p, "id") == keep);
            // When the saved id is no longer in the list (for example, the post was deleted), the
            // first line is selected. With no posts, that is the placeholder.
            _list.SelectedIndex = keepAt >= 0 ? keepAt : 0;
            _list.EndUpdate();

            // Every post whose status is not "published" counts as a draft. So 5 posts with 3
            // published shows "3 published, 2 drafts".
            int published = _posts.Count(p => S(p, "status") == "published");
            _status.Text = $"Signed in as {S(_me, "name")}. {published} published, {_posts.Count - published} drafts. Your blog: {_blogUrl}";
            Text = "Blog Desk - " + S(_me, "name");
            _list.Focus();
        }
        catch (ApiException e) when (e.SignInNeeded)
        {
            Api.Forget();
            await StartAsync();
        }
        catch (Exception e)
        {
            Ui.Error(this, e);
        }
    }

    private async Task Edit(JsonNode? post)
    {
        // The editor is modeless, so the main window stays usable while a post is open. The list
        // is reloaded on close only if the editor reports a change. The IsDisposed checks cover
        // the main window having closed first.
        var editor = new EditorForm(post);
        editor.FormClosed += async (_, _) =>
        {
            if (editor.Changed && !IsDisposed) await LoadAsync();
            if (!IsDisposed) Activate();
        };
        editor.Show(this);
        await Task.CompletedTask;
    }

    private async Task OpenAsync()
    {
        var post = Selected();
        if (post == null) return;
        try
        {
            // The full post is fetched by its id instead of using the list's node, and the
            // response's "post" is opened.
            var response = await Api.CallAsync("post", new { id = S(post, "id") });
            Sounds.Play(Sound.Opened);
            await Edit(response["post"]);
        }
        catch (Exception e)
        {
            Ui.Error(this, e);
        }
    }

    private async Task DeleteAsync()
    {
        var post = Selected();
        if (post == null) return;
        await Deleting.PostAsync(this, post);
        // The list is reloaded after the delete step whatever its outcome.
        await LoadAsync();
    }

    /// <summary>Checks for a new version and offers to install it.</summary>
    private async Task CheckUpdateAsync(bool quiet)
    {
        try
        {
            var update = await Updater.CheckAsync();
            if (update == null)
            {
                if (!quiet) MessageBox.Show(this, "You have the newest version, " + Updater.CurrentDisplay + ".", Text);
                return;
            }
            // The tuple's first item is the version that is shown. All three items go to
            // InstallAsync, and the window closes once it returns.
            if (MessageBox.Show(this, "Blog Desk " + update.Value.Item1 + " is available. Install it now? Blog Desk opens again afterwards.",
                    Text, MessageBoxButtons.YesNo) != DialogResult.Yes) return;
            await Updater.InstallAsync(update.Value.Item1, update.Value.Item2, update.Value.Item3);
            Close();
        }
        catch (Exception e)
        {
            // Errors are always logged but shown only for a check the user asked for, so a failed
            // start-up check stays silent.
            Log.Error(e, "CheckUpdateAsync");
            if (!quiet) MessageBox.Show(this, "Couldn't check for updates: " + e.Message, Text);
        }
    }

    private async Task SignOutAsync()
    {
        if (MessageBox.Show(this, "Sign out of Blog Desk on this computer?", Text, MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes)
            return;
        await Api.SignOutAsync();
        Sounds.Play(Sound.SignOut);
        // The local post list is emptied before StartAsync asks for the next sign-in.
        _posts = new List<JsonNode?>();
        _list.Items.Clear();
        await StartAsync();
    }

    /// <summary>
    /// Action lets a synchronous body be used where Item expects a Func&lt;Task&gt;.
    /// </summary>
    internal static Task Action(Action body)
    {
        body();
        return Task.CompletedTask;
    }

    internal static ToolStripMenuItem Sub(string text, params ToolStripItem[] items)
    {
        var item = new ToolStripMenuItem(text);
        item.DropDownItems.AddRange(items);
        return item;
    }
}

/*
 * Asks before deleting posts or people, deletes them through the API, and manages the Recently
 * Deleted and People windows. Deleting builds the plain-words warning, shows it in
 * WhatHappensDialog, makes the delete call, then shows UndoDialog. It keeps the trash id of the
 * latest deletion in one static field, so Ctrl+Z can still undo it after the dialog closes.
 * ListWindow holds the list, its backing items and the button row; TrashWindow and PeopleWindow
 * each supply their own reload call and actions. PeopleWindow hands person removal to Deleting and
 * adding or changing to PersonDialog.
 */
using System.Text.Json.Nodes;
using static BlogDesk.Api;

namespace BlogDesk;

/// <summary>Confirms a deletion in the plain words the app uses everywhere: what will happen to the
/// post or person, and how to get it back. Returns true if it was deleted and not undone.</summary>
public static class Deleting
{
    public static async Task<bool> PostAsync(Form owner, JsonNode post)
    {
        string title = S(post, "title");
        // Only the status "published" gets the off-your-blog warning; any other status is
        // described as a draft nobody else saw.
        string consequence = S(post, "status") == "published"
            ? $"WHAT HAPPENS: \"{title}\" comes off your blog at once: its page, its place on your blog's home page, the " +
              "archive, its topics, the front page and the RSS feed. Links to it will lead to a missing page. "
            : $"WHAT HAPPENS: the draft \"{title}\" is deleted. It was never on your blog, so nobody else notices. ";
        return await RunAsync(owner, "Delete " + title,
            consequence + "It goes to Recently Deleted for 30 days and can be brought back exactly as it was. " +
            "Right after deleting, Undo brings it back at once.", "&Delete the post", "delete", new { id = S(post, "id") });
    }

    public static async Task<bool> PersonAsync(Form owner, JsonNode person)
    {
        string name = S(person, "name");
        return await RunAsync(owner, "Remove " + name,
            $"WHAT HAPPENS: {name} can't sign in to Blog Desk any more, and their blog ({S(person, "blog_url")}) comes off the " +
            $"front page; its pages stop working. Their {I(person, "posts")} published posts and drafts are kept. {name} is not emailed. " +
            "Everything goes to Recently Deleted for 30 days, so it can all be brought back exactly as it was. " +
            "Right after removing, Undo brings it back at once.", "&Remove " + name, "person_delete", new { username = S(person, "username") });
    }

    /// <summary>Runs a deletion through the WhatHappensDialog, then offers Undo once it has happened.</summary>
    private static async Task<bool> RunAsync(Form owner, string title, string what, string okText, string action, object body)
    {
        using var confirm = new WhatHappensDialog(title, what, okText);
        if (confirm.ShowDialog(owner) != DialogResult.OK)
        {
            return false;
        }
        try
        {
            // The returned trash id is stored before the Undo dialog opens, so Ctrl+Z can still
            // undo this deletion after the user presses OK.
            JsonObject r = await CallAsync(action, body);
            _undoId = S(r, "trash_id");
            Sounds.Play(Sound.Deleted);
            using var undo = new UndoDialog(S(r, "message") + "\r\n\r\nChanged your mind? Press Undo now to bring it back exactly as it was. You can also press Ctrl+Z later, or use Recently Deleted (Ctrl+D).");
            // Undo is the dialog's Abort result. Pressing OK gives true. Pressing Undo gives false
            // when the restore succeeds, and true when it fails, because the item then stays
            // deleted.
            return undo.ShowDialog(owner) != DialogResult.Abort || !await UndoAsync(owner);
        }
        catch (Exception ex) { Ui.Error(owner, ex); return false; }
    }

    /// <summary>Undoes the last deletion, if there was one.</summary>
    public static async Task<bool> UndoAsync(Form owner)
    {
        if (_undoId.Length == 0)
        {
            ScreenReader.Speak(owner, "There is nothing to undo.", true);
            return false;
        }
        try
        {
            JsonObject r = await CallAsync("trash_restore", new { id = _undoId });
            // The id is cleared so a second Ctrl+Z cannot restore the same item twice.
            _undoId = "";
            Sounds.Play(Sound.Saved);
            Ui.Tell(owner, S(r, "message"));
            return true;
        }
        catch (Exception ex) { Ui.Error(owner, ex); return false; }
    }

    /// <summary>
    /// Static and shared by every window, so only the most recent deletion can be undone this way;
    /// each new deletion replaces the id.
    /// </summary>
    private static string _undoId = "";
}

/// <summary>Tells the writer exactly what will happen, with a Cancel button.</summary>
public class WhatHappensDialog : FieldDialog
{
    public WhatHappensDialog(string title, string what, string okText) : base(title + " - Blog Desk")
    {
        var txt = AddText("What happens", what, 110);
        AddButtons(okText, true);
        // Focuses the text so a screen reader reads it first. Select(0, 0) puts the caret at the
        // start instead of leaving the whole text selected.
        Shown += (_, _) => { txt.Focus(); txt.Select(0, 0); };
    }
}

/// <summary>After something happens: the whole change in one edit box, then Undo or OK.</summary>
public class UndoDialog : FieldDialog
{
    public UndoDialog(string text) : base("Deleted - Blog Desk")
    {
        var txt = AddText("What happened", text, 100);
        var ok = AddButtons("OK", false);
        // Abort is borrowed as the "undo" result, and Deleting.RunAsync checks for exactly this
        // value.
        var undo = new Button { Text = "&Undo", AutoSize = true, DialogResult = DialogResult.Abort, AccessibleName = "Undo" };
        // Adds Undo to the same panel as the OK button, next to it.
        ok.Parent!.Controls.Add(undo);
        Shown += (_, _) => { txt.Focus(); txt.Select(0, 0); };
    }
}

/// <summary>A window listing things, with buttons across the bottom. The list is the window's
/// first control, so it has the keyboard the moment it opens; Escape closes it.</summary>
public abstract class ListWindow : Form
{
    /// <summary>
    /// Callers can read this after the window closes to learn whether anything was restored, added,
    /// changed or removed.
    /// </summary>
    public bool Changed { get; protected set; }
    protected readonly ListBox List = new() { Dock = DockStyle.Fill, IntegralHeight = false, HorizontalScrollbar = true };
    protected readonly FlowLayoutPanel Buttons = new() { Dock = DockStyle.Bottom, Height = 44, Padding = new Padding(6) };
    /// <summary>
    /// Parallel to List.Items: row n shows Items[n], except for the placeholder row added when
    /// Items is empty.
    /// </summary>
    protected List<JsonNode> Items = new();

    protected ListWindow(string title, string intro, string listName)
    {
        Text = title + " - Blog Desk";
        // Falls back to the form's current font when no message-box font is available.
        Font = SystemFonts.MessageBoxFont ?? Font;
        Size = new Size(900, 500);
        StartPosition = FormStartPosition.CenterScreen;
        ShowInTaskbar = false;
        List.AccessibleName = listName;
        var label = new Label { Dock = DockStyle.Top, Height = 52, Padding = new Padding(8), Text = intro };
        // Docking works in reverse order of adding, so the list, added first, is laid out last and
        // fills the space between the top label and the bottom buttons.
        Controls.Add(List); Controls.Add(label); Controls.Add(Buttons);
        Load += (_, _) => A11y.Watch(this);
        // The list loads only once the window is visible; focus goes to it after the awaited
        // reload so the selection is ready.
        Shown += async (_, _) => { await ReloadAsync(); List.Focus(); };
    }

    protected Button AddButton(string text, Func<Task> action)
    {
        var b = new Button { Text = text, AutoSize = true };
        // Each click awaits its own action, so a slow call does not block the window, but a second
        // click can start another call.
        b.Click += async (_, _) => await action();
        Buttons.Controls.Add(b);
        return b;
    }

    /// <summary>
    /// Returns null for no selection and for the placeholder row, which has an index but no item,
    /// so every action simply does nothing on an empty list.
    /// </summary>
    protected JsonNode? Selected() => List.SelectedIndex < 0 || List.SelectedIndex >= Items.Count ? null : Items[List.SelectedIndex];

    protected void Fill(IEnumerable<JsonNode> items, Func<JsonNode, string> text, string empty)
    {
        // Remembers the selected row so a reload after restoring or removing stays near the same
        // spot.
        int keep = List.SelectedIndex;
        Items = items.ToList();
        List.Items.Clear();
        foreach (var it in Items)
        {
            List.Items.Add(text(it));
        }
        if (Items.Count == 0)
        {
            List.Items.Add(empty);
        }
        // List.Items always has at least one row, so the upper bound is never negative. Example:
        // keep 5 after the list shrinks to 3 rows selects row 2; keep -1 selects row 0.
        List.SelectedIndex = Math.Clamp(keep, 0, List.Items.Count - 1);
    }

    protected abstract Task ReloadAsync();
}

/// <summary>Posts and people deleted in the last 30 days, with Restore and Delete for good.</summary>
public class TrashWindow : ListWindow
{
    public TrashWindow() : base("Recently Deleted", "Posts and people deleted in the last 30 days, newest first. Enter brings the selected one back exactly as it was. Delete removes it for good.", "Recently deleted")
    {
        var close = AddButton("&Close", () => { Close(); return Task.CompletedTask; });
        AddButton("&Restore", RestoreAsync);
        AddButton("Delete for &good", PurgeAsync);
        // Close was added first but is moved to the end of the flow, so it appears after Restore
        // and Delete for good.
        Buttons.Controls.SetChildIndex(close, Buttons.Controls.Count - 1);
        CancelButton = close;
        List.KeyDown += async (_, e) =>
        {
            // Suppressing the key press stops the list box from also handling Enter or Delete.
            if (e.KeyCode == Keys.Enter) { e.SuppressKeyPress = true; await RestoreAsync(); }
            else if (e.KeyCode == Keys.Delete) { e.SuppressKeyPress = true; await PurgeAsync(); }
        };
    }

    protected override async Task ReloadAsync()
    {
        try
        {
            JsonObject r = await CallAsync("trash", null);
            // Each row reads like "kind: label, deleted when, N days left", and the message
            // replaces the list when the trash is empty.
            Fill(A(r, "items"), x => $"{S(x, "kind_label")}: {S(x, "label")}, deleted {S(x, "deleted")}, {I(x, "days_left")} days left", "Nothing has been deleted in the last 30 days.");
        }
        catch (Exception ex) { Ui.Error(this, ex); }
    }

    private async Task RestoreAsync()
    {
        if (Selected() is not { } it)
        {
            return;
        }
        try
        {
            JsonObject r = await CallAsync("trash_restore", new { id = S(it, "id") });
            Sounds.Play(Sound.Saved);
            ScreenReader.Speak(this, S(r, "message"), true);
            // Set only after a successful restore, so the caller refreshes its own views just when
            // something came back.
            Changed = true;
            await ReloadAsync();
        }
        catch (Exception ex) { Ui.Error(this, ex); }
    }

    private async Task PurgeAsync()
    {
        if (Selected() is not { } it)
        {
            return;
        }
        // No is the default button, so pressing Enter on this warning keeps the item.
        if (MessageBox.Show(this, "Delete " + S(it, "label") + " for good? It can't be brought back after this.", Text, MessageBoxButtons.YesNo, MessageBoxIcon.Warning, MessageBoxDefaultButton.Button2) != DialogResult.Yes)
        {
            return;
        }
        try
        {
            JsonObject r = await CallAsync("trash_purge", new { id = S(it, "id") });
            ScreenReader.Speak(this, S(r, "message"), true);
            await ReloadAsync();
        }
        catch (Exception ex) { Ui.Error(this, ex); }
    }
}

/// <summary>Everyone with a blog: add a person, change someone, send a fresh setup code, or remove.</summary>
public class PeopleWindow : ListWindow
{
    public PeopleWindow() : base("People", "Everyone with a blog. Ctrl+N adds a person (they get their own blog, listed on the front page, and an email with a setup code). Enter changes the selected person. Delete removes them, with Undo.", "People")
    {
        AddButton("&Add a Person... (Ctrl+N)", AddAsync);
        AddButton("&Change...", ChangeAsync);
        AddButton("Send a New &Setup Code", ResendAsync);
        AddButton("Open Their &Blog", () => { if (Selected() is { } p) { Ui.Open(S(p, "blog_url")); } return Task.CompletedTask; });
        AddButton("&Remove...", RemoveAsync);
        CancelButton = AddButton("&Close", () => { Close(); return Task.CompletedTask; });
        // With KeyPreview, Ctrl+N reaches the form even when a button or the list has focus.
        KeyPreview = true;
        KeyDown += async (_, e) => { if (e.Control && e.KeyCode == Keys.N) { e.SuppressKeyPress = true; await AddAsync(); } };
        List.KeyDown += async (_, e) =>
        {
            if (e.KeyCode == Keys.Enter) { e.SuppressKeyPress = true; await ChangeAsync(); }
            else if (e.KeyCode == Keys.Delete) { e.SuppressKeyPress = true; await RemoveAsync(); }
        };
    }

    protected override async Task ReloadAsync()
    {
        try
        {
            JsonObject r = await CallAsync("people", null);
            // Any role other than "owner" is shown as "writer".
            Fill(A(r, "people"), x => $"{S(x, "name")} ({S(x, "username")}), {(S(x, "role") == "owner" ? "owner" : "writer")}, {S(x, "status")}, {I(x, "posts")} posts, {S(x, "email")}", "Nobody yet.");
        }
        catch (Exception ex) { Ui.Error(this, ex); }
    }

    private async Task AddAsync()
    {
        using var d = new PersonDialog(null);
        if (d.ShowDialog(this) == DialogResult.OK)
        {
            Changed = true;
            await ReloadAsync();
        }
    }

    private async Task ChangeAsync()
    {
        if (Selected() is not { } p)
        {
            return;
        }
        using var d = new PersonDialog(p);
        if (d.ShowDialog(this) == DialogResult.OK)
        {
            Changed = true;
            await ReloadAsync();
        }
    }

    private async Task ResendAsync()
    {
        if (Selected() is not { } p)
        {
            return;
        }
        try
        {
            JsonObject r = await CallAsync("person_resend", new { username = S(p, "username") });
            Sounds.Play(Sound.Saved);
            MessageBox.Show(this, S(r, "message"), Text);
            await ReloadAsync();
        }
        catch (Exception ex) { Ui.Error(this, ex); }
    }

    private async Task RemoveAsync()
    {
        if (Selected() is not { } p)
        {
            return;
        }
        // Stops removal of the account now signed in, before any confirmation is shown.
        if (S(p, "username") == Username)
        {
            MessageBox.Show(this, "You can't remove your own account.", Text);
            return;
        }
        if (await Deleting.PersonAsync(this, p))
        {
            Changed = true;
        }
        // Reloads even after Cancel or Undo, so the list always shows the server's current state.
        await ReloadAsync();
    }
}

/// <summary>Add a person, or change one: name, email, role. New people get a setup code by email.</summary>
public class PersonDialog : FieldDialog
{
    public PersonDialog(JsonNode? person) : base((person == null ? "Add a Person" : "Change " + S(person, "name")) + " - Blog Desk")
    {
        bool adding = person == null;
        var user = AddField("Username (becomes their blog's address)", S(person, "username"), 1 << 22, adding);
        var name = AddField("Name", S(person, "name"), 1 << 22);
        var email = AddField("Email", S(person, "email"), 1 << 22);
        // New people and everyone whose role isn't "owner" start on Writer, index 0; owners start
        // on index 1.
        var role = AddCombo("Role (owners can add and remove people, change the blogs list and the Blog Network link, and send newsletters)", new[] { "Writer", "Owner, one of the owners" }, adding || S(person, "role") != "owner" ? 0 : 1);
        TextBox? blogTitle = null;
        CheckBox? send = null;
        if (adding)
        {
            blogTitle = AddField("Their blog's name as their readers will see it (optional; \"Their name's Blog\" if left empty)", "", 60);
            send = AddCheck("&Email the setup code now (if emailing is set up under Edit > Options)", true);
        }
        var ok = AddButtons(adding ? "&Add and Set Up" : "&Save", true);
        ok.DialogResult = DialogResult.None;
        AcceptButton = ok;
        ok.Click += async (_, _) =>
        {
            // A username needs at least two characters after trimming. It is also lowercased
            // before it is sent.
            if (adding && user.Text.Trim().Length < 2) { Fail(user, "Choose a username; it becomes their blog's address."); return; }
            if (name.Text.Trim().Length == 0) { Fail(name, "Type their name."); return; }
            if (!email.Text.Contains('@')) { Fail(email, "Type their email address."); return; }
            // Disabled during the call so a double click cannot add the same person twice.
            ok.Enabled = false;
            try
            {
                // blogTitle and send are created only when adding, and this branch runs only when
                // adding, so the null-forgiving operators hold.
                JsonObject r = adding
                    ? await CallAsync("person_add", new { username = user.Text.Trim().ToLowerInvariant(), name = name.Text.Trim(), email = email.Text.Trim(), blog_title = blogTitle!.Text.Trim(), role = role.SelectedIndex == 1 ? "owner" : "writer", send = send!.Checked ? "yes" : "no" })
                    : await CallAsync("person_save", new { username = user.Text, name = name.Text.Trim(), email = email.Text.Trim(), role = role.SelectedIndex == 1 ? "owner" : "writer" });
                Sounds.Play(Sound.Saved);
                MessageBox.Show(this, S(r, "message"), Text);
                DialogResult = DialogResult.OK;
            }
            catch (ApiException ex) { Sounds.Play(Sound.Problem); Fail(adding ? user : name, ex.Message); }
            finally { if (!IsDisposed) { ok.Enabled = true; } }
        };
    }
}

// EditorForm.cs - writing one post: its title, topics and text, with keys
// to save, publish and preview it. TextWindow shows a long text to read.

using System.IO;
using System.Text.Json.Nodes;
using static BlogDesk.Api;

namespace BlogDesk;

/// <summary>The window for writing a new post, or changing one fetched with the "post" call.</summary>
public class EditorForm : Form
{
    /// <summary>True once a save or publish succeeded, so the list of posts reloads.</summary>
    public bool Changed;

    private readonly TextBox _title = new() { Dock = DockStyle.Fill, AccessibleName = "Title" };
    private readonly TextBox _topics = new() { Dock = DockStyle.Fill, AccessibleName = "Topics, separated by commas" };
    private readonly TextBox _body = new() { Dock = DockStyle.Fill, Multiline = true, AcceptsReturn = true, ScrollBars = ScrollBars.Vertical, AccessibleName = "Text" };
    /// <summary>Empty until a new post is first saved; then every save changes that same post.</summary>
    private string _id;

    public EditorForm(JsonNode? post)
    {
        _id = S(post, "id");
        Text = (post == null ? "New Post" : S(post, "title")) + " - Blog Desk";
        Font = SystemFonts.MessageBoxFont ?? Font;
        Size = new Size(900, 640);
        StartPosition = FormStartPosition.CenterScreen;
        _title.Text = S(post, "title");
        _topics.Text = S(post, "topics");
        // The website's text uses \n, and a TextBox shows line breaks only for \r\n.
        _body.Text = S(post, "body").Replace("\n", "\r\n");

        // One column, in the order Tab visits: each label just before its box, then the buttons.
        var grid = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 1, Padding = new Padding(8) };
        void Add(Control c, SizeType size = SizeType.AutoSize)
        {
            grid.RowStyles.Add(new RowStyle(size, 100));
            grid.Controls.Add(c);
        }
        Label Caption(string text) => new() { Text = text, AutoSize = true };
        Add(Caption("&Title:"));
        Add(_title);
        Add(Caption("T&opics (separated by commas):"));
        Add(_topics);
        Add(Caption("Te&xt (F1 shows the formatting):"));
        Add(_body, SizeType.Percent);
        var buttons = new FlowLayoutPanel { AutoSize = true, Dock = DockStyle.Fill };
        Button Key(string text, Func<Task> action)
        {
            var b = new Button { Text = text, AutoSize = true };
            b.AccessibleName = text.Replace("&", "");
            b.Click += async (_, _) => await action();
            buttons.Controls.Add(b);
            return b;
        }
        Key("&Publish (Ctrl+Enter)", () => SaveAsync(true));
        Key("&Save (Ctrl+S)", () => SaveAsync(false));
        Key("Pre&view (Ctrl+Shift+V)", PreviewAsync);
        Key("&Formatting (F1)", () => { ShowHelp(); return Task.CompletedTask; });
        CancelButton = Key("&Close (Escape)", () => { Close(); return Task.CompletedTask; });
        Add(buttons);
        Controls.Add(grid);
        Load += (_, _) => A11y.Watch(this);
    }

    protected override bool ProcessCmdKey(ref Message msg, Keys keyData)
    {
        switch (keyData)
        {
            case Keys.Control | Keys.Enter: _ = SaveAsync(true); return true;
            case Keys.Control | Keys.S: _ = SaveAsync(false); return true;
            case Keys.Control | Keys.Shift | Keys.V: _ = PreviewAsync(); return true;
            case Keys.F1: ShowHelp(); return true;
        }
        return base.ProcessCmdKey(ref msg, keyData);
    }

    /// <summary>
    /// Saves the post. Publishing makes a draft public; a published post stays published either way.
    /// </summary>
    private async Task SaveAsync(bool publish)
    {
        var back = ActiveControl;
        try
        {
            var r = await CallAsync("post_save", new { id = _id, title = _title.Text.Trim(), topics = _topics.Text.Trim(), body = Body, publish = publish ? "yes" : "no" });
            _id = S(r["post"], "id");
            Text = _title.Text.Trim() + " - Blog Desk";
            Changed = true;
            Sounds.Play(Sound.Saved);
            ScreenReader.Speak(this, S(r, "message"), true);
        }
        catch (Exception ex)
        {
            Ui.Error(this, ex);
            back?.Focus();
        }
    }

    /// <summary>The text with the website's \n line breaks.</summary>
    private string Body => _body.Text.Replace("\r\n", "\n");

    /// <summary>Shows the post as the blog would, from a temporary page in the web browser.</summary>
    private async Task PreviewAsync()
    {
        try
        {
            var r = await CallAsync("preview", new { title = _title.Text.Trim(), body = Body });
            string file = Path.Combine(Path.GetTempPath(), "BlogDesk-preview.html");
            File.WriteAllText(file, S(r, "html"));
            Ui.Open(file);
        }
        catch (Exception ex) { Ui.Error(this, ex); }
    }

    private void ShowHelp()
    {
        using var window = new TextWindow("Formatting", Api.Help.Replace("\n", "\r\n"));
        window.ShowDialog(this);
    }
}

/// <summary>A long text to read, in a read-only box that has the focus; Escape closes it.</summary>
public class TextWindow : Form
{
    public TextWindow(string title, string text)
    {
        Text = title + " - Blog Desk";
        Font = SystemFonts.MessageBoxFont ?? Font;
        Size = new Size(800, 500);
        StartPosition = FormStartPosition.CenterScreen;
        ShowInTaskbar = false;
        var box = new TextBox { Dock = DockStyle.Fill, Multiline = true, ReadOnly = true, ScrollBars = ScrollBars.Vertical, Text = text, AccessibleName = title, BackColor = SystemColors.Window };
        var close = new Button { Text = "&Close", AutoSize = true, Dock = DockStyle.Bottom, DialogResult = DialogResult.Cancel };
        // The box, added first, fills what the button at the bottom leaves.
        Controls.Add(box);
        Controls.Add(close);
        CancelButton = close;
        Shown += (_, _) => { box.Focus(); box.Select(0, 0); };
    }
}

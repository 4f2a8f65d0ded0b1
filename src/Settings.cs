/*
 * Two dialogs that edit settings on the website: one for the signed-in person's own blog and one
 * for the shared front page. Each fills its boxes from the JSON node it is given and sends the
 * edited values in one Api.CallAsync call on Save. It closes with OK only after the website
 * accepts them. A refusal keeps the dialog open and shows the website's sentence at the name box.
 */
using System.Text.Json.Nodes;
using System.Windows.Forms;

namespace BlogDesk;

/// <summary>
/// The signed-in person's own blog: its name, the line under it, its About page and how many
/// posts each page shows.
/// </summary>
public class BlogSettingsDialog : FieldDialog
{
    public BlogSettingsDialog(JsonNode s)
        : base("My Blog's Settings - Blog Desk")
    {
        var title = AddField("Blog &name:", new TextBox { Text = Api.S(s, "title") }, 420);
        var tagline = AddField("&Line under the name (optional):", new TextBox { Text = Api.S(s, "tagline") }, 420);
        // The website's text uses bare \n breaks, which a multiline TextBox does not show as new
        // lines, so they become \r\n.
        var about = AddField("&About page (empty for none; same formatting as posts):", new TextBox { Text = Api.S(s, "about").Replace("\n", "\r\n"), Multiline = true, AcceptsReturn = true, ScrollBars = ScrollBars.Vertical, Height = 160 }, 420);
        // A missing or non-number per_page reads as 0 and becomes 10. Any other value is held to 3
        // to 50, so 80 shows as 50 and 2 as 3. Setting Value outside Minimum and Maximum would
        // throw.
        var per = AddField("&Posts on each page of your blog:", new NumericUpDown { Minimum = 3, Maximum = 50, Value = Math.Clamp(Api.I(s, "per_page") == 0 ? 10 : Api.I(s, "per_page"), 3, 50) }, 80);
        var ok = AddButtons("&Save", true);
        ok.DialogResult = DialogResult.None;
        ok.Click += async (_, _) =>
        {
            // Disabling Save during the call stops a second click from sending a second save.
            ok.Enabled = false;
            try
            {
                // The page count is sent as text, built from the decimal Value.
                var r = await Api.CallAsync("settings_save", new { title = title.Text, tagline = tagline.Text, about = about.Text, per_page = per.Value.ToString() });
                Sounds.Play(Sound.Saved);
                MessageBox.Show(this, Api.S(r, "message"), Text);
                DialogResult = DialogResult.OK;
            }
            catch (ApiException ex) { Sounds.Play(Sound.Problem); Fail(title, ex.Message); }
            finally { if (!IsDisposed) ok.Enabled = true; }
        };
    }
}

/// <summary>The site's front page, shared by everyone.</summary>
public class SiteSettingsDialog : FieldDialog
{
    public SiteSettingsDialog(JsonNode s)
        : base("Front Page Settings - Blog Desk")
    {
        AddText("About", "The front page, blog.penfield.example, lists every blog and the newest posts. Change its name and the line under it here.", 40);
        var title = AddField("Front page &name:", new TextBox { Text = Api.S(s, "title") }, 420);
        var tagline = AddField("&Line under the name:", new TextBox { Text = Api.S(s, "tagline") }, 420);
        var ok = AddButtons("&Save", true);
        ok.DialogResult = DialogResult.None;
        ok.Click += async (_, _) =>
        {
            try
            {
                // Only the name and the line under it are sent. The website's reply sentence is
                // shown before the dialog closes.
                var r = await Api.CallAsync("site_save", new { title = title.Text, tagline = tagline.Text });
                Sounds.Play(Sound.Saved);
                MessageBox.Show(this, Api.S(r, "message"), Text);
                DialogResult = DialogResult.OK;
            }
            catch (ApiException ex) { Sounds.Play(Sound.Problem); Fail(title, ex.Message); }
        };
    }
}

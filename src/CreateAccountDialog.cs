/*
 * Collects the first account's username, name, email and password and checks them here. It then
 * sends them through Api.CreateAccountAsync, which also stores the returned token, so closing with
 * OK leaves the person signed in.
 */
using System.Text.Json.Nodes;

namespace BlogDesk;

/// <summary>
/// The owner's first account, made on a site that has no accounts yet.
/// </summary>
public class CreateAccountDialog : FieldDialog
{
    /// <summary>
    /// The website's welcome sentence. It is set only when the account was created and the dialog
    /// closes with OK.
    /// </summary>
    public string Message { get; private set; } = "";

    private readonly TextBox _user = new();
    private readonly TextBox _name = new();
    private readonly TextBox _email = new();
    private readonly TextBox _pw = new() { UseSystemPasswordChar = true };
    private readonly TextBox _pw2 = new() { UseSystemPasswordChar = true };

    public CreateAccountDialog() : base("Create Your Blog Account - Blog Desk")
    {
        AddText("Welcome", "Welcome to Blog Desk. Blogs at penfield.example has no accounts yet, so make yours now. You'll be the owner: you can add other people, and each of them gets a blog of their own. Your username becomes your blog's address, like blog.penfield.example/sam. The email address is for password resets.", 90);
        AddField("&Username (your blog's address):", _user, 320).Text = "sam";
        AddField("Your &name (shown on your blog):", _name, 320).Text = "Sam Reed";
        AddField("&Email address for password resets:", _email, 320).Text = "sam@penfield.example";
        AddField("&Password (at least 10 characters):", _pw, 320);
        AddField("Type the password &again:", _pw2, 320);
        var ok = AddButtons("&Create My Account", true);
        // None stops the click from closing the dialog at once, so it stays open while the checks
        // and the website call run.
        ok.DialogResult = DialogResult.None;

        ok.Click += async (_, _) =>
        {
            // The checks run in order and the first one that fails ends the click, so only one
            // problem is reported at a time.
            if (_user.Text.Trim().Length < 2) { Fail(_user, "Choose a username."); return; }
            if (!_email.Text.Contains('@')) { Fail(_email, "Type the email address for password resets."); return; }
            if (_pw.Text.Length < 10) { Fail(_pw, "The password needs at least 10 characters."); return; }
            if (_pw.Text != _pw2.Text) { Fail(_pw2, "The two passwords are different. Type the same password in both boxes."); return; }
            ok.Enabled = false; UseWaitCursor = true;
            try
            {
                // The username is trimmed and lower-cased, so " Sam " is sent as "sam". The
                // password is sent exactly as typed.
                Message = await Api.CreateAccountAsync(_user.Text.Trim().ToLowerInvariant(), _name.Text.Trim(), _email.Text.Trim(), _pw.Text);
                DialogResult = DialogResult.OK;
            }
            catch (ApiException ex) { Sounds.Play(Sound.Problem); Fail(_user, ex.Message); }
            finally { if (!IsDisposed) { ok.Enabled = true; UseWaitCursor = false; } }
        };
        // The password box gets focus because the boxes above it start filled in.
        Shown += (_, _) => _pw.Focus();
    }
}

/*
 * Gets the person signed in, edits their account, and covers the two ways in without a known
 * password. SignInDialog trades a username and password for a token through Api.SignInAsync. Its
 * two extra buttons open CodeDialog instead, and CodeDialog's Api.UseCodeAsync call also stores
 * the token. Any of these paths ends with SignInDialog closing with OK, and Message holds the
 * website's sentence whenever a code was used. AccountDialog sends changes to the name, email or
 * password and always needs the current password.
 */
using System.Text.Json.Nodes;

namespace BlogDesk;

/// <summary>
/// Signing in, with a way in for a new blog's setup code and one for a forgotten password.
/// The forgotten-password email is asked for by username.
/// </summary>
public class SignInDialog : FieldDialog
{
    /// <summary>
    /// Empty after a plain sign-in. It holds CodeDialog's message when a setup or reset code was
    /// used instead.
    /// </summary>
    public string Message { get; private set; } = "";

    private readonly TextBox _user = new();
    private readonly TextBox _pw = new() { UseSystemPasswordChar = true };

    public SignInDialog(string lastUser) : base("Sign In - Blog Desk")
    {
        AddText("About signing in", "Sign in with your Blog Desk username and password. Were you just given a blog? Choose \"I have a setup code\" and use the code from your email. Forgot your password? Type your username and choose Forgot Password.", 70);
        AddField("&Username:", _user, 320).Text = lastUser;
        AddField("&Password:", _pw, 320);
        var ok = AddButtons("&Sign In", true);
        ok.DialogResult = DialogResult.None;

        var setupCode = new Button { Text = "I &have a setup code...", AutoSize = true };
        var forgot = new Button { Text = "&Forgot Password...", AutoSize = true };
        // The extra buttons go into the same container as the OK button, so they sit beside it.
        ok.Parent!.Controls.Add(setupCode);
        ok.Parent.Controls.Add(forgot);

        ok.Click += async (_, _) =>
        {
            // Username is trimmed, so a box holding only spaces counts as empty here.
            if (Username.Length == 0) { Fail(_user, "Type your username."); return; }
            if (_pw.Text.Length == 0) { Fail(_pw, "Type your password."); return; }
            ok.Enabled = false; UseWaitCursor = true;
            // SignInAsync has already kept the token by the time DialogResult is set.
            try { await Api.SignInAsync(Username, _pw.Text); DialogResult = DialogResult.OK; }
            catch (ApiException ex) { Sounds.Play(Sound.Problem); Fail(_pw, ex.Message); }
            finally { if (!IsDisposed) { ok.Enabled = true; UseWaitCursor = false; } }
        };

        // Opens a nested modal CodeDialog with the username typed so far. If it succeeds, this
        // dialog closes as well.
        setupCode.Click += (_, _) =>
        {
            using var d = new CodeDialog("setup", Username, "Type your username and the 6-digit setup code from the email that said you have a new blog, then choose your password.");
            if (d.ShowDialog(this) == DialogResult.OK) { Message = d.Message; DialogResult = DialogResult.OK; }
        };

        // First asks the website to email a reset code; that call goes out without a Bearer token.
        // CodeDialog then opens with the website's own sentence followed by the instruction.
        forgot.Click += async (_, _) =>
        {
            if (Username.Length == 0) { Fail(_user, "Type your username first, then choose Forgot Password."); return; }
            forgot.Enabled = false;
            try
            {
                var r = await Api.CallAsync("forgot", new { username = Username });
                using var d = new CodeDialog("reset", Username, Api.S(r, "message") + " Type the code here and choose a new password.");
                if (d.ShowDialog(this) == DialogResult.OK) { Message = d.Message; DialogResult = DialogResult.OK; }
            }
            catch (ApiException ex) { Sounds.Play(Sound.Problem); MessageBox.Show(this, ex.Message, Text); }
            finally { if (!IsDisposed) forgot.Enabled = true; }
        };

        // When a previous username was filled in, focus goes straight to the password box.
        Shown += (_, _) => (_user.Text.Length > 0 ? _pw : _user).Focus();
    }

    /// <summary>
    /// The typed username, trimmed and lower-cased: " Sam " becomes "sam".
    /// </summary>
    private string Username => _user.Text.Trim().ToLowerInvariant();
}

/// <summary>
/// A one-time code from a setup or reset email, plus a new password. The username is
/// lower-cased before it is sent, so its case never decides whether the code is valid.
/// </summary>
public class CodeDialog : FieldDialog
{
    /// <summary>
    /// Set only when the code was accepted, from the website's message.
    /// </summary>
    public string Message { get; private set; }

    private readonly TextBox _user;
    private readonly TextBox _code = new();
    private readonly TextBox _pw = new() { UseSystemPasswordChar = true };
    private readonly TextBox _pw2 = new() { UseSystemPasswordChar = true };

    /// <summary>
    /// kind is sent as the action name through Api.UseCodeAsync. "setup" picks the setup wording,
    /// and any other value picks the reset wording.
    /// </summary>
    public CodeDialog(string kind, string username, string about)
        : base((kind == "setup" ? "Finish Setting Up Your Blog" : "Reset Your Password") + " - Blog Desk")
    {
        _user = new TextBox { Text = username };
        AddText("Your email sent a code", about, 90);
        AddField("&Username:", _user, 320);
        AddField("The &6-digit code from the email:", _code);
        AddField("&New password (at least 10 characters):", _pw, 320);
        AddField("Type the new password &again:", _pw2, 320);
        var ok = AddButtons(kind == "setup" ? "Create &Password" : "Reset &Password");
        // None keeps the dialog open until the code is checked.
        ok.DialogResult = DialogResult.None;
        ok.Click += async (_, _) =>
        {
            if (_user.Text.Trim().Length == 0) { Fail(_user, "Type your username."); return; }
            // Any six characters pass after trimming. The website decides whether they are the
            // right code.
            if (_code.Text.Trim().Length != 6) { Fail(_code, "Type the 6-digit code from the email."); return; }
            if (_pw.Text.Length < 10) { Fail(_pw, "The password needs at least 10 characters."); return; }
            if (_pw.Text != _pw2.Text) { Fail(_pw2, "The two passwords are different."); return; }
            ok.Enabled = false;
            try
            {
                // The username is trimmed and lower-cased here too, so " Sam " is sent as "sam".
                Message = await Api.UseCodeAsync(kind, _user.Text.Trim().ToLowerInvariant(), _code.Text.Trim(), _pw.Text);
                DialogResult = DialogResult.OK;
            }
            catch (ApiException ex) { Sounds.Play(Sound.Problem); Fail(_code, ex.Message); }
            finally { if (!IsDisposed) ok.Enabled = true; }
        };
        // Focus is decided by the username passed in, not by what the box holds later.
        Shown += (_, _) => (username.Length > 0 ? _code : _user).Focus();
    }
}

/// <summary>My account: the name, email, and password.</summary>
public class AccountDialog : FieldDialog
{
    private readonly TextBox _name = new();
    private readonly TextBox _email = new();
    private readonly TextBox _current = new() { UseSystemPasswordChar = true };
    private readonly TextBox _pw = new() { UseSystemPasswordChar = true };
    private readonly TextBox _pw2 = new() { UseSystemPasswordChar = true };

    /// <summary>
    /// me is expected to carry username, blog_url, name and email. A missing key shows as empty
    /// text.
    /// </summary>
    public AccountDialog(JsonNode me) : base("My Account - Blog Desk")
    {
        AddText("About", $"You're signed in as {Api.S(me, "username")}. Your blog is at {Api.S(me, "blog_url")}. Leave the new password boxes empty to keep your password.", 50);
        AddField("Your &name (shown on your blog):", _name, 320).Text = Api.S(me, "name");
        AddField("&Email address for password resets:", _email, 320).Text = Api.S(me, "email");
        AddField("&New password (optional):", _pw, 320);
        AddField("Type the new password &again:", _pw2, 320);
        AddField("Your &current password (needed to save):", _current, 320);
        var ok = AddButtons("&Save", true);
        ok.DialogResult = DialogResult.None;
        ok.Click += async (_, _) =>
        {
            // Two empty boxes match, and an empty password is then sent, which the About text
            // presents as keeping the current one.
            if (_pw.Text != _pw2.Text) { Fail(_pw2, "The two new passwords are different."); return; }
            if (_current.Text.Length == 0) { Fail(_current, "Type your current password to save."); return; }
            ok.Enabled = false;
            try
            {
                // The current password goes with every save, even when only the name or email
                // changed.
                var r = await Api.CallAsync("account_save",
                    new { name = _name.Text.Trim(), email = _email.Text.Trim(), password = _pw.Text, current = _current.Text });
                Sounds.Play(Sound.Saved);
                MessageBox.Show(this, Api.S(r, "message"), Text);
                DialogResult = DialogResult.OK;
            }
            catch (ApiException ex) { Sounds.Play(Sound.Problem); Fail(_current, ex.Message); }
            finally { if (!IsDisposed) ok.Enabled = true; }
        };
    }
}

// One test for each job Blog Desk offers (shared/jobs.md), run through its own windows against the
// stand-in website.

using System.IO;
using BlogDesk;
using Xunit;

namespace BlogDesk.Tests;

/// <summary>
/// Drives each job through the desk's real forms. Every test but the first starts by creating the
/// owner's account with Owner. A test then opens the main window, types into labelled fields,
/// presses buttons, menu items or shortcut keys, and checks two things: what the user sees or hears
/// (message boxes, the status line, list rows, spoken text) and the website's own data read back
/// through Api.CallAsync. Work that finishes later is awaited with Window, Box and Until, which
/// wait for a window, a message or a condition instead of assuming it is already there. Several
/// tests put posts or people on the site through Api before the window opens, so the window's first
/// load already shows them.
/// </summary>
public class JobTests : DeskTest
{
    [Fact]
    public void Job01_FirstStartCreatesTheOwnersAccount() => Run(async () =>
    {
        // There is no Owner call, so the main window starts with no account and is expected to
        // bring up the create-account dialog by itself.
        var main = new MainForm();
        main.Show();
        var create = await Window<CreateAccountDialog>();
        // A five-character password is under the ten-character minimum, so the first press must be
        // refused with a message before the real password is typed.
        Type(create, "Password (at least 10", "short");
        Press(create, "Create My Account");
        Assert.Contains("at least 10 characters", await Box());
        Type(create, "Password (at least 10", Password);
        Type(create, "Type the password again", Password);
        Press(create, "Create My Account");
        // The welcome box confirms the account exists. The status check then waits for the window
        // to load an empty post list: 0 published and 0 drafts.
        Assert.StartsWith("Welcome to Blog Desk, Sam Reed.", await Box());
        await Until(() => Status(main).StartsWith("Signed in as Sam Reed. 0 published, 0 drafts."), "the welcome status");
    });

    [Fact]
    public void Job02_SignInIsKeptAndDroppedOn401() => Run(async () =>
    {
        // The owner exists but is signed out, so a new main window must ask for a sign-in.
        await Owner();
        await Api.SignOutAsync();
        var main = new MainForm();
        main.Show();
        var signIn = await Window<SignInDialog>();
        // The username is typed with a capital and a trailing space. The stored user checked below
        // is plain lowercase, so that input must still work.
        Type(signIn, "Username", "Sam ");
        Type(signIn, "Password", "wrong password");
        Press(signIn, "Sign In");
        // A wrong password gives a plain message and leaves the dialog open for another try with
        // the same username.
        Assert.Equal("Wrong username or password.", await Box());
        Type(signIn, "Password", Password);
        Press(signIn, "Sign In");
        await Until(() => Status(main).StartsWith("Signed in as Sam Reed"), "the sign-in");
        // What the next start reads.
        Assert.Equal(Api.Token, CredentialStore.Read("BlogDesk:token"));
        // The user saved next to the token is the normalized username, not the text that was
        // typed.
        Assert.Equal("sam", CredentialStore.ReadUser("BlogDesk:token"));
        main.Close();

        // The website ends the sign-in, but Blog Desk still keeps it.
        await Api.CallAsync("logout");
        // Starting again with the kept token now gets a 401, so the window must drop the stored
        // token and fall back to the sign-in dialog.
        var again = new MainForm();
        again.Show();
        await Window<SignInDialog>();
        Assert.Null(CredentialStore.Read("BlogDesk:token"));
    });

    [Fact]
    public void Job03_SetupCodeSetsTheNewPersonsPassword() => Run(async () =>
    {
        await Owner();
        // A writer is added with send set to yes, so a setup code exists for them, and Code("jo")
        // supplies it below.
        await Api.CallAsync("person_add", new { username = "jo", name = "Jo Park", email = "jo@penfield.example", blog_title = "", role = "writer", send = "yes" });
        // Signing out leaves the new person with nothing but the code to sign in with.
        await Api.SignOutAsync();
        var main = new MainForm();
        main.Show();
        var signIn = await Window<SignInDialog>();
        Type(signIn, "Username", "jo");
        Press(signIn, "I have a setup code");
        var code = await Window<CodeDialog>();
        Type(code, "The 6-digit code", Code("jo"));
        Type(code, "New password", Password);
        // Mismatched passwords must be refused before the code is spent: the next press reuses the
        // same code and expects success.
        Type(code, "Type the new password again", "another password");
        Press(code, "Create Password");
        Assert.Equal("The two passwords are different.", await Box());
        Type(code, "Type the new password again", Password);
        Press(code, "Create Password");
        Assert.StartsWith("Your blog is ready", await Box());
        await Until(() => Status(main).StartsWith("Signed in as Jo Park"), "Jo's sign-in");
    });

    [Fact]
    public void Job04_ForgotPasswordEmailsAResetCode() => Run(async () =>
    {
        await Owner();
        await Api.SignOutAsync();
        var main = new MainForm();
        main.Show();
        var signIn = await Window<SignInDialog>();
        // The username box is already filled with the last signed-in user, which is why it is
        // cleared before the first press.
        Assert.Equal("sam", Find<TextBox>(signIn, "Username").Text);
        Type(signIn, "Username", "");
        // With no username there is no one to send a code to, so a prompt is expected instead of a
        // dialog.
        Press(signIn, "Forgot Password");
        Assert.StartsWith("Type your username first", await Box());
        Type(signIn, "Username", "sam");
        Press(signIn, "Forgot Password");
        var reset = await Window<CodeDialog>();
        // The reset uses the same CodeDialog as setup, here showing the emailed-code notice and a
        // Reset Password button.
        Assert.StartsWith("We emailed a 6-digit reset code", Find<TextBox>(reset, "Your email sent a code").Text);
        Type(reset, "The 6-digit code", Code("sam"));
        Type(reset, "New password", "a new password");
        Type(reset, "Type the new password again", "a new password");
        Press(reset, "Reset Password");
        Assert.Equal("Your password is changed.", await Box());
        // A successful reset also signs the user in.
        await Until(() => Status(main).StartsWith("Signed in as Sam Reed"), "the sign-in");
        // This throws if the site didn't store the new password.
        await Api.SignInAsync("sam", "a new password");
    });

    [Fact]
    public void Job05_MyPostsListCountsRefreshAndStatus() => Run(async () =>
    {
        await Owner();
        // Both posts are made through the API before the window opens: the draft first, the
        // published post second.
        await Api.CallAsync("post_save", new { id = "", title = "Plans", topics = "", body = "Not yet.", publish = "no" });
        await Api.CallAsync("post_save", new { id = "", title = "Hello", topics = "news, life", body = "Hello there, world.", publish = "yes" });
        var main = await Main();
        var list = List(main);
        // The published post is listed first even though it was saved second. Its row gives
        // today's date, 3 words for "Hello there, world." and the topics. The draft below it
        // counts 2 words for "Not yet."
        Assert.Equal($"Hello, published {DateTime.Now:yyyy-MM-dd}, 3 words, topics: news, life", list.Items[0]);
        Assert.Equal("Plans, draft, 2 words", list.Items[1]);
        // The status gives both counts and the blog address, which is Site followed by the
        // username and a slash.
        Assert.Equal($"Signed in as Sam Reed. 1 published, 1 drafts. Your blog: {Site}sam/", Status(main));

        // A post added behind the window's back only shows up after F5 reloads the list.
        await Api.CallAsync("post_save", new { id = "", title = "Later", topics = "", body = "", publish = "no" });
        Shortcut(main, Keys.F5);
        await Until(() => list.Items.Count == 3, "the refresh");
        // F6 makes the screen reader speak the whole status line.
        Shortcut(main, Keys.F6);
        await Until(() => Said() == Status(main), "the status to be said");
    });

    [Fact]
    public void Job06_NewPostSavesPublishesPreviewsAndCloses() => Run(async () =>
    {
        await Owner();
        var main = await Main();
        Shortcut(main, Keys.Control | Keys.N);
        var editor = await Window<EditorForm>();
        // Saving with an empty title is refused with a message and nothing is sent.
        Shortcut(editor, Keys.Control | Keys.S);
        Assert.Equal("Give the post a title.", await Box());
        Type(editor, "Title", "First words");
        // The text mixes *emphasis*, a blank line and angle brackets, so the preview can show
        // emphasis, paragraph splitting and escaping.
        Type(editor, "Text", "Hello *there*.\r\n\r\nSecond <part>.");
        Shortcut(editor, Keys.Control | Keys.S);
        await Until(() => Said() == "The draft \"First words\" is saved.", "the draft to be saved");
        // Ctrl+Enter publishes the post that was just saved as a draft.
        Shortcut(editor, Keys.Control | Keys.Enter);
        await Until(() => Said() == "\"First words\" is published.", "the post to be published");
        // The second save changed the same post.
        Assert.Single(Api.A(await Api.CallAsync("posts"), "posts"));

        // Ctrl+Shift+V writes a preview file and opens it, so the newest opened address is that
        // file's path, which is read directly below.
        Shortcut(editor, Keys.Control | Keys.Shift | Keys.V);
        var preview = await Until(() => OpenedAddresses().LastOrDefault(), "the preview");
        // In the expected HTML, *there* becomes em, the CRLF blank line splits two p elements
        // joined by a bare newline, and the angle brackets are escaped.
        Assert.Contains("<p>Hello <em>there</em>.</p>\n<p>Second &lt;part&gt;.</p>", File.ReadAllText(preview));
        Shortcut(editor, Keys.F1);
        var help = await Window<TextWindow>();
        Assert.Contains("a blank line starts a new paragraph", Find<TextBox>(help, "Formatting").Text);
        Press(help, "Close");
        // Both a closed and a hidden help window count, so the test holds either way.
        await Until(() => help.IsDisposed || !help.Visible, "the help to close");
        // Escape closes the editor, and the main list must reload with the post first and
        // published.
        Shortcut(editor, Keys.Escape);
        await Until(() => List(main).Items[0].ToString().StartsWith("First words, published"), "the list to reload");
    });

    [Fact]
    public void Job07_OpenPostKeepsAPublishedPostPublished() => Run(async () =>
    {
        await Owner();
        // The body is stored with a bare \n line break.
        await Api.CallAsync("post_save", new { id = "", title = "Hello", topics = "news", body = "Line one\nLine two", publish = "yes" });
        var main = await Main();
        Menu(main, "Open Post");
        var editor = await Window<EditorForm>();
        // The editor shows the break as \r\n, which a multiline WinForms TextBox needs to display
        // a new line.
        Assert.Equal("Line one\r\nLine two", Find<TextBox>(editor, "Text").Text);
        Assert.Equal("news", Find<TextBox>(editor, "Topics").Text);
        Type(editor, "Title", "Hello again");
        // Saving an already published post doesn't turn it back into a draft, and the spoken
        // message ends by saying so.
        Shortcut(editor, Keys.Control | Keys.S);
        await Until(() => Said().EndsWith("it stays published."), "the save");
        var post = Api.A(await Api.CallAsync("posts"), "posts").Single();
        // The site still holds only one post, now renamed and still published.
        Assert.Equal(("Hello again", "published"), (Api.S(post, "title"), Api.S(post, "status")));
    });

    [Fact]
    public void Job08_DeleteThePostWithUndoNowAndLater() => Run(async () =>
    {
        await Owner();
        await Api.CallAsync("post_save", new { id = "", title = "Keep me", topics = "", body = "", publish = "no" });
        var main = await Main();
        var list = List(main);
        Menu(main, "Delete the Post");
        // Before anything is deleted, WhatHappensDialog describes the delete.
        Assert.StartsWith("WHAT HAPPENS: the draft \"Keep me\" is deleted.", Find<TextBox>(await Window<WhatHappensDialog>(), "What happens").Text);
        Press(await Window<WhatHappensDialog>(), "Delete the post");
        // Undo pressed straight from the UndoDialog restores the post.
        Press(await Window<UndoDialog>(), "Undo");
        Assert.Equal("Keep me is back, exactly as it was.", await Box());
        await Until(() => list.Items[0].ToString().StartsWith("Keep me"), "the post to come back");

        Menu(main, "Delete the Post");
        Press(await Window<WhatHappensDialog>(), "Delete the post");
        // OK lets the delete stand, and the list falls back to its empty-list row.
        Press(await Window<UndoDialog>(), "OK");
        await Until(() => list.Items[0].ToString().StartsWith("No posts yet"), "the post to go");
        // Ctrl+Z in the main window can still undo that delete after the dialog has closed.
        Shortcut(main, Keys.Control | Keys.Z);
        Assert.Equal("Keep me is back, exactly as it was.", await Box());
        await Until(() => list.Items[0].ToString().StartsWith("Keep me"), "the post to come back");
        // Only the last delete can be undone, and only once.
        Shortcut(main, Keys.Control | Keys.Z);
        await Until(() => Said() == "There is nothing to undo.", "nothing to undo");
    });

    [Fact]
    public void Job09_RecentlyDeletedRestoresAndDeletesForGood() => Run(async () =>
    {
        await Owner();
        // Each post is saved and then deleted in turn, so Three is the newest deletion and comes
        // first in the trash.
        foreach (var title in new[] { "One", "Two", "Three" })
        {
            var saved = await Api.CallAsync("post_save", new { id = "", title, topics = "", body = "", publish = "no" });
            await Api.CallAsync("delete", new { id = Api.S(saved["post"], "id") });
        }
        var main = await Main();
        Shortcut(main, Keys.Control | Keys.D);
        var trash = await Window<TrashWindow>();
        var list = List(trash);
        await Until(() => list.Items.Count == 3, "the deleted posts");
        Assert.StartsWith("Post: Three, deleted ", list.Items[0].ToString());
        // A freshly deleted item shows 30 days left.
        Assert.EndsWith(", 30 days left", list.Items[0].ToString());
        // The selection stays on the same row after a reload, or the last row when the list is shorter.
        list.SelectedIndex = 1;
        Press(trash, "Restore");
        await Until(() => list.Items.Count == 2, "the restore");
        // The rows start as Three, Two, One, and row 1 is Two. After Two is restored the rows are
        // Three, One, and index 1 now holds One.
        Assert.Equal((1, "Post: One"), (list.SelectedIndex, list.Items[1].ToString().Split(',')[0]));
        // Delete for good acts on One, still selected at index 1, and asks Yes or No first.
        // Box("Yes") answers that question.
        Press(trash, "Delete for good");
        Assert.Equal("Delete One for good? It can't be brought back after this.", await Box("Yes"));
        await Until(() => list.Items.Count == 1, "the delete for good");
        // With one row left, index 1 no longer exists, so the selection moves to the last row,
        // index 0.
        Assert.Equal(0, list.SelectedIndex);
        Press(trash, "Close");
        // After the trash closes, the main list shows the restored Two as a draft.
        await Until(() => List(main).Items[0].ToString().StartsWith("Two, draft"), "the restored post in the list");
    });

    [Fact]
    public void Job10_MyBlogsSettings() => Run(async () =>
    {
        await Owner();
        var main = await Main();
        Menu(main, "My Blog's Settings");
        var dialog = await Window<BlogSettingsDialog>();
        Assert.Equal("Sam Reed's Blog", Find<TextBox>(dialog, "Blog name").Text);
        // A name made of only a space counts as empty.
        Type(dialog, "Blog name", " ");
        Press(dialog, "Save");
        Assert.Equal("Give your blog a name.", await Box());
        Type(dialog, "Blog name", "Notes from Sam");
        Type(dialog, "Line under the name", "Now and then");
        // The about text is typed with CRLF line breaks and is expected on the site with \n, as
        // the check below shows.
        Type(dialog, "About page", "About me.\r\n\r\nMore.");
        // Posts on each page is a NumericUpDown, so it is set directly instead of typed.
        Find<NumericUpDown>(dialog, "Posts on each page").Value = 20;
        Press(dialog, "Save");
        Assert.Equal("Your blog's settings are saved.", await Box());
        var s = (await Api.CallAsync("settings"))["settings"];
        // All four saved values are read back from the site's settings and compared as one tuple.
        Assert.Equal(("Notes from Sam", "Now and then", "About me.\n\nMore.", 20), (Api.S(s, "title"), Api.S(s, "tagline"), Api.S(s, "about"), Api.I(s, "per_page")));
    });

    [Fact]
    public void Job11_MyAccountNeedsTheCurrentPassword() => Run(async () =>
    {
        await Owner();
        var main = await Main();
        Menu(main, "My Account");
        var dialog = await Window<AccountDialog>();
        Type(dialog, "Your name", "Samuel Reed");
        Type(dialog, "New password", "a new password");
        Type(dialog, "Type the new password again", "a new password");
        // The name and password changes are both sent with this current password, and a wrong one
        // is refused.
        Type(dialog, "Your current password", "not my password");
        Press(dialog, "Save");
        Assert.Equal("Your current password isn't right.", await Box());
        Type(dialog, "Your current password", Password);
        Press(dialog, "Save");
        Assert.Equal("Your account is saved.", await Box());
        // The name change reached the site.
        Assert.Equal("Samuel Reed", Api.S(await Api.CallAsync("me"), "name"));
        // This throws unless the new password took effect.
        await Api.SignInAsync("sam", "a new password");
    });

    [Fact]
    public void Job12_PeopleAddChangeResendOpenAndRemove() => Run(async () =>
    {
        await Owner();
        var main = await Main();
        Shortcut(main, Keys.Control | Keys.P);
        var people = await Window<PeopleWindow>();
        var list = List(people);
        // At first the list holds only the owner.
        await Until(() => list.Items.Count == 1, "the people");

        Press(people, "Add a Person");
        var add = await Window<PersonDialog>();
        // The username is typed with a capital. The list row and the Change dialog both show it in
        // lowercase.
        Type(add, "Username", "Jo");
        Type(add, "Name", "Jo Park");
        Type(add, "Email", "jo@penfield.example");
        // This blog name is checked much later, once this person is signed in.
        Type(add, "Their blog's name", "Jo's Notes");
        Press(add, "Add and Set Up");
        Assert.Equal("Jo Park is added, and their setup code is emailed to jo@penfield.example.", await Box());
        await Until(() => list.Items.Count == 2, "Jo in the list");
        // The new person is at index 0, listed as a writer waiting for setup.
        Assert.Equal("Jo Park (jo), writer, waiting for setup, 0 posts, jo@penfield.example", list.Items[0]);

        list.SelectedIndex = 0;
        Press(people, "Change");
        var change = await Window<PersonDialog>();
        // A username can't be edited once the person exists.
        Assert.True(Find<TextBox>(change, "Username").ReadOnly);
        Assert.Equal("jo", Find<TextBox>(change, "Username").Text);
        // Role index 1 makes them an owner, as the row check that follows confirms.
        Find<ComboBox>(change, "Role").SelectedIndex = 1;
        Press(change, "Save");
        Assert.Equal("Jo Park is saved.", await Box());
        await Until(() => list.Items[0].ToString().Contains(", owner,"), "Jo as an owner");

        // This button and the next one act on the row that is still selected, index 0.
        Press(people, "Send a New Setup Code");
        Assert.Equal("A new setup code is emailed to jo@penfield.example.", await Box());
        Press(people, "Open Their Blog");
        await Until(() => OpenedAddresses().LastOrDefault() == Site + "jo/", "Jo's blog in the web browser");

        // Index 1 is the signed-in owner, who can't be removed.
        list.SelectedIndex = 1;
        Press(people, "Remove");
        Assert.Equal("You can't remove your own account.", await Box());
        list.SelectedIndex = 0;
        Press(people, "Remove");
        // The confirm button names the person being removed.
        Press(await Window<WhatHappensDialog>(), "Remove Jo Park");
        Press(await Window<UndoDialog>(), "Undo");
        Assert.Equal("Jo Park is back, exactly as it was.", await Box());
        await Until(() => list.Items.Count == 2, "Jo back in the list");
        Press(people, "Close");

        // A writer has neither People nor Front Page Settings.
        await Api.CallAsync("person_save", new { username = "jo", name = "Jo Park", email = "jo@penfield.example", role = "writer" });
        // The role goes back to writer through the API, and the setup code then signs in as them,
        // so the next main window opens as a writer.
        await Api.UseCodeAsync("setup", "jo", Code("jo"), Password);
        // The settings now belong to the signed-in writer, whose blog name came from the add
        // dialog.
        Assert.Equal("Jo's Notes", Api.S((await Api.CallAsync("settings"))["settings"], "title"));
        main.Close();
        var writer = await Main();
        // This gathers the items of every drop-down under each top-level menu.
        var items = writer.MainMenuStrip!.Items.OfType<ToolStripMenuItem>().SelectMany(m => m.DropDownItems.OfType<ToolStripItem>());
        // Items with Available set to false are hidden, so only a visible People or Front Page
        // Settings entry fails the test.
        Assert.DoesNotContain(items, i => i.Available && (i.Text.Contains("People") || i.Text.Contains("Front Page Settings")));
    });

    [Fact]
    public void Job13_FrontPageSettings() => Run(async () =>
    {
        await Owner();
        var main = await Main();
        Menu(main, "Front Page Settings");
        var dialog = await Window<SiteSettingsDialog>();
        Type(dialog, "Front page name", "Penfield Blogs");
        Type(dialog, "Line under the name", "Everyone's writing");
        Press(dialog, "Save");
        Assert.Equal("The front page is saved.", await Box());
        var site = (await Api.CallAsync("site"))["site"];
        // Both values are read back from the site.
        Assert.Equal(("Penfield Blogs", "Everyone's writing"), (Api.S(site, "title"), Api.S(site, "tagline")));
    });

    [Fact]
    public void Job14_SignOutAsksAgainAndExitCloses() => Run(async () =>
    {
        await Owner();
        var main = await Main();
        Menu(main, "Sign Out");
        // Box("Yes") answers the confirmation question.
        Assert.Equal("Sign out of Blog Desk on this computer?", await Box("Yes"));
        var signIn = await Window<SignInDialog>();
        // Signing out removes the stored token and empties the post list.
        Assert.Null(CredentialStore.Read("BlogDesk:token"));
        Assert.Equal(0, List(main).Items.Count);
        // Only the password is typed, because the username is expected to be filled in already.
        Type(signIn, "Password", Password);
        Press(signIn, "Sign In");
        await Until(() => Status(main).StartsWith("Signed in"), "the sign-in");
        // The menu is used only once the main window takes input again.
        await Until(() => main.Enabled, "the window to take input again after the sign-in");
        Menu(main, "Exit");
        // Exit disposes the main window.
        await Until(() => main.IsDisposed, "the window to close");
    });

    [Fact]
    public void Job15_OpenInTheWebBrowser() => Run(async () =>
    {
        await Owner();
        // A draft and a published post are created. The published one is listed first, so Ctrl+B
        // opens it by its own URL.
        await Api.CallAsync("post_save", new { id = "", title = "Draft", topics = "", body = "", publish = "no" });
        var published = await Api.CallAsync("post_save", new { id = "", title = "Out", topics = "", body = "", publish = "yes" });
        var main = await Main();
        Shortcut(main, Keys.Control | Keys.B);
        await Until(() => OpenedAddresses().LastOrDefault() == Api.S(published["post"], "url"), "the post in the web browser");
        // Index 1 is the draft, which has no address on the blog yet.
        List(main).SelectedIndex = 1;
        Shortcut(main, Keys.Control | Keys.B);
        await Until(() => Said() == "This post is a draft, so it isn't on the blog yet.", "the draft to be said");
        // Ctrl+Shift+B opens the signed-in person's own blog.
        Shortcut(main, Keys.Control | Keys.Shift | Keys.B);
        await Until(() => OpenedAddresses().LastOrDefault() == Site + "sam/", "the blog in the web browser");
        Menu(main, "Open the Front Page");
        await Until(() => OpenedAddresses().LastOrDefault() == "https://blog.nordatia.net/", "the front page in the web browser");
    });

    [Fact]
    public void Job16_HelpFormattingKeysAndAbout() => Run(async () =>
    {
        await Owner();
        var main = await Main();
        Shortcut(main, Keys.F1);
        var help = await Window<TextWindow>();
        var text = Find<TextBox>(help, "Formatting and Keys").Text;
        // The help text starts with the formatting rule and goes on to list the keys.
        Assert.StartsWith("Formatting: a blank line starts a new paragraph.\r\n", text);
        Assert.Contains("Main window: Ctrl+N new post", text);
        Press(help, "Close");
        Menu(main, "About Blog Desk");
        // The About box starts with the running version, 1.0.0.
        Assert.StartsWith("Blog Desk 1.0.0\r\n", await Box());
    });

    [Fact]
    public void Job17_CheckForUpdatesInstallsANewerVersion() => Run(async () =>
    {
        await Owner();
        var main = await Main();
        Menu(main, "Check for Updates");
        // With no newer version offered, the check says the running one is the newest.
        Assert.Equal("You have the newest version, 1.0.0.", await Box());
        main.Close();

        // The site is restarted offering 1.0.1, and Owner is called again for it.
        StartSite("1.0.1");
        await Owner();
        main = new MainForm();
        main.Show();
        // Asked quietly at the start, then from the menu.
        Assert.StartsWith("Blog Desk 1.0.1 is available.", await Box("No"));
        // The start-up offer was turned down with No, so the menu check asks again, and this time
        // it is accepted.
        Menu(main, "Check for Updates");
        await Box("Yes");
        // Accepting closes the main window so the installer can run.
        await Until(() => main.IsDisposed, "the window to close for the installer");
        // The newest opened address is the downloaded installer's path, and both its name and its
        // contents are checked.
        var installer = await Until(() => OpenedAddresses().LastOrDefault(), "the installer to start");
        Assert.EndsWith("BlogDeskSetup-1.0.1.exe", installer);
        Assert.StartsWith("Blog Desk 1.0.1 installer", File.ReadAllText(installer));
    });

    [Fact]
    public void Job18_FeedbackSoundsSpeechErrorsAndLog() => Run(async () =>
    {
        await Owner();
        var main = await Main();
        // Each Sound value is played once, so the log check at the end covers every one of them.
        foreach (Sound s in Enum.GetValues(typeof(Sound))) Sounds.Play(s);
        // Said returns the text that was last spoken.
        ScreenReader.Speak(main, "Saved.", false);
        Assert.Equal("Saved.", Said());
        // Ui.Error is called on the UI thread through BeginInvoke, so the test is free to wait for
        // the box it raises.
        main.BeginInvoke(new Action(() => Ui.Error(main, new ApiException("The website is resting.", 503))));
        // An ApiException's message is shown as it is.
        Assert.Equal("The website is resting.", await Box());
        main.BeginInvoke(new Action(() => Ui.Error(main, new InvalidOperationException("Out of paper."))));
        // Any other exception is shown with a "Something went wrong" prefix.
        Assert.Equal("Something went wrong: Out of paper.", await Box());
        var log = File.ReadAllText(Path.Combine(Log.Dir, "desk.log"));
        // Errors are also written to desk.log in Log.Dir, along with the exception type.
        Assert.Contains("ERROR Error: ApiException: The website is resting.", log);
        // Every sound file is there to play.
        Assert.DoesNotContain("FileNotFound", log);
    });
}

// The harness every test runs in: a fresh stand-in website (stubs/BlogSite) for each test, on one
// port for the whole run because Api reads its address once, and one UI thread that runs each
// test's script while Blog Desk's own windows and dialogs do their work.

using System.Diagnostics;
using System.IO;
using System.Net.Sockets;
using System.Reflection;
using System.Text.RegularExpressions;
using System.Threading;
using BlogDesk;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace BlogDesk.Tests;

public abstract class DeskTest : IDisposable
{
    private static readonly string Root = FindRoot(AppDomain.CurrentDomain.BaseDirectory);
    private static readonly int Port = FreePort();
    /// <summary>The stand-in website's address, as it builds blog addresses.</summary>
    protected static readonly string Site = $"http://127.0.0.1:{Port}/";
    /// <summary>The tests' own data folder, so no kept sign-in leaks in from the person running them.</summary>
    protected static readonly string Home = Path.Combine(Path.GetTempPath(), "BlogDesk.Tests-" + Process.GetCurrentProcess().Id);
    protected static readonly string Outbox = Path.Combine(Home, "outbox");
    /// <summary>What the xdg-open stand-in was given, a line each.</summary>
    protected static readonly string Opened = Path.Combine(Home, "opened.txt");
    private Process? _site;

    static DeskTest()
    {
        Environment.SetEnvironmentVariable("BLOGDESK_API", $"http://127.0.0.1:{Port}/desk/api.php");
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", Home);
        Environment.SetEnvironmentVariable("BLOGDESK_OPENED", Opened);
        Environment.SetEnvironmentVariable("ALSA_CONFIG_PATH", Path.Combine(Root, "stubs", "asound.conf"));
        Environment.SetEnvironmentVariable("PATH", Path.Combine(Root, "stubs") + Path.PathSeparator + Environment.GetEnvironmentVariable("PATH"));
    }

    protected DeskTest()
    {
        Directory.CreateDirectory(Outbox);
        foreach (var f in Directory.GetFiles(Outbox)) File.Delete(f);
        File.Delete(Opened);
        StartSite("1.0.0");
        Api.Forget();
    }

    /// <summary>Starts the website afresh, with no accounts, offering the version latest as the newest.</summary>
    protected void StartSite(string latest)
    {
        StopSite();
        var listening = new ManualResetEventSlim();
        _site = new Process
        {
            StartInfo = new ProcessStartInfo("dotnet", $"\"{Path.Combine(Root, "stubs/BlogSite/bin/Debug/net10.0/BlogSite.dll")}\" --urls http://127.0.0.1:{Port} --outbox \"{Outbox}\" --latest {latest}")
            { UseShellExecute = false, RedirectStandardOutput = true }
        };
        _site.OutputDataReceived += (_, e) => { if (e.Data?.Contains("Now listening") == true) listening.Set(); };
        _site.Start();
        _site.BeginOutputReadLine();
        if (!listening.Wait(TimeSpan.FromSeconds(60))) throw new TimeoutException("The stand-in website didn't start; build stubs/BlogSite first.");
    }

    protected void StopSite()
    {
        if (_site == null) return;
        _site.Kill();
        _site.WaitForExit();
        _site.Dispose();
        _site = null;
    }

    public void Dispose()
    {
        Run(() =>
        {
            foreach (var f in Application.OpenForms.Cast<Form>().Reverse().ToList()) f.Dispose();
            return Task.CompletedTask;
        });
        StopSite();
    }

    // ---- the UI thread ----

    private static readonly Control Pump = StartPump();

    private static Control StartPump()
    {
        Control? pump = null;
        var ready = new ManualResetEventSlim();
        var thread = new Thread(() =>
        {
            pump = new Control();
            _ = pump.Handle;
            ready.Set();
            Application.Run();
        }) { IsBackground = true };
        thread.SetApartmentState(ApartmentState.STA);
        thread.Start();
        ready.Wait();
        return pump!;
    }

    /// <summary>Runs a test's script on the UI thread, where Blog Desk's windows live.</summary>
    protected static void Run(Func<Task> script)
    {
        var done = new TaskCompletionSource<bool>();
        Pump.BeginInvoke(new Action(async () =>
        {
            try { await script(); done.SetResult(true); }
            catch (Exception ex) { done.SetException(ex); }
        }));
        if (!done.Task.Wait(TimeSpan.FromSeconds(90))) throw new TimeoutException("The test's script didn't finish.");
    }

    /// <summary>Waits, letting the windows work, until probe finds something.</summary>
    protected static async Task<T> Until<T>(Func<T?> probe, string what) where T : class
    {
        for (var stop = DateTime.Now.AddSeconds(20); DateTime.Now < stop; await Task.Delay(50))
            if (probe() is { } found) return found;
        throw new TimeoutException($"Waited in vain for {what}; open: {string.Join(", ", Application.OpenForms.Cast<Form>().Select(f => f.Text))}");
    }

    protected static Task Until(Func<bool> done, string what) => Until(() => done() ? "" : null, what);

    /// <summary>The newest visible window of type T.</summary>
    protected static Task<T> Window<T>() where T : Form
        => Until(() => Application.OpenForms.OfType<T>().LastOrDefault(f => f.Visible && !f.IsDisposed), typeof(T).Name);

    /// <summary>Waits for a message box, answers it with the button named, and gives its text.</summary>
    protected static async Task<string> Box(string button = "OK")
    {
        var box = await Until(() => Application.OpenForms.Cast<Form>().LastOrDefault(f => f.GetType().Name == "MessageBoxForm" && f.Visible), "a message box");
        string text = (string)box.GetType().GetField("msgbox_text", BindingFlags.NonPublic | BindingFlags.Instance)!.GetValue(box);
        Press(box, button);
        await Until(() => box.IsDisposed || !box.Visible, "the message box to close");
        return text;
    }

    /// <summary>The control whose accessible name (or text, less its &amp;) starts with name.</summary>
    protected static T Find<T>(Control root, string name) where T : Control
        => All(root).OfType<T>().FirstOrDefault(c => (c.AccessibleName ?? c.Text.Replace("&", "")).StartsWith(name))
           ?? throw new InvalidOperationException($"No {typeof(T).Name} named {name} in {root.Text}");

    private static IEnumerable<Control> All(Control root)
        => root.Controls.Cast<Control>().SelectMany(c => new[] { c }.Concat(All(c)));

    protected static void Type(Control root, string name, string text) => Find<TextBox>(root, name).Text = text;

    /// <summary>Clicks a button once the script yields, so a dialog it opens doesn't hold up the script.</summary>
    protected static void Press(Control root, string name)
    {
        var b = Find<Button>(root, name);
        root.BeginInvoke(new Action(b.PerformClick));
    }

    /// <summary>Presses keys in a window as the person would, through its own key handling.</summary>
    protected static void Shortcut(Form form, Keys keys)
    {
        var msg = Message.Create(form.Handle, 0x100, (IntPtr)(keys & Keys.KeyCode), IntPtr.Zero);
        MethodInfo Method(string name) => typeof(Control).GetMethod(name, BindingFlags.NonPublic | BindingFlags.Instance)!;
        // Shortcuts first, then dialog keys such as Escape, as Windows Forms tries them.
        form.BeginInvoke(new Action(() =>
        {
            if (!(bool)Method("ProcessCmdKey").Invoke(form, new object[] { msg, keys })) Method("ProcessDialogKey").Invoke(form, new object[] { keys });
        }));
    }

    /// <summary>Chooses a menu item of the main window.</summary>
    protected static void Menu(MainForm main, string text)
    {
        var item = main.MainMenuStrip!.Items.OfType<ToolStripMenuItem>().SelectMany(m => m.DropDownItems.OfType<ToolStripMenuItem>())
            .First(i => i.Text.Replace("&", "").StartsWith(text));
        main.BeginInvoke(new Action(item.PerformClick));
    }

    // ---- Blog Desk as a person starts it ----

    protected const string Password = "correct horse";

    /// <summary>Makes the site's first account, the owner sam, and keeps its sign-in.</summary>
    protected static Task Owner() => Api.CreateAccountAsync("sam", "Sam Reed", "sam@penfield.example", Password);

    /// <summary>Opens the main window and waits until it shows the signed-in person's posts.</summary>
    protected static async Task<MainForm> Main()
    {
        var main = new MainForm();
        main.Show();
        await Until(() => Status(main).StartsWith("Signed in"), "the posts to load");
        return main;
    }

    protected static string Status(MainForm main) => Find<Label>(main, "Status").Text;

    protected static ListBox List(Form form) => All(form).OfType<ListBox>().First();

    /// <summary>The code in the newest email to username.</summary>
    protected static string Code(string username)
        => Regex.Match(File.ReadAllText(Directory.GetFiles(Outbox, "*-" + username + ".txt").OrderBy(f => f).Last()), @"\b\d{6}\b").Value;

    /// <summary>The last sentence said to the screen reader.</summary>
    protected static string Said() => OnScreen.Recent.LastOrDefault().Text ?? "";

    protected static string[] OpenedAddresses() => File.Exists(Opened) ? File.ReadAllLines(Opened) : [];

    private static string FindRoot(string dir)
        => Directory.Exists(Path.Combine(dir, "stubs")) ? dir : FindRoot(Path.GetDirectoryName(dir.TrimEnd('/'))!);

    private static int FreePort()
    {
        var l = new TcpListener(System.Net.IPAddress.Loopback, 0);
        l.Start();
        int port = ((System.Net.IPEndPoint)l.LocalEndpoint).Port;
        l.Stop();
        return port;
    }
}

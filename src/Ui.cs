// Ui.cs - what every window shares: error and message boxes, the web
// browser, sentences for the screen reader, and the sounds.

using System.Diagnostics;
using System.IO;
using System.Media;
using System.Windows.Forms.Automation;

namespace BlogDesk;

public static class Ui
{
    /// <summary>Logs the failure, plays the problem sound and shows what went wrong.</summary>
    public static void Error(IWin32Window owner, Exception ex)
    {
        Log.Error(ex);
        Sounds.Play(Sound.Problem);
        // An ApiException already carries the website's own sentence.
        string text = ex is ApiException ? ex.Message : "Something went wrong: " + ex.Message;
        MessageBox.Show(owner, text, "Blog Desk", MessageBoxButtons.OK, MessageBoxIcon.Error);
    }

    public static void Tell(IWin32Window owner, string text) => MessageBox.Show(owner, text, "Blog Desk");

    /// <summary>Opens a web address, or a file, in the web browser.</summary>
    public static void Open(string address)
    {
        // Off Windows the shell can't open addresses, so xdg-open does.
        var start = Environment.OSVersion.Platform == PlatformID.Win32NT
            ? new ProcessStartInfo(address) { UseShellExecute = true }
            : new ProcessStartInfo("xdg-open", "\"" + address + "\"") { UseShellExecute = false };
        Process.Start(start)?.Dispose();
    }
}

public static class ScreenReader
{
    /// <summary>
    /// Hands the sentence to the running screen reader and shows it on screen. With interrupt, it
    /// cuts off whatever the screen reader is saying.
    /// </summary>
    public static void Speak(Control owner, string text, bool interrupt)
    {
        if (Environment.OSVersion.Platform == PlatformID.Win32NT) Notify(owner, text, interrupt);
        OnScreen.Show(text);
    }

    /// <summary>A method of its own: Mono has no notification types, and fails on any method that names them.</summary>
    private static void Notify(Control owner, string text, bool interrupt)
        => owner.AccessibilityObject.RaiseAutomationNotification(AutomationNotificationKind.Other,
            interrupt ? AutomationNotificationProcessing.ImportantMostRecent : AutomationNotificationProcessing.All, text);
}

public static class Sounds
{
    /// <summary>Plays the sound's WAV from beside the program, without waiting for it to end.</summary>
    public static void Play(Sound sound)
    {
        // A missing file or sound device never stops the job that plays it.
        try
        {
            new SoundPlayer(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "sounds", sound + ".wav")).Play();
        }
        catch (Exception ex) { Log.Error(ex); }
    }
}

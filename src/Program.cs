// Program.cs - where Blog Desk starts: Windows Forms is set up, every
// failure that nothing else caught goes to the log, and the main window runs.

namespace BlogDesk;

public static class Program
{
    [STAThread]
    public static void Main()
    {
        Application.EnableVisualStyles();
        Application.SetCompatibleTextRenderingDefault(false);
        // Exceptions on the UI thread are logged and the window stays open; others are logged as
        // the program ends.
        Application.ThreadException += (_, e) => Log.Crash(e.Exception, "UI thread");
        AppDomain.CurrentDomain.UnhandledException += (_, e) => Log.Crash((Exception)e.ExceptionObject, "unhandled");
        Application.Run(new MainForm());
    }
}

/// <summary>net48 has no Math.Clamp.</summary>
public static class MathClamp
{
    extension(Math)
    {
        public static int Clamp(int value, int min, int max) => value < min ? min : value > max ? max : value;
    }
}

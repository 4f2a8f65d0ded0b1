// OnScreen.cs - a window that shows a message for a moment, for people
// watching Blog Desk's window rather than listening to it.
// Nothing may take the keyboard focus or block the user.

using System.Runtime.InteropServices;

namespace BlogDesk;

public static class OnScreen
{
    /// <summary>The last 200 messages, newest last.</summary>
    public static IReadOnlyList<(DateTime At, string Text)> Recent
    {
        // A copy is taken under the lock, so callers can go through it while Show adds entries
        // from another thread.
        get { lock (History) return History.ToList(); }
    }

    public static void Show(string text)
    {
        // Blank or whitespace-only text is neither recorded nor shown.
        if (string.IsNullOrWhiteSpace(text)) return;
        lock (History)
        {
            History.Add((DateTime.Now, text));
            // The history is capped at 200 by dropping the oldest entry. Messages are still
            // recorded while the display is disabled.
            if (History.Count > 200) History.RemoveAt(0);
        }
        if (!Enabled) return;
        // The popup is created and shown on the main window's UI thread through BeginInvoke, so
        // Show can be called from any thread. Any failure posting the call, such as the window
        // closing in the meantime, is ignored.
        var form = Application.OpenForms.OfType<MainForm>().FirstOrDefault();
        if (form == null || form.IsDisposed || !form.IsHandleCreated) return;
        try { form.BeginInvoke(() => ShowNow(text)); }
        catch (Exception) { }
    }

    private static readonly List<(DateTime At, string Text)> History = new();

    private static void ShowNow(string text)
    {
        // One popup is reused for every message and is recreated only after it has been disposed.
        if (_popup == null || _popup.IsDisposed) _popup = new Popup();
        _popup.ShowText(text);
    }

    public static bool Enabled { get; set; } = true;
    private static Popup? _popup;

    /// <summary>The one window. It never takes the keyboard focus from what the user is doing.</summary>
    private sealed class Popup : Form
    {
        private string _text = "";
        private readonly System.Drawing.Font _font = new(System.Drawing.SystemFonts.MessageBoxFont.FontFamily, 12);
        /// <summary>
        /// The timer hides the popup 7 seconds after the latest message.
        /// </summary>
        private readonly System.Windows.Forms.Timer _hide = new() { Interval = 7000 };

        public Popup()
        {
            FormBorderStyle = FormBorderStyle.None;
            ShowInTaskbar = false;
            StartPosition = FormStartPosition.Manual;
            BackColor = System.Drawing.SystemColors.Info;
            ForeColor = System.Drawing.SystemColors.InfoText;
            Text = "Blog Desk";
            DoubleBuffered = true;
            // The timer stops itself before hiding the box; a click hides the box early.
            _hide.Tick += (_, _) => { _hide.Stop(); HideBox(); };
            Click += (_, _) => HideBox();
        }

        /// <summary>
        /// Together with WS_EX_NOACTIVATE below, this keeps the popup from taking the focus when it
        /// appears.
        /// </summary>
        protected override bool ShowWithoutActivation => true;

        protected override CreateParams CreateParams
        {
            get
            {
                var cp = base.CreateParams;
                // Topmost keeps the popup above other windows, no-activate keeps the focus where
                // it is, and the tool-window style keeps it off the taskbar and out of Alt+Tab.
                cp.ExStyle |= WS_EX_TOPMOST | WS_EX_NOACTIVATE | WS_EX_TOOLWINDOW;
                return cp;
            }
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            base.OnPaint(e);
            var bounds = new System.Drawing.Rectangle(Pad, Pad, ClientSize.Width - 2 * Pad, ClientSize.Height - 2 * Pad);
            System.Windows.Forms.TextRenderer.DrawText(e.Graphics, _text, _font, bounds, ForeColor, Flags);
            ControlPaint.DrawBorder(e.Graphics, ClientRectangle, System.Drawing.SystemColors.WindowFrame, ButtonBorderStyle.Solid);
        }

        public void ShowText(string text)
        {
            _text = text;
            AccessibleName = text;
            // The text is measured with word wrapping at 420 pixels, so long messages grow taller
            // rather than wider. The box is at most 420 + 2×12 + 2 = 446 pixels wide.
            var size = System.Windows.Forms.TextRenderer.MeasureText(text, _font, new System.Drawing.Size(MaxWidth, 0), Flags);
            var w = Math.Min(MaxWidth, size.Width) + 2 * Pad + 2;
            var h = size.Height + 2 * Pad;
            var area = System.Windows.Forms.Screen.PrimaryScreen?.WorkingArea ?? new System.Drawing.Rectangle(0, 0, 1280, 800);
            // The box sits 16 pixels in from the bottom-right corner of the working area. For
            // example, a working area 1920 wide with w = 300 gives x = 1604.
            var x = area.Right - w - 16;
            var y = area.Bottom - h - 16;
            // The popup is positioned and shown through Win32 calls with no-activate flags instead
            // of Form.Show, so the focus stays with what the user is doing.
            SetWindowPos(Handle, HWND_TOPMOST, x, y, w, h, SWP_NOACTIVATE | SWP_SHOWWINDOW);
            ShowWindow(Handle, SW_SHOWNOACTIVATE);
            Invalidate();
            _hide.Stop();
            // The timer is restarted, so each new message gets its own full 7 seconds.
            _hide.Start();
        }

        /// <summary>
        /// The window is only hidden, not closed, so the next message can reuse it.
        /// </summary>
        private void HideBox() => ShowWindow(Handle, SW_HIDE);

        // Win32 constants and calls.
        private const int Pad = 12, MaxWidth = 420;
        private const System.Windows.Forms.TextFormatFlags Flags =
            System.Windows.Forms.TextFormatFlags.WordBreak | System.Windows.Forms.TextFormatFlags.NoPrefix;
        private const int WS_EX_TOPMOST = 0x8, WS_EX_TOOLWINDOW = 0x80, WS_EX_NOACTIVATE = 0x08000000;
        private const int SW_HIDE = 0, SW_SHOWNOACTIVATE = 4;
        private static readonly IntPtr HWND_TOPMOST = new(-1);
        private const uint SWP_NOACTIVATE = 0x0010, SWP_SHOWWINDOW = 0x0040;

        [DllImport("user32.dll")] private static extern bool ShowWindow(IntPtr hWnd, int cmd);
        [DllImport("user32.dll")] private static extern bool SetWindowPos(IntPtr hWnd, IntPtr after, int x, int y, int cx, int cy, uint flags);
    }
}

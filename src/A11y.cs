using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;

namespace BlogDesk;

/// <summary>
/// Makes Windows announce the new checked state of checkboxes, radio buttons and checked lists.
/// </summary>
public static class A11y
{
    private const uint EVENT_OBJECT_STATECHANGE = 0x800A;
    /// <summary>
    /// 0xFFFFFFFC doesn't fit an int, so unchecked turns it into -4, the client-area object id.
    /// </summary>
    private const int OBJID_CLIENT = unchecked((int)0xFFFFFFFC);
    private const int CHILDID_SELF = 0;

    [DllImport("user32.dll")] private static extern void NotifyWinEvent(uint ev, nint hwnd, int objectId, int childId);

    // Controls already hooked, so none is hooked twice.
    private static readonly ConditionalWeakTable<Control, object> Seen = new();

    private static void StateChanged(Control c, int child = CHILDID_SELF)
    {
        if (!c.IsHandleCreated) return; // no window yet, nothing to announce
        NotifyWinEvent(EVENT_OBJECT_STATECHANGE, c.Handle, OBJID_CLIENT, child);
    }

    /// <summary>Hooks every checkbox/radio/checked-list in the tree, including ones added later.</summary>
    public static void Watch(Control root)
    {
        // Checked before adding, because ControlAdded and the loop below can both reach the same
        // control, and a second hook would announce each change twice. The weak table doesn't keep
        // closed controls alive.
        if (Seen.TryGetValue(root, out _)) return;
        Seen.Add(root, root);
        Hook(root);
        root.ControlAdded += (_, e) => { if (e.Control != null) Watch(e.Control); };
        foreach (Control c in root.Controls) Watch(c);
    }

    private static void Hook(Control c)
    {
        switch (c)
        {
            case CheckBox cb:
                cb.CheckedChanged += (_, _) => StateChanged(cb);
                break;
            case RadioButton rb:
                rb.CheckedChanged += (_, _) => { if (rb.Checked || rb.Focused) StateChanged(rb); }; // group siblings blur too
                break;
            case CheckedListBox clb:
                clb.ItemCheck += (_, e) =>
                {
                    // The index is copied before BeginInvoke. Child ids start at 1 because 0 means
                    // the list itself, so item 0 is child 1.
                    int item = e.Index;
                    // ItemCheck comes before the item changes, so announce once it has.
                    clb.BeginInvoke(() => StateChanged(clb, item + 1));
                };
                break;
        }
    }
}

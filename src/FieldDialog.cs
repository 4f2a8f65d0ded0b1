// FieldDialog.cs - the base for every small window: a labelled field grid
// and OK/Cancel buttons below it. All controls keep their labels in
// their accessible names too, so screen readers never miss one.

using System.Windows.Forms;

namespace BlogDesk;

public class FieldDialog : Form
{
    protected readonly TableLayoutPanel Grid;
    private readonly FlowLayoutPanel _buttons;
    private int _tab;

    /// <summary>
    /// Derived dialogs add their content in their own constructors through the Add helpers. Each
    /// helper puts the control into Grid and takes the next tab index from _tab.
    /// </summary>
    protected FieldDialog(string title)
    {
        Text = title;
        AccessibleName = title;
        FormBorderStyle = FormBorderStyle.FixedDialog;
        MaximizeBox = MinimizeBox = false;
        ShowInTaskbar = false;
        StartPosition = FormStartPosition.CenterParent;
        AutoSize = true;
        AutoSizeMode = AutoSizeMode.GrowAndShrink;
        Font = System.Drawing.SystemFonts.MessageBoxFont ?? Font;
        // Grid has two auto-sized columns: a label on the left and its control on the right. Rows
        // from AddRow span both columns. TabIndex 0 here and 1 on the button panel put every field
        // ahead of the buttons in the tab order.
        Grid = new TableLayoutPanel { ColumnCount = 2, AutoSize = true, AutoSizeMode = AutoSizeMode.GrowAndShrink, Padding = new Padding(10), TabIndex = 0 };
        Grid.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
        Grid.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
        _buttons = new FlowLayoutPanel { FlowDirection = FlowDirection.LeftToRight, AutoSize = true, Padding = new Padding(10), TabIndex = 1 };
        // The root panel stacks the field grid above the button row. WrapContents false keeps the
        // two in one column, so the buttons always sit below the grid.
        var root = new FlowLayoutPanel { FlowDirection = FlowDirection.TopDown, AutoSize = true, AutoSizeMode = AutoSizeMode.GrowAndShrink, WrapContents = false };
        root.Controls.Add(Grid);
        root.Controls.Add(_buttons);
        Controls.Add(root);
        // The watcher is started on Load rather than in this constructor, because the derived
        // constructor has finished adding its fields by the time Load fires.
        Load += (_, _) => A11y.Watch(this);
    }

    /// <summary>Label this control too, in the dialog's tab order.</summary>
    protected T AddField<T>(string label, T control, int width = 320) where T : Control
    {
        // The label takes the tab index just before its control, so pressing the label's & access
        // key moves the focus to that control. For example, the first AddField gives the label 0
        // and the control 1, and a following AddCheck gets 2.
        var l = new Label { Text = label, AutoSize = true, Anchor = AnchorStyles.Left, TabIndex = _tab++ };
        // The accessible name drops access-key ampersands and trailing colons, so "&Title:"
        // becomes "Title".
        control.AccessibleName = label.Replace("&", "").TrimEnd(':');
        control.Width = width;
        control.TabIndex = _tab++;
        // With a Left anchor the control keeps the width set above and is not stretched across its
        // cell.
        control.Anchor = AnchorStyles.Left;
        Grid.Controls.Add(l);
        Grid.Controls.Add(control);
        return control;
    }

    /// <summary>A labelled text box; a box that isn't enabled can be read but not changed.</summary>
    protected TextBox AddField(string label, string text, int maxLength, bool enabled = true)
        => AddField(label, new TextBox { Text = text, MaxLength = maxLength, ReadOnly = !enabled });

    /// <summary>A labelled drop-down list, starting on the item at selected.</summary>
    protected ComboBox AddCombo(string label, string[] items, int selected)
    {
        var combo = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList };
        combo.Items.AddRange(items);
        // The index must be -1 or within the items just added; any other value makes the combo box
        // throw.
        combo.SelectedIndex = selected;
        return AddField(label, combo);
    }

    protected CheckBox AddCheck(string text, bool on) => AddRow(new CheckBox { Text = text, Checked = on });

    /// <summary>A control spanning both columns (check boxes, read-only text).</summary>
    protected T AddRow<T>(T control) where T : Control
    {
        control.TabIndex = _tab++;
        // A name set before this call is kept, which is how AddText names its box. Otherwise the
        // control's own text is used, minus any ampersands.
        if (string.IsNullOrEmpty(control.AccessibleName)) control.AccessibleName = control.Text.Replace("&", "");
        if (control is CheckBox or Button) control.AutoSize = true;
        Grid.Controls.Add(control);
        Grid.SetColumnSpan(control, 2);
        return control;
    }

    protected TextBox AddText(string name, string text, int height = 160)
    {
        var box = new TextBox
        {
            Multiline = true,
            ReadOnly = true,
            ScrollBars = ScrollBars.Vertical,
            Text = text,
            Width = 520,
            Height = height,
            BackColor = System.Drawing.SystemColors.Window,
        };
        // The name is set before AddRow runs. Without it, AddRow would name the box after its
        // entire text.
        box.AccessibleName = name;
        return AddRow(box);
    }

    /// <summary>
    /// Each call adds another button to the panel and makes the new OK button the form's
    /// AcceptButton, so Enter in the dialog presses it.
    /// </summary>
    protected Button AddButtons(string okText = "OK", bool cancel = true)
    {
        var ok = new Button { Text = okText, AutoSize = true, DialogResult = DialogResult.OK };
        ok.AccessibleName = okText.Replace("&", "");
        _buttons.Controls.Add(ok);
        Button? cancelButton = null;
        if (cancel)
        {
            cancelButton = new Button { Text = "Cancel", AutoSize = true, DialogResult = DialogResult.Cancel };
            _buttons.Controls.Add(cancelButton);
            // Escape closes the dialog through the Cancel button.
            CancelButton = cancelButton;
        }
        ok.TabIndex = 0;
        if (cancelButton != null) cancelButton.TabIndex = 1;
        else CancelButton = ok;
        AcceptButton = ok;
        return ok;
    }

    /// <summary>
    /// Fail leaves the dialog open. It shows the warning under the dialog's title, then returns the
    /// focus to the field that needs correcting. In a text box the whole entry is selected, so
    /// typing replaces it.
    /// </summary>
    protected void Fail(Control field, string message)
    {
        MessageBox.Show(this, message, Text, MessageBoxButtons.OK, MessageBoxIcon.Warning);
        field.Focus();
        if (field is TextBox t) t.SelectAll();
    }
}

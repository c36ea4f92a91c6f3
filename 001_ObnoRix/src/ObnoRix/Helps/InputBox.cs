/*
 * Single-line text prompt: OK and Cancel set DialogResult, Enter and Escape trigger them, and
 * Value returns the text trimmed, so whitespace-only input reads as empty.
 */
using System.Windows.Forms;
using System.Drawing;

namespace ObnoRix.Helps;

public sealed class InputBox : Form
{
    public string Value => _textBox.Text.Trim();

    private readonly TextBox _textBox = new() { Dock = DockStyle.Fill };

    public InputBox(string title)
    {
        Text = title;
        Width = 620;
        Height = 160;
        StartPosition = FormStartPosition.CenterParent;

        var ok = new Button { Text = "OK", Dock = DockStyle.Right, Width = 90 };
        var cancel = new Button { Text = "Hủy", Dock = DockStyle.Right, Width = 90 };
        ok.Click += (_, _) => DialogResult = DialogResult.OK;
        cancel.Click += (_, _) => DialogResult = DialogResult.Cancel;

        var panel = new Panel { Dock = DockStyle.Bottom, Height = 42 };
        panel.Controls.Add(ok);
        panel.Controls.Add(cancel);

        // The bottom panel, added after the fill text box, docks first, so the text box fills the
        // space above it.
        Controls.Add(_textBox);
        Controls.Add(panel);
        AcceptButton = ok;
        CancelButton = cancel;
    }
}

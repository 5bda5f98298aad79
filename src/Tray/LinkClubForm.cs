/*
 * A one-field dialog. OK and Cancel close it with their DialogResult, and the caller reads
 * SetupCode afterwards.
 */
using System.Windows.Forms;

namespace CydaTra.Connector;

/// <summary>
/// Asks for the setup code that the club's online service gives out for linking this connector.
/// </summary>
internal sealed class LinkClubForm : Form
{
    /// <summary>
    /// Anchored left and right so that it stretches with its table column.
    /// </summary>
    private readonly TextBox _code = new() { Width = 260, Anchor = AnchorStyles.Left | AnchorStyles.Right };

    public LinkClubForm()
    {
        Text = "Link Club";
        FormBorderStyle = FormBorderStyle.FixedDialog;
        MaximizeBox = MinimizeBox = ShowInTaskbar = false;
        AutoSize = true;
        AutoSizeMode = AutoSizeMode.GrowAndShrink;

        var ok = new Button { Text = "OK", DialogResult = DialogResult.OK };
        var cancel = new Button { Text = "Cancel", DialogResult = DialogResult.Cancel };
        AcceptButton = ok;
        CancelButton = cancel;

        var buttons = new FlowLayoutPanel { FlowDirection = FlowDirection.RightToLeft, AutoSize = true, Dock = DockStyle.Fill };
        buttons.Controls.AddRange([cancel, ok]);

        var layout = new TableLayoutPanel { ColumnCount = 2, AutoSize = true, Padding = new Padding(8) };
        layout.Controls.Add(new Label { Text = "Setup code:", AutoSize = true, Anchor = AnchorStyles.Left }, 0, 0);
        layout.Controls.Add(_code, 1, 0);
        layout.Controls.Add(buttons, 0, 1);
        layout.SetColumnSpan(buttons, 2);
        Controls.Add(layout);
    }

    /// <summary>
    /// Trimmed so that stray spaces around a pasted code are dropped. A blank code is not refused
    /// here.
    /// </summary>
    public string SetupCode => _code.Text.Trim();
}

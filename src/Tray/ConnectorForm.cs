/*
 * The tray's status window. It holds six label rows filled by SetStatus, a row of five action
 * buttons, and a read-only message box that takes the remaining height. Button clicks and the
 * first showing of the window are raised as events for the tray to handle. SetBusy disables the
 * buttons and shows the wait cursor while an action runs.
 */
using System.Drawing;
using System.Windows.Forms;

namespace CydaTra.Connector;

/// <summary>
/// The tray's main window. Shown modeless, so closing it disposes it and the tray builds a new one.
/// </summary>
internal sealed class ConnectorForm : Form
{
    /// <summary>
    /// Kept in the same order as the labels array and the parameters of SetStatus, which writes
    /// exactly six values.
    /// </summary>
    private readonly Label[] _values = new Label[6];
    private readonly TextBox _messages = new()
    {
        Multiline = true,
        ReadOnly = true,
        ScrollBars = ScrollBars.Both,
        WordWrap = false,
        Dock = DockStyle.Fill
    };
    /// <summary>
    /// SetBusy toggles every control in this panel, so anything added here is disabled together
    /// with the buttons.
    /// </summary>
    private readonly FlowLayoutPanel _buttons = new() { Dock = DockStyle.Fill, AutoSize = true };

    public event EventHandler? LinkClubClicked;
    public event EventHandler? ConfigureSqlClicked;
    public event EventHandler? TestSqlClicked;
    public event EventHandler? SyncNowClicked;
    public event EventHandler? ClearClicked;
    /// <summary>
    /// Raised from OnShown after the form first appears, so the status can be filled in at that
    /// point.
    /// </summary>
    public event EventHandler? ShownRefreshRequested;

    public ConnectorForm()
    {
        Text = "CydaTra Connector";
        ClientSize = new Size(640, 440);
        StartPosition = FormStartPosition.CenterScreen;

        var status = new TableLayoutPanel { Dock = DockStyle.Fill, AutoSize = true, ColumnCount = 2 };
        status.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
        status.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
        string[] labels = ["Enrolled", "Club", "SQL", "Version", "Last sync", "Last error"];
        for (var i = 0; i < labels.Length; i++)
        {
            status.Controls.Add(new Label { Text = labels[i] + ":", AutoSize = true, Margin = new Padding(3, 4, 12, 4) }, 0, i);
            // A capped width makes long values (SQL errors) wrap instead of widening the window.
            _values[i] = new Label { Text = "…", AutoSize = true, MaximumSize = new Size(520, 0), Margin = new Padding(3, 4, 3, 4) };
            status.Controls.Add(_values[i], 1, i);
        }

        AddButton("Link Club", () => LinkClubClicked);
        AddButton("Configure SQL", () => ConfigureSqlClicked);
        AddButton("Test SQL", () => TestSqlClicked);
        AddButton("Sync Now", () => SyncNowClicked);
        AddButton("Clear", () => ClearClicked);

        var layout = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 1, RowCount = 3, Padding = new Padding(8) };
        layout.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
        layout.RowStyles.Add(new RowStyle(SizeType.AutoSize));
        layout.RowStyles.Add(new RowStyle(SizeType.AutoSize));
        // Only the message row takes the leftover height. The status and button rows size to their
        // content.
        layout.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
        layout.Controls.Add(status, 0, 0);
        layout.Controls.Add(_buttons, 0, 1);
        layout.Controls.Add(_messages, 0, 2);
        Controls.Add(layout);
    }

    public void SetStatus(string enrolled, string club, string sqlStatus, string version, string lastSync, string lastError)
    {
        string[] texts = [enrolled, club, sqlStatus, version, lastSync, lastError];
        for (var i = 0; i < texts.Length; i++)
        {
            _values[i].Text = texts[i];
        }
    }

    public void SetMessages(string text) => _messages.Text = text;

    public void SetBusy(bool busy)
    {
        foreach (Control button in _buttons.Controls)
        {
            button.Enabled = !busy;
        }
        // The wait cursor is shown while busy even though the form stays responsive.
        UseWaitCursor = busy;
    }

    protected override void OnShown(EventArgs e)
    {
        base.OnShown(e);
        ShownRefreshRequested?.Invoke(this, EventArgs.Empty);
    }

    // The handler is read at click time, since the tray subscribes after the form is built.
    private void AddButton(string text, Func<EventHandler?> handler)
    {
        var button = new Button { Text = text, AutoSize = true };
        // The form, not the button, is passed as the sender.
        button.Click += (_, e) => handler()?.Invoke(this, e);
        _buttons.Controls.Add(button);
    }
}

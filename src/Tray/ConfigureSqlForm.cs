/*
 * A fixed-size dialog with one labelled text box per setting in a two-column table, followed by an
 * OK/Cancel row spanning both columns. The caller reads the values from the properties after the
 * dialog closes. All of them are trimmed except the password.
 */
using System.Windows.Forms;

namespace CydaTra.Connector;

/// <summary>
/// Edits the SQL Server connection and the online service URL. The password starts empty: it is
/// never shown back.
/// </summary>
internal sealed class ConfigureSqlForm : Form
{
    private readonly TextBox _server;
    private readonly TextBox _database;
    private readonly TextBox _username;
    private readonly TextBox _password;
    private readonly TextBox _cloudBaseUrl;
    /// <summary>
    /// Each AddBox increments RowCount, so after the boxes it also gives the free row where the
    /// buttons go.
    /// </summary>
    private readonly TableLayoutPanel _layout = new() { ColumnCount = 2, AutoSize = true, Padding = new Padding(8) };

    public ConfigureSqlForm(string server, string database, string username, string cloudBaseUrl)
    {
        Text = "Configure SQL";
        FormBorderStyle = FormBorderStyle.FixedDialog;
        MaximizeBox = MinimizeBox = ShowInTaskbar = false;
        StartPosition = FormStartPosition.CenterParent;
        AutoSize = true;
        AutoSizeMode = AutoSizeMode.GrowAndShrink;

        _server = AddBox("SQL server:", server);
        _database = AddBox("Database:", database);
        _username = AddBox("User (empty for Windows login):", username);
        _password = AddBox("Password:", "");
        _password.UseSystemPasswordChar = true;
        _cloudBaseUrl = AddBox("Online service URL:", cloudBaseUrl);

        var ok = new Button { Text = "OK", DialogResult = DialogResult.OK };
        var cancel = new Button { Text = "Cancel", DialogResult = DialogResult.Cancel };
        AcceptButton = ok;
        CancelButton = cancel;
        var buttons = new FlowLayoutPanel { FlowDirection = FlowDirection.RightToLeft, AutoSize = true, Dock = DockStyle.Fill };
        // With right-to-left flow the first control sits at the far right, so Cancel is rightmost
        // and OK is to its left.
        buttons.Controls.AddRange([cancel, ok]);
        _layout.Controls.Add(buttons, 0, _layout.RowCount);
        _layout.SetColumnSpan(buttons, 2);
        Controls.Add(_layout);
    }

    public string SqlServer => _server.Text.Trim();
    public string SqlDatabase => _database.Text.Trim();
    public string SqlUsername => _username.Text.Trim();
    /// <summary>
    /// Not trimmed, so spaces that belong to a password are kept. An empty value leaves the saved
    /// password unchanged, because LocalIpcServer.Configure ignores an empty password.
    /// </summary>
    public string SqlPassword => _password.Text;
    public string CloudBaseUrl => _cloudBaseUrl.Text.Trim();

    private TextBox AddBox(string label, string text)
    {
        var row = _layout.RowCount++;
        var box = new TextBox { Text = text, Width = 300 };
        _layout.Controls.Add(new Label { Text = label, AutoSize = true, Anchor = AnchorStyles.Left }, 0, row);
        _layout.Controls.Add(box, 1, row);
        return box;
    }
}

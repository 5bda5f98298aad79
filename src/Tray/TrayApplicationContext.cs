using System.Diagnostics;
using System.Drawing;
using System.Net.Http.Json;
using System.Text;
using System.Text.Json;
using System.Windows.Forms;

namespace CydaTra.Connector;

internal sealed class TrayApplicationContext : ApplicationContext
{
    /// <summary>
    /// Cap on stored log lines; once a 101st line is inserted, Log drops the oldest.
    /// </summary>
    private const int MaxMessages = 100;
    private readonly NotifyIcon _icon;
    private ConnectorForm? _mainForm;
    /// <summary>
    /// Shared settings object; most methods call Reload before reading it so they see current
    /// values.
    /// </summary>
    private readonly ConnectorState _state = new();
    /// <summary>
    /// One client is reused for every call, and each call is bounded by a 60 second timeout,
    /// including /sync, which logs that it waits for commands.
    /// </summary>
    private readonly HttpClient _http = new()
    {
        Timeout = TimeSpan.FromSeconds(60)
    };
    /// <summary>
    /// Log lines, newest first, shown in the form's message box.
    /// </summary>
    private readonly List<string> _messages = new();

    public TrayApplicationContext()
    {
        var menu = new ContextMenuStrip();
        menu.Items.Add("Open", null, (_, _) => ShowMain());
        // CheckOnClick flips the mark before ToggleAutoUpdate runs; the starting mark comes from
        // the saved setting.
        menu.Items.Add(new ToolStripMenuItem("Auto-update", null, ToggleAutoUpdate)
        {
            Checked = _state.AutoUpdateEnabled,
            CheckOnClick = true
        });
        // DataDir is read when the item is clicked, not when the menu is built.
        menu.Items.Add("Open data folder", null, (_, _) => Process.Start("explorer.exe", _state.DataDir));
        menu.Items.Add("Exit tray", null, (_, _) =>
        {
            // Hides the icon before ending the message loop.
            _icon.Visible = false;
            System.Windows.Forms.Application.Exit();
        });

        // The Exit lambda above reads _icon only when clicked, after this assignment has run.
        _icon = new NotifyIcon
        {
            Icon = SystemIcons.Application,
            Visible = true,
            Text = "CydaTra Connector",
            ContextMenuStrip = menu
        };
        _icon.MouseClick += (_, e) =>
        {
            if (e.Button == MouseButtons.Left)
            {
                ShowMain();
            }
        };
        // No form exists yet, so this line is only stored; ShowMain displays it later.
        Log("Tray started.");
    }
    private async Task RefreshStatusAsync()
    {
        // No live form means nothing to update, so no service call is made.
        if (_mainForm is null || _mainForm.IsDisposed)
        {
            return;
        }
        string enrolled;
        string club;
        string version;
        string lastSync;
        string lastError;
        try
        {
            var json = await GetAsync("/status");
            using var doc = JsonDocument.Parse(json);
            var root = doc.RootElement;
            // Only a JSON boolean true counts; a missing property, false, or the string "true" all
            // give the No text.
            var isEnrolled = root.TryGetProperty("enrolled", out var enrolledEl)
                && enrolledEl.ValueKind == JsonValueKind.True;
            enrolled = isEnrolled ? "Yes" : "No - Click Link Club to setup";
            club = root.TryGetProperty("club", out var clubEl) ? clubEl.GetString() ?? "" : "";
            version = root.TryGetProperty("version", out var verEl) ? verEl.GetString() ?? "" : "";
            // A default JsonElement has ValueKind Undefined, which FormatTimestamp turns into a
            // dash.
            var lastSyncEl = root.TryGetProperty("last_sync", out var lastSyncJson)
                ? lastSyncJson
                : default;
            lastSync = FormatTimestamp(lastSyncEl);
            // A null or missing last_error, or a blank string, ends up as a dash; a non-string
            // value makes GetString throw, sending the whole refresh to the fallback branch.
            lastError = root.TryGetProperty("last_error", out var lastErrJson)
                && lastErrJson.ValueKind != JsonValueKind.Null ? lastErrJson.GetString() ?? "" : "";
            if (string.IsNullOrWhiteSpace(lastError))
            {
                lastError = "—";
            }
        }
        catch (Exception fallbackEx)
        {
            _state.Reload();
            enrolled = _state.IsEnrolled
                ? "Yes (service offline)"
                : "No - Click Link Club to setup";
            club = _state.ClubName;
            version = _state.Version;
            lastSync = FormatDateTimeOffset(_state.LastSync);
            lastError = $"Service not reachable on localhost:8787. {Compact(fallbackEx.Message)}";
        }
        // Runs after either branch, so each refresh makes a second service call unless no SQL
        // server is configured.
        var sqlStatus = await ProbeSqlStatusAsync();
        // Checked again because the form may have been closed during the awaits.
        if (_mainForm is not null && !_mainForm.IsDisposed)
        {
            _mainForm.SetStatus(enrolled, club, sqlStatus, version, lastSync, lastError);
        }
    }

    /// <summary>
    /// Skips the service when no SQL server is saved; otherwise POSTs /test-sql and reports Yes
    /// only if "ok" is boolean true. An error status surfaces as an exception whose message is the
    /// response body.
    /// </summary>
    private async Task<string> ProbeSqlStatusAsync()
    {
        _state.Reload();
        if (string.IsNullOrWhiteSpace(_state.SqlServer))
        {
            return "No Config - Click Configure SQL";
        }

        try
        {
            var json = await PostAsync("/test-sql", new { });
            using var doc = JsonDocument.Parse(json);
            return doc.RootElement.TryGetProperty("ok", out var ok) && ok.ValueKind == JsonValueKind.True
                ? "Yes"
                : "Error: connection failed";
        }
        catch (Exception ex)
        {
            return "Error: " + ExtractErrorMessage(ex.Message);
        }
    }

    /// <summary>
    /// Example: a raw body of {"error":"Login failed"} plus surrounding spaces gives "Login
    /// failed"; plain text, or JSON with no non-blank string "error", returns the trimmed text, and
    /// blank input gives "(empty)".
    /// </summary>
    private static string ExtractErrorMessage(string raw)
    {
        var text = Compact(raw);
        try
        {
            using var doc = JsonDocument.Parse(text);
            if (doc.RootElement.TryGetProperty("error", out var err))
            {
                var errStr = err.GetString();
                if (!string.IsNullOrWhiteSpace(errStr))
                {
                    return errStr;
                }
            }
        }
        catch
        {
        }
        return text;
    }
    private async Task Enroll()
    {
        using var dlg = new LinkClubForm();
        // Centering on the parent only applies when a live form exists to own the dialog.
        if (_mainForm is not null && !_mainForm.IsDisposed)
        {
            dlg.StartPosition = FormStartPosition.CenterParent;
        }
        // Cancelling, or entering a blank code, returns before SetBusy, so the form is never
        // marked busy.
        if (dlg.ShowDialog(_mainForm) != DialogResult.OK)
        {
            return;
        }
        var setupCode = dlg.SetupCode;
        if (string.IsNullOrWhiteSpace(setupCode))
        {
            return;
        }
        try
        {
            SetBusy(true);
            var result = await PostAsync("/enroll", new { setup_code = setupCode });
            Log("Linked: " + Compact(result));
            await RefreshStatusAsync();
        }
        catch (Exception ex)
        {
            Log("Enroll failed: " + ex.Message);
        }
        finally
        {
            // Runs after success or failure, so the form is always re-enabled.
            SetBusy(false);
        }
    }
    private async Task ConfigureSql()
    {
        _state.Reload();
        using var dlg = new ConfigureSqlForm(_state.SqlServer, _state.SqlDatabase, _state.SqlUsername, _state.CloudBaseUrl);
        if (dlg.ShowDialog(_mainForm) != DialogResult.OK)
        {
            return;
        }
        try
        {
            SetBusy(true);
            // The current auto-update value is sent with the SQL settings.
            await PostAsync("/config", new
            {
                sql_server = dlg.SqlServer,
                sql_database = dlg.SqlDatabase,
                sql_username = dlg.SqlUsername,
                sql_password = dlg.SqlPassword,
                cloud_base_url = dlg.CloudBaseUrl,
                auto_update_enabled = _state.AutoUpdateEnabled
            });
            _state.Reload();
            Log("SQL configuration saved.");
            await RefreshStatusAsync();
        }
        catch (Exception ex)
        {
            Log("Configure SQL failed: " + ex.Message);
        }
        finally
        {
            SetBusy(false);
        }
    }
    private async Task TestSql()
    {
        try
        {
            SetBusy(true);
            // Logs the raw response body; an error status throws, and its body becomes the failure
            // message.
            Log("Test SQL: " + Compact(await PostAsync("/test-sql", new { })));
        }
        catch (Exception ex)
        {
            Log("Test SQL failed: " + ex.Message);
        }
        finally
        {
            SetBusy(false);
        }
    }
    private async Task SyncNow()
    {
        try
        {
            SetBusy(true);
            Log("Sync started — asking cloud for work and waiting for commands…");
            // SetBusy stays on for the whole wait, up to the client timeout.
            var result = await PostAsync("/sync", new { });
            Log("Sync finished: " + Compact(result));
            await RefreshStatusAsync();
        }
        catch (Exception ex)
        {
            Log("Sync failed: " + ex.Message);
        }
        finally
        {
            SetBusy(false);
        }
    }
    /// <summary>
    /// async void because it is a menu event handler. CheckOnClick has already flipped Checked, so
    /// the value sent is the new one. On failure the check mark is flipped back, matching the saved
    /// state, which keeps the old value.
    /// </summary>
    private async void ToggleAutoUpdate(object? sender, EventArgs e)
    {
        // Clicks from anything other than a menu item are ignored.
        if (sender is ToolStripMenuItem item)
        {
            try
            {
                await PostAsync("/config", new { auto_update_enabled = item.Checked });
                // The local setting is saved only after the service has accepted the change.
                _state.AutoUpdateEnabled = item.Checked;
                _state.Save();
                Log("Auto-update " + (item.Checked ? "enabled." : "disabled."));
            }
            catch (Exception ex)
            {
                item.Checked = !item.Checked;
                Log("Auto-update failed: " + ex.Message);
            }
        }
    }
    private void Log(string message)
    {
        // Flattens line breaks so each entry is one line; "a\r\nb" becomes "a b".
        var single = message.Replace("\r\n", " ").Replace('\n', ' ').Replace('\r', ' ');
        // Inserting at index 0 keeps the newest entry first, stamped with local time.
        _messages.Insert(0, $"{DateTime.Now:HH:mm:ss}  {single}");
        while (_messages.Count > MaxMessages)
        {
            _messages.RemoveAt(_messages.Count - 1);
        }
        RefreshMessages();
    }
    /// <summary>
    /// Creates a new form whenever none exists or the last one was disposed, re-attaching every
    /// handler, then shows, restores and focuses it.
    /// </summary>
    private void ShowMain()
    {
        if (_mainForm is null || _mainForm.IsDisposed)
        {
            _mainForm = new ConnectorForm();
            _mainForm.ClearClicked += (_, _) =>
            {
                _messages.Clear();
                RefreshMessages();
            };
            _mainForm.LinkClubClicked += async (_, _) => await Enroll();
            _mainForm.ConfigureSqlClicked += async (_, _) => await ConfigureSql();
            _mainForm.TestSqlClicked += async (_, _) => await TestSql();
            _mainForm.SyncNowClicked += async (_, _) => await SyncNow();
            // Status is loaded when the form raises this event, not here.
            _mainForm.ShownRefreshRequested += async (_, _) => await RefreshStatusAsync();
        }
        // Pushes stored log lines, including ones logged before the form existed.
        RefreshMessages();
        if (!_mainForm.Visible)
        {
            _mainForm.Show();
        }
        // Restores a minimized window before bringing it forward.
        _mainForm.WindowState = FormWindowState.Normal;
        _mainForm.BringToFront();
        _mainForm.Activate();
    }
    private void RefreshMessages()
    {
        if (_mainForm is not null && !_mainForm.IsDisposed)
        {
            // Shows a placeholder when the log is empty.
            _mainForm.SetMessages(_messages.Count == 0 ? "(no messages yet)" : string.Join(Environment.NewLine, _messages));
        }
    }
    private void SetBusy(bool busy)
    {
        // Without a live form there is nothing to mark busy.
        if (_mainForm is not null && !_mainForm.IsDisposed)
        {
            _mainForm.SetBusy(busy);
        }
    }
    /// <summary>
    /// Maps null or whitespace to "(empty)" so log lines never end in a blank.
    /// </summary>
    private static string Compact(string text) =>
        string.IsNullOrWhiteSpace(text) ? "(empty)" : text.Trim();

    /// <summary>
    /// Null, undefined or blank strings become a dash; parsable strings become local short time;
    /// other strings pass through unchanged; numbers and objects print their JSON text.
    /// </summary>
    private static string FormatTimestamp(JsonElement el)
    {
        if (el.ValueKind == JsonValueKind.Null || el.ValueKind == JsonValueKind.Undefined)
        {
            return "—";
        }
        if (el.ValueKind == JsonValueKind.String)
        {
            var raw = el.GetString();
            if (string.IsNullOrWhiteSpace(raw))
            {
                return "—";
            }
            if (DateTimeOffset.TryParse(raw, out var parsed))
            {
                return FormatDateTimeOffset(parsed);
            }
            return raw;
        }
        return Compact(el.ToString());
    }

    private static string FormatDateTimeOffset(DateTimeOffset? value)
    {
        if (!value.HasValue)
        {
            return "—";
        }
        // Converts to local time, then formats with the current culture's short date and time
        // pattern "g".
        var local = value.Value.ToLocalTime();
        return local.ToString("g");
    }
    private async Task<string> GetAsync(string path)
    {
        using var req = new HttpRequestMessage(HttpMethod.Get, "http://127.0.0.1:8787" + path);
        // Reloading here picks up the current token for each request.
        _state.Reload();
        req.Headers.Add("X-IPC-Token", _state.IpcToken);
        using var resp = await _http.SendAsync(req);
        // Returns the body whatever the status code; request failures and timeouts surface as
        // exceptions.
        return await resp.Content.ReadAsStringAsync();
    }
    private async Task<string> PostAsync(string path, object body)
    {
        _state.Reload();
        using var req = new HttpRequestMessage(HttpMethod.Post, "http://127.0.0.1:8787" + path)
        {
            Content = JsonContent.Create(body)
        };
        req.Headers.Add("X-IPC-Token", _state.IpcToken);
        using var resp = await _http.SendAsync(req);
        var text = await resp.Content.ReadAsStringAsync();
        if (!resp.IsSuccessStatusCode)
        {
            // The exception message is the raw body, which callers log or pass to
            // ExtractErrorMessage.
            throw new InvalidOperationException(text);
        }
        return text;
    }
    protected override void Dispose(bool disposing)
    {
        // The form and icon are released only on explicit disposal, not from a finalizer.
        if (disposing)
        {
            _mainForm?.Dispose();
            _icon.Dispose();
        }
        base.Dispose(disposing);
    }
}

/*
 * Keeps the connector's settings and status in one private Saved object and maps it to and from
 * state.json in the data directory. The constructor creates the directory and loads the file.
 * Property setters change only memory until Save writes the whole object. Save writes a temp file
 * and swaps it in. Reload replaces the object wholesale, so values that were set but not saved are
 * lost.
 */
using System.Data.Common;
using System.IO;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace CydaTra.Connector;

/// <summary>
/// Settings and status in one JSON file in DataDir, shared by the service and the tray: the service
/// writes it, and the tray re-reads it for the IPC token and for its offline status. Also compiled
/// into the net48 tray, so it keeps to what net48 has.
/// </summary>
internal sealed class ConnectorState
{
    private readonly string _file;
    /// <summary>
    /// Guards the swap of _saved in Reload and each file write; the property accessors do not take
    /// it.
    /// </summary>
    private readonly object _gate = new();
    /// <summary>
    /// Starts as defaults, so every property is usable before any file exists.
    /// </summary>
    private Saved _saved = new();

    public ConnectorState()
        : this(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "CydaTra", "Connector"))
    {
    }

    public ConnectorState(string dataDir)
    {
        DataDir = dataDir;
        // Runs before any Save, because File.Move and File.Replace need the folder to exist; it
        // does nothing if the folder is already there.
        Directory.CreateDirectory(dataDir);
        _file = Path.Combine(dataDir, "state.json");
        // A missing file leaves the defaults in place; malformed JSON makes the JsonSerializer
        // throw, so the constructor fails.
        Reload();
    }

    public string DataDir { get; }
    /// <summary>
    /// Enrolment is only a non-empty device token; clearing the token and saving un-enrols.
    /// </summary>
    public bool IsEnrolled => !string.IsNullOrEmpty(_saved.DeviceToken);
    public string DeviceToken { get => _saved.DeviceToken; set => _saved.DeviceToken = value; }
    public string ClubName { get => _saved.ClubName; set => _saved.ClubName = value; }
    public string ClubSourceNamespace { get => _saved.ClubSourceNamespace; set => _saved.ClubSourceNamespace = value; }
    public string Version { get => _saved.Version; set => _saved.Version = value; }
    public DateTimeOffset? LastSync { get => _saved.LastSync; set => _saved.LastSync = value; }
    public string? LastError { get => _saved.LastError; set => _saved.LastError = value; }
    public string SqlServer { get => _saved.SqlServer; set => _saved.SqlServer = value; }
    public string SqlDatabase { get => _saved.SqlDatabase; set => _saved.SqlDatabase = value; }
    public string SqlUsername { get => _saved.SqlUsername; set => _saved.SqlUsername = value; }
    public string SqlPassword { get => _saved.SqlPassword; set => _saved.SqlPassword = value; }
    public string CloudBaseUrl { get => _saved.CloudBaseUrl; set => _saved.CloudBaseUrl = value; }
    public bool AutoUpdateEnabled { get => _saved.AutoUpdateEnabled; set => _saved.AutoUpdateEnabled = value; }
    public string IpcToken { get => _saved.IpcToken; set => _saved.IpcToken = value; }

    /// <summary>
    /// For a local SQL Server Express: no encryption, and Windows login when no user is set. Empty
    /// while no server is configured.
    /// </summary>
    public string SqlConnectionString
    {
        get
        {
            // A blank or whitespace server means no connection string at all, rather than a
            // partial one.
            if (string.IsNullOrWhiteSpace(SqlServer)) return "";
            var builder = new DbConnectionStringBuilder
            {
                ["Data Source"] = SqlServer,
                ["Initial Catalog"] = SqlDatabase,
                ["Encrypt"] = "False",
                ["TrustServerCertificate"] = "True"
            };
            // With no user name, Windows login is used, and SqlPassword is ignored even if set.
            if (string.IsNullOrWhiteSpace(SqlUsername))
            {
                builder["Integrated Security"] = "True";
            }
            else
            {
                builder["User ID"] = SqlUsername;
                builder["Password"] = SqlPassword;
            }
            return builder.ConnectionString;
        }
    }

    public void RememberHash(string key, string hash)
    {
        // The same key overwrites its earlier hash; each call then rewrites the whole file.
        lock (_gate) _saved.Hashes[key] = hash;
        Save();
    }

    public void Reload()
    {
        lock (_gate)
        {
            // When the file is absent, the current values are kept rather than reset. JSON
            // properties missing from the file keep their initializer values, so an absent
            // auto_update_enabled reads as true.
            if (File.Exists(_file)) _saved = JsonSerializer.Deserialize<Saved>(File.ReadAllText(_file)) ?? new Saved();
        }
    }

    /// <summary>
    /// Writes a temporary file and then moves it over the old one, so the other program never
    /// reads a half-written file.
    /// </summary>
    public void Save()
    {
        lock (_gate)
        {
            // A random name keeps two writers from sharing one temp file.
            var temp = _file + "." + Guid.NewGuid().ToString("N") + ".tmp";
            File.WriteAllText(temp, JsonSerializer.Serialize(_saved));
            // File.Replace needs an existing target, so the first save moves the file into place
            // instead; a null backup name keeps no backup.
            if (File.Exists(_file)) File.Replace(temp, _file, null);
            else File.Move(temp, _file);
        }
    }

    private sealed class Saved
    {
        [JsonPropertyName("device_token")] public string DeviceToken { get; set; } = "";
        [JsonPropertyName("club_name")] public string ClubName { get; set; } = "";
        [JsonPropertyName("club_source_namespace")] public string ClubSourceNamespace { get; set; } = "";
        [JsonPropertyName("version")] public string Version { get; set; } = "";
        [JsonPropertyName("last_sync")] public DateTimeOffset? LastSync { get; set; }
        [JsonPropertyName("last_error")] public string? LastError { get; set; }
        [JsonPropertyName("sql_server")] public string SqlServer { get; set; } = "";
        [JsonPropertyName("sql_database")] public string SqlDatabase { get; set; } = "";
        [JsonPropertyName("sql_username")] public string SqlUsername { get; set; } = "";
        [JsonPropertyName("sql_password")] public string SqlPassword { get; set; } = "";
        [JsonPropertyName("cloud_base_url")] public string CloudBaseUrl { get; set; } = "";
        /// <summary>
        /// Auto-update is on unless the file says otherwise.
        /// </summary>
        [JsonPropertyName("auto_update_enabled")] public bool AutoUpdateEnabled { get; set; } = true;
        [JsonPropertyName("ipc_token")] public string IpcToken { get; set; } = "";
        [JsonPropertyName("content_hashes")] public Dictionary<string, string> Hashes { get; set; } = new();
    }
}

/*
 * Holds the web host's process-wide settings in static fields. Init takes the entry assembly's
 * folder as the working directory, ensures a wwwroot folder beneath it, and loads the Valvarel
 * section and the default connection string from appsettings.json. A plain-text connection string
 * found there is encrypted and written back, then read again and decrypted into memory.
 * LoadEnvironment can then override the log switch, the Redis address and the connection string
 * from environment variables. The remaining getters read these fields, apply numeric defaults,
 * derive host and port from the configured audience or URLs, and create data folders on demand;
 * most of them need Init to have run, since they dereference the loaded options.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using Valvarel.RemoteAdministrator.Helpers;
using Valvarel.RemoteAdministrator.Models;
using Valvarel.RemoteAdministrator.Common.Helpers;
using Valvarel.RemoteAdministrator.Common.Security;
using Microsoft.Data.SqlClient;
using Microsoft.Extensions.Configuration;
using Newtonsoft.Json;
using Npgsql;

namespace Valvarel.RemoteAdministrator.Common.Core;

public static class ValvarelWebHost
{
    /// <summary>
    /// Set by Init to wwwroot under the working directory; it is the base of most folder getters
    /// below.
    /// </summary>
    private static string _webRoot;
    private static string _workingDirectory;
    private static string _connectionString;
    private static string _appSettingsPath;
    /// <summary>
    /// Only SetDatabaseCultureFormat assigns this, so it stays null until that is called.
    /// </summary>
    private static string _databaseCultureFormat;
    /// <summary>
    /// Only LoadEnvironment changes this value.
    /// </summary>
    private static bool _isLogEnabled = false;
    /// <summary>
    /// Cache for GetFrontendUrlPort: -1 means not computed yet, 0 means no usable frontend URL, and
    /// any other value is the parsed port. RefreshAppSettings does not reset it.
    /// </summary>
    private static int frontendPort = -1;
    /// <summary>
    /// Null until LoadOptions runs, so getters that dereference it throw NullReferenceException if
    /// called before Init.
    /// </summary>
    private static ValvarelServiceOptions _options;
    private static DatabaseType _databaseType;
    /// <summary>
    /// Must be called first. The working directory is the folder holding the entry assembly's file,
    /// not the process's current directory, and the path getters build on it.
    /// </summary>
    public static void Init()
    {
        _workingDirectory = Path.GetDirectoryName(
            Assembly.GetEntryAssembly().Location
        );

        _webRoot = Path.Combine(_workingDirectory, "wwwroot");
        if (!Directory.Exists(_webRoot))
        {
            Directory.CreateDirectory(_webRoot);
        }

        LoadOptions();
    }

    private static void LoadOptions()
    {
        var appSettingsPath = Path.Combine(_workingDirectory, "appsettings.json");

        // Because optional is false, Build throws FileNotFoundException when appsettings.json is
        // absent; reloadOnChange makes this root follow later edits to the file.
        var configurationRoot = new ConfigurationBuilder().AddJsonFile(appSettingsPath, false, true).Build();
        if (configurationRoot.GetSection("Valvarel") == null)
        {
            Console.WriteLine("Can not get fabrikam section");
            throw new FileNotFoundException();
        }

        var connectionString = configurationRoot.GetConnectionString("DefaultConnection");
        if (!string.IsNullOrEmpty(connectionString))
        {
            // A value starting with Server or Data Source is taken as plain text. It is encrypted
            // and written back into appsettings.json, and then the method starts over, so the
            // string kept in memory comes from the decrypt path below. The recursion relies on the
            // encrypted text not starting with either prefix.
            if (connectionString.StartsWith("Server") || connectionString.StartsWith("Data Source"))
            {
                // The same literal passphrase is used by Decrypt below, by LoadEnvironment and by
                // PassKey, so a change must be made at each of these call sites.
                var encryptedConnectionString = StringEncryptor.Encrypt(connectionString, "ENCRYPTION_KEY_PLACEHOLDER");
                AppSettingsObjects model;
                using (var reader = new StreamReader(appSettingsPath))
                {
                    // The file is read again as an AppSettingsObjects model. The rewrite below
                    // contains only what that model serializes.
                    model = JsonConvert.DeserializeObject<AppSettingsObjects>(reader.ReadToEnd());
                }

                model.ConnectionStrings.DefaultConnection = encryptedConnectionString;

                // With append set to false the file is truncated, and its whole content is
                // replaced by the serialized model.
                using (var writer = new StreamWriter(appSettingsPath, false))
                {
                    var results = JsonConvert.SerializeObject(model);
                    writer.Write(results);
                }

                LoadOptions();
                return;
            }
        }

        // This point is reached for any value not recognised as plain text, including a missing
        // one, which is also passed to Decrypt.
        _connectionString = StringEncryptor.Decrypt(connectionString, "ENCRYPTION_KEY_PLACEHOLDER");

        // The options are bound after the connection string is assigned, so if binding throws
        // here, the new connection string stays in place alongside the previous options.
        _options = configurationRoot.GetSection("Valvarel").Get<ValvarelServiceOptions>();
        _databaseType = _options.DatabaseType;
    }

    public static DatabaseType GetDatabaseType()
    {
        return _databaseType;
    }

    public static bool IsLogEnabled => _isLogEnabled;

    /// <summary>
    /// Reads the catalog name from the current connection string with the provider's own parser,
    /// chosen by DatabaseType. Any other type throws, and a malformed string makes the builder
    /// throw.
    /// </summary>
    public static string GetDatabaseName()
    {
        var databaseName = string.Empty;
        switch (_databaseType)
        {
            case DatabaseType.SqlServer:
                databaseName = new SqlConnectionStringBuilder(_connectionString).InitialCatalog;
                break;
            case DatabaseType.PostgreSql:
                databaseName = new NpgsqlConnectionStringBuilder(_connectionString).Database;
                break;
            default:
                throw new Exception("Undefined database type");
        }

        return databaseName;
    }

    private static string ReturnValidUrl()
    {
        foreach (var url in _options.Urls)
        {
            if (!string.IsNullOrEmpty(url))
            {
                var result = CertificatesHelper.IsHttpsEnable() ? "https://localhost:" : "http://localhost:";
                if (!url.StartsWith(result))
                    return url;
            }
        }

        return "";
    }

    public static string GetValvarelHost(string? defaultHostAndPort = null)
    {
        var hostAndPort = string.IsNullOrEmpty(defaultHostAndPort) ? GetAudience() : defaultHostAndPort;
        if (string.IsNullOrEmpty(hostAndPort))
        {
            hostAndPort = ReturnValidUrl();
            if (string.IsNullOrEmpty(hostAndPort))
                return "";
        }

        try
        {
            Uri uri = new Uri(hostAndPort);
            return uri.Host;
        }
        catch (Exception)
        {
            return "";
        }
    }

    public static int GetFrontendUrlPort()
    {
        if (frontendPort == -1)
        {
            var appSettingsRemoteModel = AppSettingsHelper.GetAppSettingsRemoteAndAgentObjects(true);
            if (appSettingsRemoteModel != null)
            {
                frontendPort = 0;
                if (!string.IsNullOrEmpty(appSettingsRemoteModel.Valvarel.FrontendUrl))
                {
                    try
                    {
                        Uri uri = new Uri(appSettingsRemoteModel.Valvarel.FrontendUrl);
                        frontendPort = uri.Port;
                    }
                    catch (Exception)
                    {
                        frontendPort = 0;
                    }
                }
            }
        }

        return frontendPort;
    }

    /// <summary>
    /// Re-runs LoadOptions, which replaces the connection string and options with what
    /// appsettings.json now holds. Any in-memory changes LoadEnvironment made to those two are
    /// overwritten, while the working directory, web root and cached frontend port are left as they
    /// were.
    /// </summary>
    public static void RefreshAppSettings()
    {
        LoadOptions();
    }

    public static int GetValvarelPort(string? defaultHostAndPort = null)
    {
        var hostAndPort = string.IsNullOrEmpty(defaultHostAndPort) ? GetAudience() : defaultHostAndPort;
        if (string.IsNullOrEmpty(hostAndPort))
        {
            hostAndPort = ReturnValidUrl();
            if (string.IsNullOrEmpty(hostAndPort))
                return 0;
        }

        try
        {
            Uri uri = new Uri(hostAndPort);
            return uri.Port;
        }
        catch (Exception)
        {
            return 0;
        }
    }

    public static string GetSecretKey()
    {
        return _options.SecretKey;
    }

    /// <summary>
    /// This folder lives under the machine-wide application data folder rather than wwwroot. Like
    /// the other getters that check Directory.Exists, it creates the folder on first use.
    /// </summary>
    public static string GetReportsPathUnderAppData()
    {
        var path = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
            @"Fabrikam\Security Center\Reports");
        if (!Directory.Exists(path))
        {
            Directory.CreateDirectory(path);
        }

        return path;
    }

    public static string GetExportsPathUnderAppData()
    {
        var path = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
            @"Fabrikam\Security Center\ExportedItems");
        if (!Directory.Exists(path))
        {
            Directory.CreateDirectory(path);
        }

        return path;
    }

    public static string GetHostAndPort()
    {
        var hostAndPort = GetAudience();
        if (string.IsNullOrEmpty(hostAndPort))
        {
            hostAndPort = ReturnValidUrl();
            if (string.IsNullOrEmpty(hostAndPort))
                return "";
        }

        if (CertificatesHelper.IsHttpsEnable())
        {
            if (hostAndPort.StartsWith("http://"))
            {
                hostAndPort = hostAndPort.Replace("http://", "https://");
            }
        }
        else
        {
            if (hostAndPort.StartsWith("https://"))
            {
                hostAndPort = hostAndPort.Replace("https://", "http://");
            }

        }
        return hostAndPort;
    }

    public static string GetAudience()
    {
        return _options.UserAuthentication.Audience;
    }

    public static string WebRootPath()
    {
        return _webRoot;
    }

    public static string WorkingDirectory()
    {
        return _workingDirectory;
    }

    /// <summary>
    /// Unlike the neighbouring folder getters, this one does not create the folder.
    /// </summary>
    public static string ReportTemplatePath()
    {
        return Path.Combine(_webRoot, "reportTemplates");
    }

    public static string UpdatePath()
    {
        var path = Path.Combine(_webRoot, "App_Data");
        if (!Directory.Exists(path))
        {
            Directory.CreateDirectory(path);
        }

        return path;
    }

    public static string OfflineInstallersPath()
    {
        var path = Path.Combine(_webRoot, "OfflineInstaller");
        if (!Directory.Exists(path))
        {
            Directory.CreateDirectory(path);
        }

        return path;
    }

    public static string GetDatabaseBackupPath()
    {
        var path = Path.Combine(_webRoot, "DatabaseBackup");
        if (!Directory.Exists(path))
        {
            Directory.CreateDirectory(path);
        }

        return path;
    }

    public static string GetSystemBackupPath()
    {
        var path = Path.Combine(_webRoot, "SystemBackup");
        if (!Directory.Exists(path))
        {
            Directory.CreateDirectory(path);
        }

        return path;
    }

    public static string AnalysisPath()
    {
        var path = Path.Combine(_webRoot, "AnalysisFiles");
        if (!Directory.Exists(path))
        {
            Directory.CreateDirectory(path);
        }

        return path;
    }

    public static string RemoteIconPath()
    {
        var path = Path.Combine(_webRoot, GeneralVariables.RemoteIcon);
        if (!Directory.Exists(path))
        {
            Directory.CreateDirectory(path);
        }

        return path;
    }

    public static string ConnectionString()
    {
        return _connectionString;
    }

    public static string GetDatabaseCultureFormat()
    {
        return _databaseCultureFormat;
    }

    public static void SetDatabaseCultureFormat(string format)
    {
        _databaseCultureFormat = format;
    }

    /// <summary>
    /// The ?. operator keeps this usable before Init, where it returns 10. A non-numeric setting
    /// makes int.Parse throw FormatException.
    /// </summary>
    public static int GetScheduledTaskTimeout()
    {
        return int.Parse(_options?.ScheduledTaskTimeout ?? "10");
    }

    public static string GetCertificatesPath()
    {
        var path = Path.Combine(_webRoot, "Certificates");
        if (!Directory.Exists(path))
        {
            Directory.CreateDirectory(path);
        }

        return path;
    }

    public static string GetClientLogPath()
    {
        var path = Path.Combine(_webRoot, "ClientLogs");
        if (!Directory.Exists(path))
        {
            Directory.CreateDirectory(path);
        }

        return path;
    }

    public static string ClientQuarantineFilesPath()
    {
        var path = Path.Combine(_webRoot, "ClientQuarantineFiles");
        if (!Directory.Exists(path))
        {
            Directory.CreateDirectory(path);
        }

        return path;
    }

    /// <summary>
    /// Computed once and then cached; LoadOptions builds the same path on its own.
    /// </summary>
    public static string GetAppSettingsPath()
    {
        if (string.IsNullOrEmpty(_appSettingsPath))
        {
            _appSettingsPath = Path.Combine(_workingDirectory, "appsettings.json");
        }

        return _appSettingsPath;
    }

    public static string GetAppSettingsRemotePath()
    {
        return Path.Combine(_workingDirectory, "appsettingsRemote.json");
    }

    public static string GetAppSettingsAgentPath()
    {
        return Path.Combine(_workingDirectory, "appsettingsAgent.json");
    }

    public static string PatchManagementUrl()
    {
        return _options.PatchManagementUrl;
    }

    public static string RedisHostAndPort()
    {
        return _options.RedisHostAndPort;
    }

    public static LBProxy GetLBProxy()
    {
        return _options.LBProxy;
    }

    public static bool IsRedisInUse()
    {
        return !string.IsNullOrEmpty(_options.RedisHostAndPort);
    }

    /// <summary>
    /// A missing or zero setting gives 20, e.g. "0" gives 20 and "45" gives 45. Negative values
    /// pass through, and non-numeric text throws.
    /// </summary>
    public static int RemoteSyncTimeInterval()
    {
        var interval = 0;
        if (!string.IsNullOrEmpty(_options.RemoteSyncTimeInterval))
        {
            interval = int.Parse(_options.RemoteSyncTimeInterval);
        }

        return string.IsNullOrEmpty(_options.RemoteSyncTimeInterval) || interval == 0 ? 20 : interval;
    }

    /// <summary>
    /// In these parse-based getters the default applies only when the setting is null. An empty
    /// string still reaches Parse and throws FormatException.
    /// </summary>
    public static int RemoteCheckRequestTimeInterval()
    {
        return int.Parse(_options.RemoteCheckRequestTimeInterval ?? "5");
    }

    public static bool SeedDemoData()
    {
        return _options.SeedDemoData;
    }

    /// <summary>
    /// The first AgentUrls entry wins and is returned as written. Only the fallback through
    /// GetHostAndPort has its scheme matched to the HTTPS setting.
    /// </summary>
    public static string GetAgentServiceHostAndPort()
    {
        var urls = _options.AgentUrls != null ? _options.AgentUrls.ToList() : new List<string>();
        if (!urls.Any())
        {
            return GetHostAndPort();
        }

        return urls.FirstOrDefault();
    }

    public static int AgentMaxClockSkew()
    {
        return int.Parse(_options.AgentMaxClockSkew ?? "15");
    }

    /// <summary>
    /// An empty UpdateChannel setting falls back to release.
    /// </summary>
    public static UpdateChannel UpdateChannelType()
    {
        return GetChannelType(_options.UpdateChannel, "release");
    }

    public static string GetUpdateUrl()
    {
        if (string.IsNullOrEmpty(_options.UpdateUrl))
            return "https://update.fabrikam.example";

        return _options.UpdateUrl;
    }

    public static int GetRequestLimit()
    {
        return int.Parse(_options.RequestLimit ?? "1000");
    }

    public static double GetRequestLimitSeconds()
    {
        // double.Parse without a culture argument uses the current culture, so how a value such as
        // 1.5 is read depends on that culture's decimal separator.
        return double.Parse(_options.RequestLimitSeconds ?? "60");
    }

    public static int GetApiRequestLimit()
    {
        return int.Parse(_options.ApiRequestLimit ?? "100");
    }

    public static double GetApiRequestLimitSeconds()
    {
        return double.Parse(_options.ApiRequestLimitSeconds ?? "60");
    }

    public static long GetMaxRequestBodySize()
    {
        return long.Parse(_options.MaxRequestBodySize ?? "134217728");
    }

    public static long GetMultipartBodyLengthLimit()
    {
        return long.Parse(_options.MultipartBodyLengthLimit ?? "134217728");
    }

    /// <summary>
    /// Matching ignores case. An empty value is replaced by the given default, and any unrecognised
    /// text, e.g. nightly, maps to Release.
    /// </summary>
    public static UpdateChannel GetChannelType(string updateChannel, string defaultUpdateChannel)
    {
        if (string.IsNullOrEmpty(updateChannel))
            updateChannel = defaultUpdateChannel;
        
        switch (updateChannel.ToLowerInvariant())
        {
            case "alpha": 
                return UpdateChannel.Alpha;
            case "beta": 
                return UpdateChannel.Beta;
            case "release":
            default: 
                return UpdateChannel.Release;
        }
    }
    
    public static string GetValvarelApi()
    {
        var path = Path.Combine(_webRoot, "chomarapi");
        if (!Directory.Exists(path))
        {
            Directory.CreateDirectory(path);
        }

        return path;
    }

    /// <summary>
    /// Call this after Init, because the REDIS_HOST branch writes into the loaded options. Each
    /// override is applied in memory and also handed to AppSettingsHelper.
    /// </summary>
    public static void LoadEnvironment()
    {
        var isLogEnabled = Environment.GetEnvironmentVariable("LOG_ENABLED");
        // Only the exact lowercase value true enables logging; True or 1 leave it off.
        _isLogEnabled = !string.IsNullOrEmpty(isLogEnabled) && isLogEnabled == "true";

        var host = Environment.GetEnvironmentVariable("DB_HOST");
        var port = Environment.GetEnvironmentVariable("DB_PORT");
        var name = Environment.GetEnvironmentVariable("DB_NAME");
        var username = Environment.GetEnvironmentVariable("DB_USERNAME");
        var password = Environment.GetEnvironmentVariable("DB_PASSWORD");
        var trusted = Environment.GetEnvironmentVariable("TRUSTED_CONNECTION");
        var multipleActiveResults = Environment.GetEnvironmentVariable("MULTIPLE_ACTIVE_RESULTS_SETS");
        var trustCert = Environment.GetEnvironmentVariable("TRUST_SERVER_CERTIFICATE");
        var minPoolSize = Environment.GetEnvironmentVariable("MIN_POOL_SIZE");
        var maxPoolSize = Environment.GetEnvironmentVariable("MAX_POOL_SIZE");

        var redisHost = Environment.GetEnvironmentVariable("REDIS_HOST");
        var connectionString = Environment.GetEnvironmentVariable("CONNECTION_STRING");
        if (!string.IsNullOrEmpty(redisHost))
        {
            _options.RedisHostAndPort = redisHost;
            AppSettingsHelper.UpdateRedis(_options.RedisHostAndPort);
        }

        // CONNECTION_STRING takes precedence over the DB_* parts, which are read but ignored when
        // it is set. Memory keeps the plain text, while AppSettingsHelper receives the encrypted
        // form.
        if (!string.IsNullOrEmpty(connectionString))
        {
            _connectionString = connectionString;
            AppSettingsHelper.UpdateConnectionString(StringEncryptor.Encrypt(connectionString, "ENCRYPTION_KEY_PLACEHOLDER"));
        }
        else
        {
            // Both DB_HOST and DB_NAME are needed to build a string; without either one, the
            // connection string loaded earlier is kept.
            if (!string.IsNullOrEmpty(host) && !string.IsNullOrEmpty(name))
            {
                _connectionString = "Server=" + host;

                if (!string.IsNullOrEmpty(port))
                {
                    // Example: DB_HOST=db, DB_PORT=1433 and DB_NAME=app give Server=db,
                    // 1433;Initial Catalog=app; before the optional parts are added.
                    _connectionString = _connectionString + ", " + port;
                }

                _connectionString = _connectionString + ";Initial Catalog=" + name + ";";

                // Credentials are added only when both the user name and the password are set.
                if (!string.IsNullOrEmpty(username) && !string.IsNullOrEmpty(password))
                {
                    _connectionString = _connectionString + $"User ID={username};Password={password};";
                }

                // Any value other than false, in any letter case, becomes True; e.g. no yields
                // Trusted_Connection=True. The two switches below follow the same rule.
                if (!string.IsNullOrEmpty(trusted))
                {
                    if (trusted.ToLowerInvariant() == "false")
                        trusted = "False";
                    else
                        trusted = "True";
                    _connectionString = _connectionString + "Trusted_Connection=" + trusted + ";";
                }

                if (!string.IsNullOrEmpty(multipleActiveResults))
                {
                    if (multipleActiveResults.ToLowerInvariant() == "false")
                        multipleActiveResults = "False";
                    else
                        multipleActiveResults = "True";
                    _connectionString = _connectionString + "MultipleActiveResultSets=" + multipleActiveResults + ";";
                }

                if (!string.IsNullOrEmpty(trustCert))
                {
                    if (trustCert.ToLowerInvariant() == "false")
                        trustCert = "False";
                    else
                        trustCert = "True";
                    _connectionString = _connectionString + "TrustServerCertificate=" + trustCert + ";";
                }

                if (!string.IsNullOrEmpty(minPoolSize))
                {
                    // When parsing fails, TryParse leaves 0, so abc gives Min Pool Size=0;
                    // negative values are also raised to 0.
                    int.TryParse(minPoolSize, out int _minPoolSize);
                    if (_minPoolSize < 0)
                        _minPoolSize = 0;
                    _connectionString = _connectionString + $"Min Pool Size={_minPoolSize};";
                }

                if (!string.IsNullOrEmpty(maxPoolSize))
                {
                    // Unparseable, zero or negative values all become 100.
                    int.TryParse(maxPoolSize, out int _maxPoolSize);

                    if (_maxPoolSize <= 0)
                        _maxPoolSize = 100;
                    _connectionString = _connectionString + $"Max Pool Size={_maxPoolSize};";
                }

                AppSettingsHelper.UpdateConnectionString(_connectionString);
            }
        }
    }

    /// <summary>
    /// The passphrase that stored server passwords (ValvarelServer.Password) are encrypted with, so
    /// the installer decrypts them with the same one.
    /// </summary>
    public static string PassKey()
    {
        // Returns the same literal that LoadOptions and LoadEnvironment pass to StringEncryptor,
        // so any change must be made at every one of those places.
        return "ENCRYPTION_KEY_PLACEHOLDER";
    }
}

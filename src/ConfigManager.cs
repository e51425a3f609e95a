using System;
using System.Collections.Generic;
using System.Configuration;
using System.Reflection;
using System.IO;

namespace Gardatra.Updater.Common;

/// <summary>
/// Static settings access, backed either by the process's own config file or by one explicitly
/// chosen file. All state that tracks the chosen file is read and written under mConfigurationLock.
/// </summary>
public class ConfigManager
{
    // CP-346: The default repository address is used, if no other value is configured
    public const string DefaultSelfUpdateRepoUrl = "https://repository.example/repository/updater";

    // CP-478: The updater program can be run with a different configuration file, than
    // the one which name is composed by the actual exe file's name, and stored in the
    // same folder as the exe file.
    // This is done by the "--config" program argument which should be specified on the
    // command line with the value of "--config=<filepath>". The file path can be
    // relative (to the current directory) or absolute.
    // This is useful when there are multiple instances of the updater on the same
    // machine (serving different applications): each of them can run with its own
    // config file. (Remember: the appsettings are stored in the config file!)
    public const string ConfigArgument = "--config";
    /// <summary>
    /// Null means the application's own config file is used through
    /// ConfigurationManager.AppSettings.
    /// </summary>
    private static string mConfigFilePath;
    /// <summary>
    /// Cached parse of the explicit file. It is reset to null after every write, so the next read
    /// reloads it from disk.
    /// </summary>
    private static Configuration mConfiguration;

    // CP-544: Serializes the reads and writes of the updater's config file. Concurrent writers
    // lose each other's settings, as every writer starts from its own snapshot of the file.
    private static readonly object mConfigurationLock = new object();

    public static string ConfigFilePath => 
        mConfigFilePath ?? AppConfigFilePath;

    /// <summary>
    /// Entry assembly name plus ".exe.config" in the base directory, e.g. "Updater" gives
    /// "Updater.exe.config".
    /// </summary>
    public static string AppConfigFilePath => 
        Path.Combine(AppContext.BaseDirectory, Assembly.GetEntryAssembly().GetName().Name + ".exe.config");

    // CP-543: Registers the updater's own config file for the .NET app settings machinery.
    public static void UseAppConfigFile()
    {
        // The library reads this value when it first loads its configuration, so it has to be set
        // before any app setting is read.
        AppContext.SetData("APP_CONFIG_FILE", AppConfigFilePath);
    }

    public static bool IsConfigFileExists()
    {
        return File.Exists(ConfigFilePath);
    }

    // CP-547: Marks that the program uses an explicitly specified configuration file.
    public static bool UsesOtherConfigFile
    {
        get
        {
            lock (mConfigurationLock)
                return mConfigFilePath != null;
        }
    }

    // CP-543: Makes subsequent settings read from and write to the specified configuration file.
    // A relative path is resolved against the current directory.
    public static void UseConfigFile(string path)
    {
        // A blank path throws before the lock is taken, so the current file stays in use.
        if (string.IsNullOrWhiteSpace(path))
            throw new ArgumentException("A configuration file path is required.", "path");

        lock (mConfigurationLock)
        {
            // Resolved once, here, so a later change of the current directory does not move the
            // file.
            mConfigFilePath = Path.GetFullPath(path);
            // Read on demand:
            mConfiguration = null;
        }
    }

    // CP-543/CP-547: Reads all the settings the configuration file has with the specified prefix,
    // as a snapshot. Without an explicit configuration file, the prefixed entries of the
    // application's appSettings section are read.
    protected static List<KeyValuePair<string, string>> ReadSettingsWithPrefix(string prefix)
    {
        List<KeyValuePair<string, string>> result = new List<KeyValuePair<string, string>>();

        lock (mConfigurationLock)
        {
            // The AppSettings cache of ConfigurationManager only sees saved changes after
            // RefreshSection, which SetString calls.
            if (mConfigFilePath == null)
            {
                foreach (string key in ConfigurationManager.AppSettings.AllKeys)
                {
                    // Ordinal, case-sensitive match. An empty prefix matches every key.
                    if (key != null && key.StartsWith(prefix, StringComparison.Ordinal))
                        result.Add(new KeyValuePair<string, string>(key, ConfigurationManager.AppSettings[key]));
                }

                return result;
            }

            if (mConfiguration == null)
                mConfiguration = OpenConfiguration(mConfigFilePath);

            foreach (KeyValueConfigurationElement element in mConfiguration.AppSettings.Settings)
            {
                if (element.Key != null && element.Key.StartsWith(prefix, StringComparison.Ordinal))
                    result.Add(new KeyValuePair<string, string>(element.Key, element.Value));
            }
        }

        return result;
    }

    // CP-543: Finds and processes the program's ConfigArgument, and leaves only the remaining
    // arguments in the array. All settings will be read from and saved to the specified
    // configuration file from now on.
    public static bool TryApplyConfigArgument(ref string[] args, out string error)
    {
        error = null;

        // Nothing to process: success, and args is left as it is.
        if (args == null || args.Length == 0)
            return true;

        string prefix = ConfigArgument + "=";
        string specifiedPath = null;
        List<string> remainingArgs = new List<string>(args.Length);

        foreach (string arg in args)
        {
            // A null argument never matches and is passed through. A bare "--config" or
            // "--config=" matches, then fails below as a missing value.
            if (string.Equals(arg, ConfigArgument, StringComparison.Ordinal) || (arg != null && arg.StartsWith(prefix, StringComparison.Ordinal)))
            {
                // A second occurrence is an error even when it names the same path.
                if (specifiedPath != null)
                {
                    error = LocalText.ConfigFileArgumentRepeated;
                    return false;
                }

                // "--config= app.config " gives "app.config". A value of whitespace only trims to
                // empty.
                specifiedPath = arg.Length > prefix.Length ? arg.Substring(prefix.Length).Trim() : string.Empty;
                if (specifiedPath.Length == 0)
                {
                    error = LocalText.ConfigFileArgumentMissing;
                    return false;
                }
            }
            else
                remainingArgs.Add(arg);
        }

        // Without the argument, args is not replaced either.
        if (specifiedPath == null)
            return true;

        string fullPath;
        try
        {
            // A relative path is resolved against the current directory after expansion.
            fullPath = Path.GetFullPath(PathUtil.ExpandPath(specifiedPath));
        }
        catch (Exception e)
        {
            error = string.Format(LocalText.ConfigFileUnreadable, specifiedPath) + Environment.NewLine + e.Message;
            return false;
        }

        // Unlike UseConfigFile, this requires the file to exist.
        if (!File.Exists(fullPath))
        {
            error = string.Format(LocalText.ConfigFileNotFound, fullPath);
            return false;
        }

        Configuration candidate;
        try
        {
            // Touching the section makes a malformed file fail inside this try, not at the first
            // later read.
            candidate = OpenConfiguration(fullPath);
            // CP: Check if the file actually contains a readable configuration:
            _ = candidate.AppSettings.Settings.Count;
        }
        catch (Exception e)
        {
            error = string.Format(LocalText.ConfigFileUnreadable, fullPath) + Environment.NewLine + e.Message;
            return false;
        }

        // The switch happens only after every check has passed. On any false return, both the
        // previous file and the original args, still holding the config argument, remain.
        lock (mConfigurationLock)
        {
            mConfigFilePath = fullPath;
            mConfiguration = candidate;
        }

        args = remainingArgs.ToArray();
        return true;
    }

    /// <summary>
    /// A null path opens the executable's own config file. SetString relies on this when no
    /// explicit file is set.
    /// </summary>
    private static Configuration OpenConfiguration(string path)
    {
        if (path == null)
            return ConfigurationManager.OpenExeConfiguration(ConfigurationUserLevel.None);

        ExeConfigurationFileMap map = new ExeConfigurationFileMap();
        map.ExeConfigFilename = path;

        return ConfigurationManager.OpenMappedExeConfiguration(map, ConfigurationUserLevel.None);
    }

    /// <summary>
    /// Returns null when the key is absent. The explicit file is opened lazily after a reset.
    /// </summary>
    private static string ReadSetting(string key)
    {
        lock (mConfigurationLock)
        {
            if (mConfigFilePath == null)
                return ConfigurationManager.AppSettings[key];

            if (mConfiguration == null)
                mConfiguration = OpenConfiguration(mConfigFilePath);

            return mConfiguration.AppSettings.Settings[key]?.Value;
        }
    }

    /// <summary>
    /// Only a missing key yields the default. An empty or non-boolean value makes bool.Parse throw.
    /// </summary>
    protected static bool GetBool(string key, bool defaultValue)
    {
        bool result = defaultValue;
        string sValue = ReadSetting(key);

        if (sValue != null)
            result = bool.Parse(sValue);

        return result;
    }

    /// <summary>
    /// An empty value is returned as is. Only a missing key falls back to the default.
    /// </summary>
    protected static string GetString(string key, string defaultValue)
    {
        string result = ReadSetting(key);
        if (result == null)
            result = defaultValue;

        return result;
    }

    /// <summary>
    /// The default instance itself is returned, not a copy. Malformed JSON throws.
    /// </summary>
    protected static List<string> GetStringList(string key, List<string> defaultValue)
    {
        List<string> result = defaultValue;
        string sValue = ReadSetting(key);

        if (sValue != null)
            result = JsonUtil.FromJson<List<string>>(sValue);

        return result;
    }

    /// <summary>
    /// Non-numeric or out-of-range values make int.Parse throw instead of falling back to the
    /// default.
    /// </summary>
    protected static int GetInt(string key, int defaultValue)
    {
        int result = defaultValue;
        string sValue = ReadSetting(key);

        if (sValue != null)
            result = int.Parse(sValue);

        return result;
    }

    /// <summary>
    /// bool.ToString writes "True" or "False", which GetBool parses back.
    /// </summary>
    protected static void SetBool(string key, bool value)
    {
        SetString(key, value.ToString());
    }

    protected static void SetInt(string key, int value)
    {
        SetString(key, value.ToString());
    }

    protected static void SetStringList(string key, List<string> value)
    {
        SetString(key, JsonUtil.ToJson(value));
    }

    /// <summary>
    /// A null value removes the key.
    /// </summary>
    protected static void SetString(string key, string value)
    {
        // Writing from a freshly opened file: changes saved by other writers are kept.
        lock (mConfigurationLock)
        {
            Configuration configFile = OpenConfiguration(mConfigFilePath);
            SetString(configFile, key, value);

            // CP-544: The running process' settings are cached in memory, so the saved changes
            // must be refreshed there, or the next update cycles would keep using the old values:
            if (mConfigFilePath == null)
                ConfigurationManager.RefreshSection(configFile.AppSettings.SectionInformation.Name);
            else
                mConfiguration = null;
        }
    }

    // CP-544: Writes a setting into the specified configuration file directly, and refreshes the
    // cached settings when the updater itself is running with the specified file.
    public static void WriteSetting(string configFilePath, string key, string value)
    {
        // A missing file throws instead of being created.
        string fullPath = Path.GetFullPath(configFilePath);
        if (!File.Exists(fullPath))
            throw new FileNotFoundException(null, fullPath);

        // CP-607: Same lock as SetString
        lock (mConfigurationLock)
        {
            SetString(OpenConfiguration(fullPath), key, value);

            // Case-insensitive, because the same file may be named with different casing. Only the
            // file this process reads from needs its cache refreshed.
            if (string.Equals(fullPath, Path.GetFullPath(ConfigFilePath), StringComparison.OrdinalIgnoreCase))
            {
                if (mConfigFilePath == null)
                    ConfigurationManager.RefreshSection("appSettings");
                else
                    mConfiguration = null;
            }
        }
    }

    private static void SetString(Configuration configFile, string key, string value)
    {
        KeyValueConfigurationCollection appSettings = configFile.AppSettings.Settings;
        // Removing an absent key changes nothing.
        if (value == null)
        {
            appSettings.Remove(key);
        }
        else
        {
            if (appSettings[key] == null)
            {
                appSettings.Add(key, value);
            }
            else
            {
                appSettings[key].Value = value;
            }
        }

        configFile.Save(ConfigurationSaveMode.Modified);
    }

    /// <summary>
    /// An empty path is invalid only when mandatory. A missing directory counts as valid if it can
    /// be created.
    /// </summary>
    protected static ValidationResult ValidateDirectory(string path, bool mandatory, string name)
    {
        if (mandatory)
        {
            if (string.IsNullOrWhiteSpace(path))
                return new ValidationResult(false, string.Format(LocalText.ConfigErrorDirectoryEmpty, name));
        }
        else
        {
            if (string.IsNullOrWhiteSpace(path))
                return new ValidationResult(true);
        }

        try
        {
            // " C:\Data\ " becomes "C:\Data" before expansion.
            path = path.Trim().TrimEnd('\\').TrimEnd('/');
            path = PathUtil.ExpandPath(path);

            path = Path.GetFullPath(path);
        }
        catch (Exception ex)
        {
            // The message shows the path as transformed so far.
            return new ValidationResult(false, string.Format(LocalText.ConfigErrorDirectoryInvalid, path), ex.Message);
        }

        // An existing directory is accepted without a write test.
        if (Directory.Exists(path))
            return new ValidationResult(true);

        // CreateDirectory makes the missing ancestors too; they are listed deepest first, so they
        // can all be removed after the check.
        List<string> missingDirectories = new List<string>();
        for (string directory = path; directory != null && !Directory.Exists(directory); directory = Path.GetDirectoryName(directory))
            missingDirectories.Add(directory);

        try
        {
            Directory.CreateDirectory(path);
        }
        catch (Exception ex)
        {
            return new ValidationResult(false, string.Format(LocalText.ConfigErrorDirectoryAccess, path), ex.Message);
        }

        try
        {
            foreach (string directory in missingDirectories)
                Directory.Delete(directory);
        }
        catch
        {
            // ignore, the directories were created for the access check only
        }

        return new ValidationResult(true);
    }
}

/// <summary>
/// Immutable. WithHelpTopic returns a new instance instead of changing this one.
/// </summary>
public class ValidationResult
{
    public bool IsValid { get; }
    public string ErrorMessage { get; }
    public string ExceptionMessage { get; }
    public string HelpTopic { get; }

    public ValidationResult(bool isValid, string errorMessage = null, string exceptionMessage = null, string helpTopic = null)
    {
        IsValid = isValid;
        ErrorMessage = errorMessage;
        ExceptionMessage = exceptionMessage;
        HelpTopic = helpTopic;
    }

    public ValidationResult WithHelpTopic(string helpTopic)
        => new ValidationResult(IsValid, ErrorMessage, ExceptionMessage, helpTopic);
}

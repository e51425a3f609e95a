using System;
using System.Collections.Generic;

namespace Gardatra.Updater.Common;

/// <summary>
/// The settings the console reads from the appSettings of its config file.
/// </summary>
public class UpdaterSettings : ConfigManager
{
    public static string RepoUrl => GetString("RepoUrl", string.Empty);
    public static string Channel => GetString("Channel", "release");
    public static string Version => GetString("Version", string.Empty);
    public static List<string> Packages => GetStringList("Packages", new List<string>());
    public static string TargetDirectory => GetString("TargetDirectory", string.Empty);
    public static string TempDirectory => GetString("TempDirectory", string.Empty);
    public static int ThreadsCount => GetInt("ThreadsCount", 1);
    public static int ArchivesCount => GetInt("ArchivesCount", 0);
    public static string LogLevel => GetString("LogLevel", "info");
    public static string Language => GetString("Language", "hu");
    public static string SelfUpdateRepoUrl => GetString("SelfUpdateRepoUrl", DefaultSelfUpdateRepoUrl);
    public static List<string>? WindowsServices => GetStringList("WindowsServices", null!);
    public static List<string>? IISSites => GetStringList("IISSites", null!);
    public static string RepoConnectionString => GetString("RepoConnectionString", string.Empty);
    public static string? LocalRepoDirectory => GetString("LocalRepoDirectory", null!);

    /// <summary>
    /// The error messages of the settings, empty when they are valid.
    /// </summary>
    public static List<string> Validate()
    {
        List<string> errors = new();

        foreach (ValidationResult result in new[] { ValidateDirectory(TargetDirectory, true, "TargetDirectory"), ValidateDirectory(TempDirectory, false, "TempDirectory") })
        {
            if (!result.IsValid)
                errors.Add(result.ExceptionMessage == null ? result.ErrorMessage : result.ErrorMessage + " " + result.ExceptionMessage);
        }

        int threadsCount = ThreadsCount;
        if (threadsCount < 1 || threadsCount > 32)
            errors.Add(LocalText.ConfigErrorThreadsCount);

        if (Packages == null || Packages.Count == 0)
            errors.Add(LocalText.ConfigErrorNoPackages);

        if (string.IsNullOrWhiteSpace(RepoUrl) && !string.IsNullOrEmpty(RepoConnectionString))
            errors.Add(LocalText.RepoSqlUrlRequired);
        else if (!Uri.TryCreate(RepoUrl, UriKind.Absolute, out Uri? repoUri) || (repoUri.Scheme != Uri.UriSchemeHttp && repoUri.Scheme != Uri.UriSchemeHttps))
            errors.Add(LocalText.ConfigErrorRepoUrlInvalid);

        if (string.IsNullOrWhiteSpace(Channel) && string.IsNullOrWhiteSpace(Version))
            errors.Add(LocalText.ConfigErrorChannelRequired);

        return errors;
    }
}

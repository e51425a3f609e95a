/*
 * Defines the serialized shapes of the packages manifest and the versions manifest, and turns
 * manifest file entries into flat RepoFile records. RepoFileFactory.Create maps each usable
 * manifest file to a RepoFile and parses its date text on the way. A RepoFile can then be matched
 * against another entry by identity fields alone, or against a file on disk by hashing it. The
 * SHA-256 hash used for that check is taken from the zip name itself.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Runtime.Serialization;
using System.Security.Cryptography;
using System.Text;

namespace Gardatra.Updater.Common;

/// <summary>
/// One file inside a package; its DataMember names are the keys used in the serialized manifest,
/// and DateTime stays text here until RepoFileFactory parses it.
/// </summary>
[DataContract]
public sealed class PackagesManifestFile
{
    [DataMember(Name = "zipName")]
    public string ZipName { get; set; } = null!;
    [DataMember(Name = "fileName")]
    public string FileName { get; set; } = null!;
    [DataMember(Name = "fileType")]
    public string? FileType { get; set; }
    [DataMember(Name = "version")]
    public string? Version { get; set; }
    [DataMember(Name = "dateTime")]
    public string? DateTime { get; set; }
    [DataMember(Name = "fileSize")]
    public long FileSize { get; set; }
    [DataMember(Name = "updateMode")]
    public string? UpdateMode { get; set; }
    [DataMember(Name = "targetDir")]
    public string? TargetDir { get; set; }
}

/// <summary>
/// One package of the manifest, holding its flags and its file list.
/// </summary>
[DataContract]
public sealed class PackagesManifestEntry
{
    [DataMember(Name = "id")]
    public string Id { get; set; } = null!;
    [DataMember(Name = "framework")]
    public string? Framework { get; set; }
    [DataMember(Name = "environment")]
    public string? Environment { get; set; }
    [DataMember(Name = "group")]
    public string Group { get; set; } = null!;
    [DataMember(Name = "name")]
    public string Name { get; set; } = null!;
    [DataMember(Name = "isDefault")]
    public bool IsDefault { get; set; }
    [DataMember(Name = "isDev")]
    public bool IsDev { get; set; }
    [DataMember(Name = "removeUnlistedFiles")]
    public bool RemoveUnlistedFiles { get; set; }
    /// <summary>
    /// Initialized with null!, so a manifest without "files" can leave this null;
    /// RepoFileFactory.Create accepts a null sequence and returns an empty list.
    /// </summary>
    [DataMember(Name = "files")]
    public List<PackagesManifestFile> Files { get; set; } = null!;
}

/// <summary>
/// Top-level packages manifest: product, channel, version and the packages it lists.
/// </summary>
[DataContract]
public sealed class PackagesManifest
{
    [DataMember(Name = "schemaVersion")]
    public int SchemaVersion { get; set; }
    [DataMember(Name = "product")]
    public string Product { get; set; } = null!;
    [DataMember(Name = "channel")]
    public string Channel { get; set; } = null!;
    [DataMember(Name = "version")]
    public string Version { get; set; } = null!;
    [DataMember(Name = "packages")]
    public List<PackagesManifestEntry> Packages { get; set; } = null!;
}

[DataContract]
public sealed class VersionsManifestEntry
{
    [DataMember(Name = "version")]
    public string Version { get; set; } = null!;
    /// <summary>
    /// Kept as text; nothing in this file parses it.
    /// </summary>
    [DataMember(Name = "validUntil")]
    public string ValidUntil { get; set; } = null!;
}

[DataContract]
public sealed class VersionsManifest
{
    [DataMember(Name = "schemaVersion")]
    public int SchemaVersion { get; set; }
    [DataMember(Name = "product")]
    public string Product { get; set; } = null!;
    [DataMember(Name = "versions")]
    public List<VersionsManifestEntry> Versions { get; set; } = null!;
}

/// <summary>
/// Flattened form of one manifest file with its repository and channel attached; RepoFileFactory
/// leaves AppId and OptId at zero and does not set Local, Skip, Index, Id or ZipSize.
/// </summary>
public class RepoFile
{
    public bool Local { get; set; }
    public bool Skip { get; set; }
    public int Index { get; set; }
    public int Id { get; set; }
    public Uri RepoUrl { get; set; } = null!;
    public string Channel { get; set; } = null!;
    public int AppId { get; set; }
    public int OptId { get; set; }
    public string ZipName { get; set; } = null!;
    public long ZipSize { get; set; }
    public string FileName { get; set; } = null!;
    public string FileType { get; set; } = null!;
    public string Version { get; set; } = null!;
    public DateTime DateTime { get; set; }
    public long FileSize { get; set; }
    public string? UpdateMode { get; set; }
    public string? TargetDir { get; set; }

    /// <summary>
    /// Gets the SHA-256 content checksum declared by the server-generated
    /// zipName (<c>{checksum8}-{sha256}.zip</c>); <c>null</c> when the zip
    /// name carries no usable checksum.
    /// </summary>
    public string? ContentHash => GetContentHash(ZipName);

    /// <summary>
    /// Determines whether the other entry names the same deployed file — the
    /// same application, option, container zip part, normalized target
    /// directory and exact file name. Compares the fields already parsed, so
    /// it works without disk access regardless of whether the entries are
    /// local or remote.
    /// </summary>
    public bool IsSameFileAs(RepoFile? other, bool ignoreCase)
    {
        // A null entry is never the same file.
        if (other == null)
            return false;

        // ignoreCase applies only to the target directory and file name; ZipName below is compared
        // ordinally in either case.
        var comparison = ignoreCase ? StringComparison.OrdinalIgnoreCase : StringComparison.Ordinal;
        return AppId == other.AppId &&
               OptId == other.OptId &&
               string.Equals(ZipName, other.ZipName, StringComparison.Ordinal) &&
               string.Equals(NormalizeTargetDir(TargetDir), NormalizeTargetDir(other.TargetDir), comparison) &&
               string.Equals(FileName, other.FileName, comparison);
    }

    private static string NormalizeTargetDir(string? targetDir)
    {
        // Makes separators and outer slashes irrelevant, e.g. "\bin\x64\" and "bin/x64" both
        // become "bin/x64"; null becomes "".
        return (targetDir ?? string.Empty).Replace('\\', '/').Trim('/');
    }

    /// <summary>
    /// Determines whether the file at the given path is byte-identical to the
    /// content this entry names, by comparing its SHA-256 hash with the zip
    /// name checksum. Returns <c>false</c> when this entry declares no content
    /// checksum or the file cannot be read.
    /// </summary>
    public bool IsContentOf(string filePath)
    {
        var expectedHash = ContentHash;
        // Without a checksum in the zip name the disk is not touched at all.
        if (expectedHash == null)
            return false;

        try
        {
            using var sha256 = SHA256.Create();
            // Sharing ReadWrite and Delete lets the hash be read while another process still has
            // the file open for writing or deletion.
            using var stream = new System.IO.FileStream(filePath, System.IO.FileMode.Open,
                System.IO.FileAccess.Read, System.IO.FileShare.ReadWrite | System.IO.FileShare.Delete);
            var hashBytes = sha256.ComputeHash(stream);

            // Lowercase hex, so it matches GetContentHash, which lowercases its result.
            var builder = new StringBuilder(hashBytes.Length * 2);
            foreach (var b in hashBytes)
                builder.Append(b.ToString("x2", CultureInfo.InvariantCulture));

            return string.Equals(builder.ToString(), expectedHash, StringComparison.Ordinal);
        }
        catch (Exception)
        {
            // Any failure, such as a missing file or denied access, counts as "not this content".
            return false;
        }
    }

    /// <summary>
    /// Extracts the SHA-256 content checksum from a content zipName
    /// (<c>{checksum8}-{sha256}.zip</c>, optionally preceded by a path).
    /// </summary>
    public static string? GetContentHash(string? zipName)
    {
        if (string.IsNullOrWhiteSpace(zipName))
            return null;

        var separatorIndex = zipName.LastIndexOfAny(new[] { '/', '\\' });
        // Only the last path segment is checked, whether it was separated by '/' or '\'.
        var fileName = separatorIndex >= 0 ? zipName[(separatorIndex + 1)..] : zipName;

        // Expected form: <8 hex>-<64 hex>.zip (8 + 1 + 64 + 4 = 77 characters)
        const int checksumLength = 73; // 8 + '-' + 64
        // Requires exactly 77 characters with '-' at index 8; the ".zip" test ignores case, so
        // ".ZIP" is accepted.
        if (fileName.Length != checksumLength + ".zip".Length ||
            fileName[8] != '-' ||
            !fileName.EndsWith(".zip", StringComparison.OrdinalIgnoreCase))
        {
            return null;
        }

        // Every character except the '-' must be hex, including the first eight, even though only
        // the 64-character part is returned.
        for (var i = 0; i < checksumLength; i++)
        {
            if (i == 8)
                continue;

            var c = fileName[i];
            var isHex = (c >= '0' && c <= '9') ||
                        (c >= 'a' && c <= 'f') ||
                        (c >= 'A' && c <= 'F');
            if (!isHex)
                return null;
        }

        // Takes characters 9 through 72, the 64 hex digits, in lowercase; for "a/0011aabb-<64
        // hex>.zip" only the part after the '-' is returned.
        return fileName[9..checksumLength].ToLowerInvariant();
    }
}

/// <summary>
/// Builds RepoFile lists from manifest file entries for one repository and channel.
/// </summary>
public static class RepoFileFactory
{
    /// <summary>
    /// Exact format tried first: year.month.day. with a trailing dot, then a 24-hour time with
    /// seconds.
    /// </summary>
    private const string DateTimeFormat = "yyyy.MM.dd. HH:mm:ss";

    public static List<RepoFile> Create(IEnumerable<PackagesManifestFile>? files, Uri repoUrl, string channel)
    {
        var result = new List<RepoFile>();
        if (files == null)
            return result;

        foreach (var file in files)
        {
            // Null entries, blank zip names and unparsable dates are dropped silently, so the
            // result can be shorter than the input.
            if (file == null || string.IsNullOrWhiteSpace(file.ZipName) || !TryParseDateTime(file.DateTime, out var dateTime))
                continue;

            result.Add(new RepoFile
            {
                RepoUrl = repoUrl,
                Channel = channel,
                AppId = 0,
                OptId = 0,
                ZipName = file.ZipName,
                FileName = file.FileName,
                FileType = file.FileType!,
                Version = file.Version!,
                DateTime = dateTime,
                FileSize = file.FileSize,
                UpdateMode = file.UpdateMode,
                TargetDir = file.TargetDir ?? string.Empty
            });
        }

        return result;
    }

    private static bool TryParseDateTime(string? value, out DateTime result)
    {
        result = default;
        if (string.IsNullOrWhiteSpace(value))
            return false;

        // The exact invariant-culture format is tried first; on failure, the general TryParse
        // falls back to the current culture's rules, so its result can vary by machine.
        return DateTime.TryParseExact(
                   value.Trim(),
                   DateTimeFormat,
                   CultureInfo.InvariantCulture,
                   DateTimeStyles.None,
                   out result) ||
               DateTime.TryParse(value.Trim(), out result);
    }
}

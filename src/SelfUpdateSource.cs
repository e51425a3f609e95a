using System;

namespace Gardatra.Updater.Common;

/// <summary>
/// Interprets the "SelfUpdateRepoUrl" setting of the updater. The setting may
/// simply contain the URL of the update repository or may additionally embed the
/// named update channel (<c>channel-{name}.txt</c>) as its last segment.
/// </summary>
public sealed class SelfUpdateSource
{
    private const string ChannelFilePrefix = "channel-";
    private const string ChannelFileSuffix = ".txt";

    /// <summary>
    /// The update channel used when the setting does not embed a named channel.
    /// </summary>
    public const string DefaultChannel = "release";

    /// <summary>
    /// The absolute URL of the update repository (without the embedded named
    /// channel) or <c>null</c> when the setting is empty.
    /// </summary>
    public string? RepoUrl { get; }

    /// <summary>
    /// The selected update channel (never empty).
    /// </summary>
    public string Channel { get; }

    private SelfUpdateSource(string? repoUrl, string channel)
    {
        RepoUrl = repoUrl;
        Channel = channel;
    }

    /// <summary>
    /// Parses the value of the "SelfUpdateRepoUrl" setting (for example
    /// <c>https://repo.example/path/prod/channel-beta.txt</c>) into the
    /// repository URL and the update channel.
    /// </summary>
    /// <remarks>
    /// The trailing segment is interpreted as embedded named channel only when
    /// it follows the <c>channel-{name}.txt</c> pattern and there is anything
    /// before it; otherwise (including a bare host without any path) the whole
    /// setting is the repository URL and the <see cref="DefaultChannel"/> is
    /// used.
    /// </remarks>
    public static SelfUpdateSource Parse(string? selfUpdateRepoUrl)
    {
        // A missing, empty or blank setting gives a null RepoUrl with the default channel.
        if (string.IsNullOrWhiteSpace(selfUpdateRepoUrl))
            return new SelfUpdateSource(null, DefaultChannel);

        // Trailing slashes are removed first, so "a/b/channel-beta.txt/" still gives channel
        // "beta" and RepoUrl "a/b".
        var trimmed = selfUpdateRepoUrl.Trim().TrimEnd('/');
        var lastSlash = trimmed.LastIndexOf('/');
        var trailingSegment = trimmed[(lastSlash + 1)..];

        // lastSlash > 0 requires something before the segment, and the length test rejects
        // "channel-.txt", so a matched channel is never empty. Prefix and suffix match
        // case-sensitively, so "Channel-beta.TXT" stays part of the URL.
        if (lastSlash > 0 &&
            trailingSegment.Length > ChannelFilePrefix.Length + ChannelFileSuffix.Length &&
            trailingSegment.StartsWith(ChannelFilePrefix, StringComparison.Ordinal) &&
            trailingSegment.EndsWith(ChannelFileSuffix, StringComparison.Ordinal))
        {
            var channel = trailingSegment.Substring(
                ChannelFilePrefix.Length,
                trailingSegment.Length - ChannelFilePrefix.Length - ChannelFileSuffix.Length);
            return new SelfUpdateSource(trimmed.Substring(0, lastSlash), channel);
        }

        return new SelfUpdateSource(trimmed, DefaultChannel);
    }
}

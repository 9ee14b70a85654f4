namespace ZalvoRix.Core.Models;

/// <summary>Local file state compared to the manifest.</summary>
public enum UpdateReason
{
    Missing,
    SizeMismatch,
    HashMismatch,
    TimeMismatch,
    /// <summary>
    /// Not assigned by UpdateService; deletions are kept in UpdatePlan.Deletions as plain paths.
    /// </summary>
    Obsolete,
}

/// <summary>A single file operation required to reach the remote state.</summary>
public sealed class UpdateAction
{
    public required ManifestEntry Entry { get; init; }
    public required UpdateReason Reason { get; init; }
    public required string LocalPath { get; init; }
    public required string RemoteUrl { get; init; }

    /// <summary>
    /// Entry.Size, which may be 0 when the manifest gives no size.
    /// </summary>
    public long Bytes => Entry.Size;
}

/// <summary>
/// The plan produced by comparing the manifest against the installation.
/// Nothing is written until the caller applies the plan explicitly.
/// </summary>
public sealed class UpdatePlan
{
    public List<UpdateAction> Downloads { get; } = new();
    public List<string> Deletions { get; } = new();

    public bool IsUpToDate => Downloads.Count == 0 && Deletions.Count == 0;
    /// <summary>
    /// Negative sizes count as 0. A total of 0 makes download progress report Overall as null.
    /// </summary>
    public long TotalBytes => Downloads.Sum(d => Math.Max(0, d.Bytes));
}

public enum UpdatePhase
{
    Idle,
    LoadingConfig,
    LoadingManifest,
    Verifying,
    Downloading,
    Cleaning,
    Done,
    Failed,
    Cancelled,
}

public sealed class UpdateProgress
{
    public UpdatePhase Phase { get; init; }
    public string Message { get; init; } = string.Empty;
    /// <summary>
    /// 0 to 1, or null when no byte total is known.
    /// </summary>
    public double? Overall { get; init; }
    public long BytesDone { get; init; }
    public long BytesTotal { get; init; }
    public int FilesDone { get; init; }
    public int FilesTotal { get; init; }
    /// <summary>
    /// 0 until a quarter second of downloading has passed.
    /// </summary>
    public double BytesPerSecond { get; init; }
    public string? FilePath { get; init; }
    public long FileBytesDone { get; init; }
    public long FileBytesTotal { get; init; }
    public bool FileCompleted { get; init; }
}

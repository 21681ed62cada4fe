namespace Welberia.Launcher;

/// <summary>
/// Everything one release change means to the machine, decided before
/// anything is done about it.
/// </summary>
internal sealed record UpdatePlan(
    ReleaseManifest Manifest,
    ReleaseFile[] Changed,
    string[] Removed,
    string? PreviousTransaction)
{
    /// <summary>
    /// Sum of Changed sizes only; removed paths add nothing, and an empty Changed gives zero.
    /// </summary>
    public long DownloadBytes => Changed.Sum(file => file.Size);
}

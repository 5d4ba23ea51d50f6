namespace JalraVo.Services;

public sealed record DownloadProgress(
    string CurrentFile,
    long DownloadedBytes,
    long TotalBytes,
    double BytesPerSecond)
{
    /// <summary>
    /// A zero total counts as complete, so empty downloads show 100 percent.
    /// </summary>
    public double Percentage => TotalBytes != 0 ? (DownloadedBytes * 100.0 / TotalBytes) : 100.0;
}

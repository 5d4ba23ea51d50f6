/*
 * Holds a snapshot of verification progress, with Percentage computed by bytes and reported as 100
 * when TotalBytes is zero.
 */
namespace JalraVo.Services;

public sealed record GameVerificationProgress(
    int CurrentFileIndex,
    int TotalFiles,
    string CurrentFilePath,
    long VerifiedBytes,
    long TotalBytes)
{
    public double Percentage => TotalBytes != 0 ? (VerifiedBytes * 100.0 / TotalBytes) : 100.0;
}

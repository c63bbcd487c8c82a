namespace VelmeVan.App.Services;

/// <summary>
/// How an interrupted download goes on from the part already there: a 206 that answers the Range
/// at the part's end is appended, a 200 replaces the part, and a 416 for a part as long as the file
/// means the download is complete. Anything else fails.
/// </summary>
public static class DownloadResume
{
    public enum Step { Append, Restart, Complete, Fail }

    public static Step Decide(long have, long expected, int status, long? rangeFrom) =>
        status switch
        {
            206 when have > 0 && rangeFrom == have => Step.Append,
            200 => Step.Restart,
            416 when have > 0 && have == expected => Step.Complete,
            _ => Step.Fail,
        };

    /// <summary>
    /// A transfer cut short, a connection or I/O failure, a timeout, or a request that failed before
    /// a status came back is worth another attempt; a status error, malformed data or anything else
    /// is final, and so is everything once cancellation was asked for.
    /// </summary>
    public static bool IsResumable(Exception ex, CancellationToken cancel) =>
        !cancel.IsCancellationRequested &&
        ex switch
        {
            DownloadInterruptedException => true,
            HttpRequestException http => http.StatusCode is null,
            OperationCanceledException => true,
            InvalidDataException => false,
            IOException => true,
            _ => false,
        };
}

/// <summary>
/// The transfer ended with bytes missing: a body cut short of its announced length, or one that
/// falls short of the file's size. The read can go on from the bytes already there.
/// </summary>
public sealed class DownloadInterruptedException(string message) : IOException(message);

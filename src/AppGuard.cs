using Microsoft.Data.Sqlite;
using System.IO;
using System.Net.Http;

namespace evvoVik;

/// <summary>
/// Records exceptions to the crash log and, for quiet failures, posts one throttled notice.
/// </summary>
internal static class AppGuard
{
    private const long MaxBytes = 256 * 1024;
    private static readonly object Gate = new();
    private static long _noticeAt;

    public static void Note(Exception ex)
    {
        if (ex is null) return;
        ex = Unwrap(ex);
        Write(ex);
        // Every exception is logged, but only storage and network failures tell the user; the rest
        // are recorded only.
        if (!IsQuiet(ex)) return;
        // A storm of failures is still one fact to tell the user.
        var now = Environment.TickCount64;
        lock (Gate)
        {
            // At most one failure notice per 4000 ms; for example failures at 0, 1500 and 4200 ms
            // show notices only at 0 and 4200.
            if (now - _noticeAt < 4000) return;
            _noticeAt = now;
        }
        try
        {
            // Posting the notice must not throw back into the caller that is handling the original
            // failure.
            AppNotify.Failed(Loc.T("guard_save_skipped"), Loc.T("guard_billing_open"));
        }
        catch { }
    }

    /// <summary>Storage and network failures anywhere in the inner chain.</summary>
    public static bool IsQuiet(Exception ex)
    {
        // The whole inner chain is walked, so a wrapped storage or network error still counts as
        // quiet.
        for (var e = Unwrap(ex); e is not null; e = e.InnerException)
        {
            if (e is SqliteException or IOException or HttpRequestException
                or System.Net.Sockets.SocketException or Bridge.ApiException)
                return true;
        }
        return false;
    }

    public static void Write(Exception ex)
    {
        if (ex is null) return;
        try
        {
            var path = Path.Combine(AppPaths.DataRoot(), "crash.log");
            // One lock serialises the rotation and the append across threads.
            lock (Gate)
            {
                var dir = Path.GetDirectoryName(path);
                if (!string.IsNullOrEmpty(dir)) Directory.CreateDirectory(dir);
                var fi = new FileInfo(path);
                // Past 256 KiB the log moves to crash.log.1, replacing any older copy, so at most
                // about two files' worth is kept.
                if (fi.Exists && fi.Length > MaxBytes)
                {
                    var old = path + ".1";
                    if (File.Exists(old)) File.Delete(old);
                    File.Move(path, old);
                }
                File.AppendAllText(path,
                    $"{System.DateTime.Now:yyyy-MM-dd HH:mm:ss}{System.Environment.NewLine}{ex}{System.Environment.NewLine}{System.Environment.NewLine}");
            }
        }
        catch { /* the recorder must never be the second crash */ }
    }

    /// <summary>
    /// Only the first inner exception of an AggregateException is kept; its siblings are dropped.
    /// </summary>
    private static Exception Unwrap(Exception ex) =>
        ex is AggregateException { InnerException: { } inner } ? inner : ex;
}

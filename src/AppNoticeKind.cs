/*
 * Six notice kinds with fixed explicit values 0 through 5.
 */
namespace evvoVik
{
    public enum AppNoticeKind
    {
        CaptainOrder = 0,
        CaptainItems = 1,
        Incoming = 2,
        Print = 3,
        Bill = 4,
        Warn = 5
    }
}

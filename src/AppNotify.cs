/*
 * Each public method builds one AppNotice for an event, taking the title from Loc and the detail
 * line from the order, and every notice goes through Post. Post moves the work onto the
 * application's dispatcher thread when called from elsewhere, plays the alert sound, then raises
 * Posted for the bell panel. The sound player and the sound file's URI are created on first use
 * and kept in static fields for later notices. A missing sound file or a playback error leaves the
 * notice silent, but it is still raised.
 */
using System.IO;
using System.Security.Cryptography;
using System.Windows;
using System.Windows.Media;
using evvoVik.Bridge;
using evvoVik.Data;

namespace evvoVik;

/// <summary>Bell-panel notice kinds.</summary>
public enum AppNoticeKind { CaptainOrder, CaptainItems, Incoming, Print, Bill, Warn }

/// <summary>One bell-panel item.</summary>
public sealed class AppNotice
{
    public System.Guid Id { get; } = System.Guid.NewGuid();
    public AppNoticeKind Kind { get; init; }
    public string Title { get; init; } = "";
    public string Detail { get; init; } = "";
    public string Glyph { get; init; } = "\uE7E7";
    /// <summary>
    /// Set when the notice object is built, so a notice queued to the UI thread keeps the time it
    /// was created.
    /// </summary>
    public System.DateTime At { get; } = System.DateTime.Now;
    /// <summary>
    /// Among the methods here, only Incoming sets Sticky and OrderId.
    /// </summary>
    public bool Sticky { get; init; }
    /// <summary>The order a sticky notice waits on.</summary>
    public int? OrderId { get; init; }
}

/// <summary>Global action alerts: notification sound + bell-panel entry.</summary>
public static class AppNotify
{
    /// <summary>Posted on the UI thread when a bell item appears.</summary>
    public static event System.Action<AppNotice>? Posted;

    /// <summary>Captain's App sent a new table order.</summary>
    public static void CaptainOrder(OrderDto order)
    {
        // Orders whose channel does not normalize to the waiter channel raise no notice.
        if (!IsCaptain(order)) return;
        Post(new AppNotice
        {
            Kind = AppNoticeKind.CaptainOrder,
            Glyph = "\uE716",
            Title = Loc.T("notice_captain_order"),
            Detail = Detail(order)
        });
    }

    /// <summary>Captain added kitchen items to a running table.</summary>
    public static void CaptainItems(OrderDto order, int added, string? deviceId = null)
    {
        if (added <= 0) return;
        // A zero or negative count is dropped first. Otherwise the notice is raised when the order
        // is waiter-channel or when any non-blank device id is given.
        if (!IsCaptain(order) && string.IsNullOrWhiteSpace(deviceId)) return;
        Post(new AppNotice
        {
            Kind = AppNoticeKind.CaptainItems,
            Glyph = "\uE710",
            Title = Loc.T("notice_captain_items", added),
            Detail = Detail(order)
        });
    }

    public static void Incoming(OrderDto order) => Post(new AppNotice
    {
        Kind = AppNoticeKind.Incoming,
        Glyph = "\uE8BD",
        Title = PosStore.IsDmenu(order.Channel) ? Loc.T("notice_dmenu") : Loc.T("notice_incoming"),
        Detail = Detail(order),
        Sticky = true,
        OrderId = order.Id
    });

    public static void Kitchen(string title, string detail) => Post(new AppNotice
    {
        Kind = AppNoticeKind.Print,
        Glyph = "\uE749",
        Title = title,
        Detail = detail
    });

    public static void Printed(OrderDto order, bool kot = false) => Post(new AppNotice
    {
        Kind = AppNoticeKind.Print,
        Glyph = "\uE749",
        Title = Loc.T(kot ? "notice_kot" : "notice_print"),
        Detail = Detail(order)
    });

    public static void Failed(string title, string? detail = null) => Post(new AppNotice
    {
        Kind = AppNoticeKind.Warn,
        Glyph = "\uE7BA",
        Title = title,
        Detail = detail ?? ""
    });

    public static void Billed(OrderDto order, string? payment = null)
    {
        // An explicit payment wins over the order's own method. With payment null and
        // PaymentMethod "cash", the suffix is " · " plus Loc.PayMethod("cash"). When both are
        // blank, the suffix is empty.
        var pay = string.IsNullOrWhiteSpace(payment) ? order.PaymentMethod : payment;
        var suffix = string.IsNullOrWhiteSpace(pay) ? "" : " · " + Loc.PayMethod(pay);
        Post(new AppNotice
        {
            Kind = AppNoticeKind.Bill,
            Glyph = "\uE8C7",
            Title = Loc.T("notice_bill"),
            Detail = Detail(order) + suffix
        });
    }

    /// <summary>Waiter-channel order.</summary>
    public static bool IsCaptain(OrderDto? order)
        => PosStore.NormalizeChannel(order?.Channel) == "waiter";


    private static string Detail(OrderDto order)
    {
        // A positive table number gives the table label. A null or zero table number falls back to
        // the order-type label. The "0" format shows the total with no decimals.
        var loc = order.TableNo is > 0 ? Loc.TableLabel(order.TableNo) : Loc.OrderType(order.Type);
        var no = Loc.T("order_no_label", order.OrderNo);
        var total = Loc.T("incoming_total", order.Total.ToString("0"));
        // A captain code takes priority, using the store's label when it has one and the trimmed
        // code otherwise. Without a code, the trimmed waiter name is used, and with neither
        // nothing is appended.
        var captain = !string.IsNullOrWhiteSpace(order.CaptainCode)
            ? " · " + (PosStore.OrderCaptainLabel(order) ?? order.CaptainCode.Trim())
            : string.IsNullOrWhiteSpace(order.WaiterName) ? "" : " · " + order.WaiterName.Trim();
        return $"{loc} · {no} · {total}{captain}";
    }

    private static MediaPlayer? _player;
    private static Uri? _soundUri;

    private static void Post(AppNotice notice)
    {
        var app = Application.Current;
        // With no current application, or when already on the dispatcher thread, the sound and
        // event run synchronously on the caller's thread.
        if (app?.Dispatcher is { } d && !d.CheckAccess())
        {
            d.BeginInvoke(() =>
            {
                PlaySound();
                Posted?.Invoke(notice);
            });
            return;
        }
        PlaySound();
        Posted?.Invoke(notice);
    }

    private static void PlaySound()
    {
        try
        {
            var uri = SoundUri();
            if (uri is null) return;
            // MediaPlayer.Open loads asynchronously, so the first playback starts in MediaOpened.
            // Later calls stop and rewind the same player, so a new notice restarts the sound from
            // the beginning.
            if (_player is null)
            {
                _player = new MediaPlayer { Volume = 1.0 };
                _player.MediaOpened += (_, _) =>
                {
                    _player.Position = TimeSpan.Zero;
                    _player.Play();
                };
                _player.Open(uri);
            }
            else
            {
                _player.Stop();
                _player.Position = TimeSpan.Zero;
                _player.Play();
            }
        }
        catch
        {
        }
    }

    private static Uri? SoundUri()
    {
        // Only a found file is cached, so a missing file is checked again on each call.
        if (_soundUri is not null) return _soundUri;
        var path = System.IO.Path.Combine(
            AppContext.BaseDirectory, "Assets", "sounds", "nt1.mp3");
        if (!System.IO.File.Exists(path)) return null;
        _soundUri = new Uri(path, UriKind.Absolute);
        return _soundUri;
    }
}

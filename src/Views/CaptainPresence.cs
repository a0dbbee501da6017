/*
 * Turns the paired-device records from SqliteStore.Current into display rows and into captain
 * status on employee models. Rows maps each device directly. BindEmployees first reconciles device
 * links against the given employees, then reads the devices again so the badges reflect the
 * updated links. FormatSeen turns a last-seen time into a status or relative text.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using evvoVik.Data;

namespace evvoVik.Views;

public sealed class CaptainRow
{
    public string DeviceId { get; init; } = "";
    public string Name { get; init; } = "";
    public string Initial { get; init; } = "?";
    public bool Online { get; init; }
    public string StatusText { get; init; } = "";
    public string SeenText { get; init; } = "";
    public int? EmployeeId { get; init; }
}

public static class CaptainPresence
{
    public static List<CaptainRow> Rows() =>
        SqliteStore.Current.ListPairedDevices().Select(ToRow).ToList();

    public static void BindEmployees(IEnumerable<evvoVik.Models.EmployeeModel> employees)
    {
        var loaded = employees.ToList();
        SqliteStore.Current.ReconcileCaptainLinks(loaded.Select(e => (e.Id, e.Name, e.Role)));
        // One phone can keep several remembered rows. The most recently seen row owns
        // the employee badge.
        var byEmployee = SqliteStore.Current.ListPairedDevices()
            .Where(d => d.EmployeeId is int)
            .GroupBy(d => d.EmployeeId!.Value)
            .ToDictionary(g => g.Key, g => g.OrderByDescending(d => d.LastSeenUtc ?? d.CreatedAt).First());
        foreach (var employee in loaded)
        {
            // An employee with no linked device gets an empty name and detail and the
            // not-connected status.
            byEmployee.TryGetValue(employee.Id, out var device);
            var online = device?.Online == true;
            var name = device is null ? "" :
                string.IsNullOrWhiteSpace(device.Name) ? device.DeviceId : device.Name.Trim();
            var status = device is null ? Loc.T("captain_not_connected") :
                online ? Loc.T("captain_online_now") : Loc.T("captain_offline");
            // Online shows the device name alone; offline shows the name, a dot and the last-seen
            // text, or the last-seen text alone when the name is blank.
            var detail = device is null
                ? ""
                : online
                    ? name
                    : string.IsNullOrWhiteSpace(name)
                        ? FormatSeen(device.LastSeenUtc, false)
                        : name + " · " + FormatSeen(device.LastSeenUtc, false);
            employee.ApplyCaptain(device?.DeviceId, name, online, status, detail);
        }
    }

    public static string FormatSeen(DateTime? lastSeenUtc, bool online)
    {
        // Under 5 seconds gives just now; under a minute, whole seconds; under an hour, whole
        // minutes of at least 1, so 90 seconds is 1.5 minutes and gives 1. Anything older shows
        // the local day and time.
        if (online) return Loc.T("captain_online_now");
        if (lastSeenUtc is null) return Loc.T("captain_offline");
        var elapsed = DateTime.UtcNow - lastSeenUtc.Value.ToUniversalTime();
        if (elapsed.TotalSeconds < 5) return Loc.T("seen_just_now");
        if (elapsed.TotalMinutes < 1) return Loc.T("seen_seconds", Math.Max(1, (int)elapsed.TotalSeconds));
        if (elapsed.TotalHours < 1) return Loc.T("seen_minutes", Math.Max(1, (int)elapsed.TotalMinutes));
        return lastSeenUtc.Value.ToLocalTime().ToString("dd MMM HH:mm");
    }

    static CaptainRow ToRow(PairedDevice device)
    {
        // A blank name falls back to DeviceId; Initial is "C" only when both are empty.
        var name = string.IsNullOrWhiteSpace(device.Name) ? device.DeviceId : device.Name.Trim();
        return new CaptainRow
        {
            DeviceId = device.DeviceId,
            Name = name,
            Initial = name.Length == 0 ? "C" : char.ToUpperInvariant(name[0]).ToString(),
            Online = device.Online,
            EmployeeId = device.EmployeeId,
            StatusText = device.Online ? Loc.T("captain_online_now") : Loc.T("captain_offline"),
            SeenText = FormatSeen(device.LastSeenUtc, device.Online)
        };
    }
}

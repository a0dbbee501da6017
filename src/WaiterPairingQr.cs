using System.Text.Json;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using evvoVik.Connectivity;
using evvoVik.Data;
using QRCoder;

namespace evvoVik;

/// <summary>The QR code a waiter's device scans to pair with this POS over the LAN.</summary>
public static class WaiterPairingQr
{
    /// <summary>
    /// Ties the store's current pairing code to the employee and returns what the QR carries:
    /// the LAN address, the code and the employee, with the code's expiry and the address.
    /// </summary>
    public static (string payload, string code, DateTime expires, string url) Build(int employeeId, string role)
    {
        var store = SqliteStore.Current;
        store.SetPairingEmployee(employeeId);
        var (code, expires) = store.GetPairingCode();
        var url = MdnsAdvertiser.PrimaryLanUrl(store.LanPort);
        var payload = JsonSerializer.Serialize(new
        {
            type = "evvovik-pair",
            url,
            code,
            employeeId,
            role = string.IsNullOrWhiteSpace(role) ? "captain" : role.Trim().ToLowerInvariant(),
            outletCode = PosStore.Current.ResolvedOutletCode(),
            expires = expires.ToUniversalTime().ToString("o"),
        });
        return (payload, code, expires, url);
    }

    public static ImageSource Render(string payload)
    {
        var image = new BitmapImage();
        image.BeginInit();
        image.CacheOption = BitmapCacheOption.OnLoad;
        image.StreamSource = new MemoryStream(PngBytes(payload, 10));
        image.EndInit();
        image.Freeze();
        return image;
    }

    /// <summary>A PNG of the QR code of <paramref name="text"/>, each module that many pixels wide.</summary>
    public static byte[] PngBytes(string text, int pixelsPerModule)
    {
        using var generator = new QRCodeGenerator();
        using var data = generator.CreateQrCode(text, QRCodeGenerator.ECCLevel.Q);
        return new PngByteQRCode(data).GetGraphic(pixelsPerModule);
    }
}

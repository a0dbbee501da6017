/*
 * Checks the waiter-pairing QR against the temporary store, and that the Excel writers' workbooks
 * read back through ClosedXML. The pairing test ties employee 14 to the pairing code and clears
 * that link at the end, so the store is left with no pairing employee.
 */
using System.Text.Json;
using ClosedXML.Excel;
using evvoVik.Bridge;
using Xunit;

namespace evvoVik.Tests;

public class HelperTests
{
    [Fact]
    public void WaiterPairing_CarriesTheStoresCodeAndTiesItToTheEmployee()
    {
        var store = TempDataRoot.Store;
        // The role goes in as "Captain" and must come out of the payload trimmed and lower-cased.
        var (payload, code, expires, url) = WaiterPairingQr.Build(14, "Captain");

        Assert.Equal(store.GetPairingCode().Code, code);
        Assert.Equal(14, store.GetPairingEmployee());
        Assert.True(expires > DateTime.UtcNow);
        var json = JsonDocument.Parse(payload).RootElement;
        Assert.Equal((code, 14, "captain", url), (json.GetProperty("code").GetString(),
            json.GetProperty("employeeId").GetInt32(), json.GetProperty("role").GetString(), json.GetProperty("url").GetString()));
        // The URL ends with ":" and the store's LAN port, the port handed to PrimaryLanUrl.
        Assert.EndsWith(":" + store.LanPort, url);

        var png = WaiterPairingQr.PngBytes(url, 4);
        // A PNG file begins with 0x89 followed by "PNG"; four pixels per module keeps the image
        // small.
        Assert.Equal(new byte[] { 0x89, (byte)'P', (byte)'N', (byte)'G' }, png[..4]);
        store.SetPairingEmployee(null);
    }

    [Fact]
    public void Workbooks_ReadBackTheirCells()
    {
        var folder = TempDataRoot.NewFolder("pos-excel");
        var sales = Path.Combine(folder, "sales.xlsx");
        SalesExcel.Save(sales, new[] { "Sr", "Bill", "Amount" }, new[] { new[] { "1", "A-12", "250" }, new[] { "2", "A-13", "90" } }, "Sales");
        using (var book = new XLWorkbook(sales))
        {
            var sheet = book.Worksheet("Sales");
            // Row 1 holds the bold header, so row 3 is the second record, "A-13" and "90".
            Assert.Equal(("Bill", "A-13", "90"), (sheet.Cell(1, 2).GetString(), sheet.Cell(3, 2).GetString(), sheet.Cell(3, 3).GetString()));
            Assert.True(sheet.Cell(1, 1).Style.Font.Bold);
        }

        var menu = new MenuResponse();
        menu.Categories.Add(new MenuCategoryDto { Id = "drinks", DbId = 3, Name = "Beverages" });
        menu.Items.Add(new MenuItemDto { Name = "Lassi", Cat = "drinks", Price = 70m, Code = 12, Active = false,
            Variants = { new MenuVariantDto { Name = "Large", Price = 90m } } });
        var version = Path.Combine(folder, "menu-v3.xlsx");
        MenuVersionExcel.Write(menu, version);
        using (var book = new XLWorkbook(version))
        {
            var row = book.Worksheet("Menu").Row(2);
            // Row 2 reads category name, code, name, price, the variant as "Large 90" and "Off"
            // for the inactive item.
            Assert.Equal(new[] { "Beverages", "12", "Lassi", "70", "Large 90", "Off" },
                Enumerable.Range(1, 6).Select(c => row.Cell(c).GetString()));
        }
    }
}

using ClosedXML.Excel;

namespace evvoVik;

/// <summary>Writes a table of text as one Excel sheet: a bold header row, then the rows.</summary>
public static class SalesExcel
{
    public static void Save(string path, IReadOnlyList<string> headers, IEnumerable<string[]> rows, string sheetName)
    {
        using var book = new XLWorkbook();
        var sheet = book.Worksheets.Add(sheetName);
        for (var c = 0; c < headers.Count; c++)
            sheet.Cell(1, c + 1).Value = headers[c];
        sheet.Row(1).Style.Font.Bold = true;
        var r = 2;
        foreach (var row in rows)
        {
            for (var c = 0; c < row.Length; c++)
                sheet.Cell(r, c + 1).Value = row[c];
            r++;
        }
        sheet.Columns().AdjustToContents();
        book.SaveAs(path);
    }
}

/*
 * Keeps per-table QR images as PNG files in a qr folder under the data root, with an index.json
 * that lists them as a Book of entries. Read and Write round-trip that index, SavePng names each
 * image by section and table, and ImagePath resolves an entry's stored name to a full path.
 */
using System.IO;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace evvoVik.Data;

public static class QrOrderFiles
{
    /// <summary>
    /// Snake_case names and skipped nulls fix the on-disk index format, so Read and Write must
    /// share these options.
    /// </summary>
    private static readonly JsonSerializerOptions Json = new()
    {
        PropertyNamingPolicy = JsonNamingPolicy.SnakeCaseLower,
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
    };

    public static string Folder()
    {
        var dir = Path.Combine(AppPaths.DataRoot(), "qr");
        Directory.CreateDirectory(dir);
        return dir;
    }

    public static Book Read()
    {
        var path = IndexPath();
        // A missing or unparseable index yields a fresh Book, with On true and no rows, instead of
        // an error.
        if (!File.Exists(path)) return new Book();
        try
        {
            return JsonSerializer.Deserialize<Book>(File.ReadAllText(path), Json) ?? new Book();
        }
        catch { return new Book(); }
    }

    public static void Write(Book book)
    {
        File.WriteAllText(IndexPath(), JsonSerializer.Serialize(book, Json));
    }

    public static string ImagePath(Entry entry)
    {
        // An entry with no file name maps to an empty string rather than to the folder itself.
        if (string.IsNullOrWhiteSpace(entry.File)) return "";
        return Path.Combine(Folder(), entry.File);
    }

    public static string SavePng(string section, int tableNo, byte[] png)
    {
        var name = FileName(section, tableNo);
        File.WriteAllBytes(Path.Combine(Folder(), name), png);
        return name;
    }

    public static string FileName(string section, int tableNo)
    {
        // Each character that is not a letter or digit becomes a hyphen, edge hyphens are trimmed
        // and the result is cut to 40 chars, so "Main Hall/2" with table 5 gives
        // "Main-Hall-2-5.png", and a repeat save overwrites it.
        var safe = new string((section ?? "")
            .Select(ch => char.IsLetterOrDigit(ch) ? ch : '-')
            .ToArray()).Trim('-');
        if (safe.Length > 40) safe = safe[..40];
        if (safe.Length == 0) safe = "table";
        return $"{safe}-{tableNo.ToString(System.Globalization.CultureInfo.InvariantCulture)}.png";
    }

    private static string IndexPath() => Path.Combine(Folder(), "index.json");

    public sealed class Book
    {
        public bool On { get; set; } = true;
        public List<Entry> Rows { get; set; } = new();
    }

    public sealed class Entry
    {
        public string Section { get; set; } = "";
        public int TableNo { get; set; }
        public string PublicCode { get; set; } = "";
        public string Url { get; set; } = "";
        public string File { get; set; } = "";
        public bool Synced { get; set; }
    }
}

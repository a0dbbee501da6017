/*
 * Declares the data shapes behind the QR ordering settings. QrOrderLine is one display row per
 * table code. QrOrderBoard, QrOrderPool and QrOrderCode map JSON whose snake_case keys are bound
 * through JsonPropertyName.
 */
using System.Collections;
using System.Net.Http;
using System.Net.Http.Json;
using System.Net.Sockets;
using System.Linq;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Animation;
using evvoVik.Data;
using evvoVik.Models;
using Microsoft.Win32;
using QRCoder;

namespace evvoVik.Views;

public partial class SettingsView : UserControl
{
    private sealed class QrOrderLine
    {
        public int Sr { get; set; }
        public int TableNo { get; set; }
        public string TableText { get; set; } = "";
        public string Section { get; set; } = "";
        public bool Synced { get; set; }
        /// <summary>
        /// This is derived from Synced and has no setter, so it reflects the flag on every read,
        /// and only Synced is ever changed.
        /// </summary>
        public string SyncStatus => Synced ? "synced" : "unsynced";
        public string PublicCode { get; set; } = "";
        public string Url { get; set; } = "";
        public string ImagePath { get; set; } = "";
        public ImageSource? Qr { get; set; }
    }

    /// <summary>
    /// Saved and Available are nullable, so a payload that lacks either key leaves it null rather
    /// than empty.
    /// </summary>
    private sealed class QrOrderBoard
    {
        [JsonPropertyName("on")]
        public bool On { get; set; }

        [JsonPropertyName("saved")]
        public List<QrOrderCode>? Saved { get; set; }

        [JsonPropertyName("available")]
        public List<QrOrderCode>? Available { get; set; }
    }

    /// <summary>
    /// It carries the same Available list shape as the board, without the on flag or the saved
    /// codes.
    /// </summary>
    private sealed class QrOrderPool
    {
        [JsonPropertyName("available")]
        public List<QrOrderCode>? Available { get; set; }
    }

    /// <summary>
    /// One table code as the JSON carries it. A missing section_name stays null, while a missing
    /// public_code or url stays an empty string.
    /// </summary>
    private sealed class QrOrderCode
    {
        [JsonPropertyName("table_no")]
        public int TableNo { get; set; }
        [JsonPropertyName("section_name")]
        public string? SectionName { get; set; }
        [JsonPropertyName("public_code")]
        public string PublicCode { get; set; } = "";
        [JsonPropertyName("url")]
        public string Url { get; set; } = "";
    }
}

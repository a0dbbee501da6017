/*
 * Manages the settings page's per-table QR ordering codes. It builds one row per numbered table on
 * the POS floor, attaches codes from a locally stored book or from the server, draws each QR image
 * and caches it as a PNG file, and writes the state back to the book. LoadQrOrderAsync paints the
 * local book first and goes to the server unless every row is already synced. _qrOrderReady is
 * cleared while code sets the switch, so QrOrderSwitch_Changed does not post a change the user
 * never made. The grid also routes wheel scrolling and exports rows to PDF.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using evvoVik.Bridge;
using evvoVik.Connectivity;
using evvoVik.Data;
using evvoVik.Models;
using Microsoft.Win32;

namespace evvoVik.Views
{
    public partial class SettingsView
    {
        /// <summary>
        /// While false, QrOrderSwitch_Changed returns at once, so setting IsChecked from code does
        /// not post a save.
        /// </summary>
        private bool _qrOrderReady;

        private async Task LoadQrOrderAsync()
        {
            if (QrOrderNote != null) QrOrderNote.Text = "";

            // The cached rows are painted before any network call, so the grid shows stored codes
            // even if the server is slow or fails.
            QrOrderFiles.Book book = QrOrderFiles.Read();
            List<QrOrderLine> rows = RowsFromBook(book);
            PaintQrRows(rows);
            _qrOrderReady = false;
            if (QrOrderSwitch != null) QrOrderSwitch.IsChecked = book.On;
            _qrOrderReady = true;
            // Stops here only when there is at least one row and all are synced; an empty floor
            // still goes on to the server.
            if (rows.Count > 0 && rows.All(row => row.Synced)) return;

            try
            {
                // Only when the book has no entries at all are rows rebuilt from the server's
                // board; MarkStored then finds no stored entry, so each row ends unsynced with no
                // image path.
                if (book.Rows.Count == 0)
                {
                    QrOrderBoard online =
                        await ApiClient.Current.GetAsync<QrOrderBoard>(
                            "/qr/order-board").ConfigureAwait(true);
                    rows = BuildQrOrderRows(online);
                    MarkStored(rows, book);
                    _qrOrderReady = false;
                    if (QrOrderSwitch != null)
                        QrOrderSwitch.IsChecked = online.On;
                    _qrOrderReady = true;
                    // Updated in memory so the check below uses the server's on/off value.
                    book.On = online.On;
                }
                // Rows still unsynced here may already hold a code without a cached image;
                // FillOpenQrRows gives codes only to rows whose code is blank.
                List<QrOrderLine> missing =
                    rows.Where(row => !row.Synced).ToList();
                if (missing.Count > 0)
                {
                    // Asks for as many spare codes as there are unsynced rows, e.g. three unsynced
                    // tables send count = 3.
                    QrOrderPool pool =
                        await ApiClient.Current.PostAsync<QrOrderPool>(
                            "/qr/order-board/pool",
                            new { count = missing.Count }).ConfigureAwait(true);
                    FillOpenQrRows(missing, pool.Available);
                }
                // Painting creates PNG files for rows that have a URL but no image, which sets
                // their ImagePath before the sync check below.
                PaintQrRows(rows);
                if (book.On)
                {
                    // With ordering on, only newly coded unsynced rows are posted; replaceGrid is
                    // false, so the reply does not rebuild the grid or the book.
                    List<QrOrderLine> unsaved =
                        rows.Where(row => !row.Synced &&
                            !string.IsNullOrWhiteSpace(row.PublicCode))
                            .ToList();
                    if (unsaved.Count > 0)
                        await SaveQrOrderAsync(true, unsaved, false).ConfigureAwait(true);
                }
                // A row counts as synced once it has both a code and an image path, whether or not
                // it was posted above.
                foreach (QrOrderLine row in rows)
                {
                    if (!string.IsNullOrWhiteSpace(row.PublicCode) &&
                        !string.IsNullOrWhiteSpace(row.ImagePath))
                        row.Synced = true;
                }
                RememberQr(rows, book.On);
                PaintQrRows(rows);
            }
            catch (System.Exception ex)
            {
                // Re-enables the switch handler even if the failure came while the flag was
                // cleared.
                _qrOrderReady = true;
                PaintQrRows(rows);
                if (QrOrderNote != null)
                    QrOrderNote.Text = string.IsNullOrWhiteSpace(ex.Message)
                        ? Loc.T("data_import_failed") : ex.Message;
            }
        }

        /// <summary>
        /// Turns synced book entries that have a code into saved codes and builds rows against the
        /// current floor, so tables no longer on the floor drop out and new tables get blank rows.
        /// MarkStored then re-attaches image paths and marks a row unsynced when its PNG file is
        /// missing.
        /// </summary>
        private static List<QrOrderLine> RowsFromBook(QrOrderFiles.Book book)
        {
            List<QrOrderCode> saved = book.Rows
                .Where(row => row.Synced &&
                    !string.IsNullOrWhiteSpace(row.PublicCode))
                .Select(row => new QrOrderCode
                {
                    PublicCode = row.PublicCode,
                    TableNo = row.TableNo,
                    SectionName = row.Section,
                    Url = row.Url,
                })
                .ToList();
            List<QrOrderLine> built = BuildQrOrderRows(new QrOrderBoard
            {
                On = book.On,
                Saved = saved,
            });
            MarkStored(built, book);
            return built;
        }

        private static void MarkStored(List<QrOrderLine> rows, QrOrderFiles.Book book)
        {
            foreach (QrOrderLine row in rows)
            {
                // Matches on table number and on the stored section, trimmed and compared
                // case-insensitively; row sections are already trimmed by BuildQrOrderRows. With
                // duplicate entries, the first one wins.
                QrOrderFiles.Entry stored = book.Rows.FirstOrDefault(item =>
                    item.TableNo == row.TableNo &&
                    string.Equals((item.Section ?? "").Trim(), row.Section,
                        System.StringComparison.OrdinalIgnoreCase));
                string path = stored == null
                    ? "" : QrOrderFiles.ImagePath(stored);
                // Any gap in the stored entry, or a PNG file that no longer exists, clears the
                // row's image path so PaintQrRows will draw the image again.
                if (stored == null || !stored.Synced ||
                    string.IsNullOrWhiteSpace(stored.PublicCode) ||
                    string.IsNullOrWhiteSpace(path) || !File.Exists(path))
                {
                    row.Synced = false;
                    row.ImagePath = "";
                    continue;
                }
                row.PublicCode = stored.PublicCode;
                row.Url = stored.Url;
                row.ImagePath = path;
                row.Synced = true;
            }
        }

        /// <summary>
        /// Replaces the whole book with the given rows, so entries for tables not in the list are
        /// dropped.
        /// </summary>
        private static void RememberQr(IReadOnlyList<QrOrderLine> rows, bool on)
        {
            QrOrderFiles.Book book = new QrOrderFiles.Book { On = on };
            foreach (QrOrderLine row in rows)
            {
                if (row.TableNo <= 0) continue;
                // Only the file name is stored, and an entry is saved as synced only when it has
                // one.
                string file = row.Synced && !string.IsNullOrWhiteSpace(row.ImagePath)
                    ? Path.GetFileName(row.ImagePath) : "";
                book.Rows.Add(new QrOrderFiles.Entry
                {
                    Section = row.Section,
                    TableNo = row.TableNo,
                    PublicCode = row.PublicCode,
                    Url = row.Url,
                    Synced = row.Synced && !string.IsNullOrWhiteSpace(file),
                    File = file,
                });
            }
            QrOrderFiles.Write(book);
        }

        private async void QrOrderSwitch_Changed(object sender,
                                                 RoutedEventArgs e)
        {
            // The handler is async void, so every exception is caught below rather than allowed to
            // escape.
            if (!_qrOrderReady || _binding) return;
            bool on = QrOrderSwitch?.IsChecked == true;
            try
            {
                // Posts the rows now shown in the grid, or an empty list if the grid has no rows
                // bound.
                await SaveQrOrderAsync(on,
                    (QrOrderGrid?.ItemsSource as IEnumerable<QrOrderLine>)
                        ?.ToList() ?? new List<QrOrderLine>());
                if (QrOrderNote != null) QrOrderNote.Text = "";
            }
            catch (System.Exception ex)
            {
                if (QrOrderNote != null)
                {
                    QrOrderNote.Text = string.IsNullOrWhiteSpace(ex.Message)
                        ? Loc.T("data_import_failed") : ex.Message;
                }
            }
        }

        private async Task SaveQrOrderAsync(bool on,
                                            IReadOnlyList<QrOrderLine> rows,
                                            bool replaceGrid = true)
        {
            // Only rows with a positive table number and a code go into the saved list.
            var body = new
            {
                on,
                saved = rows.Where(row => row.TableNo > 0 &&
                    !string.IsNullOrWhiteSpace(row.PublicCode))
                    .Select(row => new
                    {
                        tableNo = row.TableNo,
                        section = row.Section,
                        publicCode = row.PublicCode,
                    }).ToList(),
            };
            QrOrderBoard board = await ApiClient.Current.PostAsync<QrOrderBoard>(
                "/qr/order-board", body).ConfigureAwait(true);
            // Turning off changes only the book's On flag; the stored entries and the grid stay as
            // they are.
            if (!on)
            {
                QrOrderFiles.Book off = QrOrderFiles.Read();
                off.On = false;
                QrOrderFiles.Write(off);
                return;
            }
            if (!replaceGrid) return;
            // The server reply is mapped onto the floor again, and every row with a code is marked
            // synced; painting then supplies the image path that RememberQr needs to store the
            // entry as synced.
            List<QrOrderLine> saved = BuildQrOrderRows(board);
            foreach (QrOrderLine row in saved)
            {
                if (!string.IsNullOrWhiteSpace(row.PublicCode))
                    row.Synced = true;
            }
            PaintQrRows(saved);
            RememberQr(saved, on);
        }

        private void PaintQrRows(IReadOnlyList<QrOrderLine> rows)
        {
            foreach (QrOrderLine row in rows)
            {
                // A cached PNG is used as-is; a new image is made only from the URL when no cached
                // file exists, and rows with neither are left without an image.
                if (!string.IsNullOrWhiteSpace(row.ImagePath) && File.Exists(row.ImagePath))
                {
                    row.Qr = LoadQrPng(File.ReadAllBytes(row.ImagePath));
                    continue;
                }
                if (string.IsNullOrWhiteSpace(row.Url)) continue;
                byte[] png = WaiterPairingQr.PngBytes(row.Url, 12);
                string file = QrOrderFiles.SavePng(row.Section, row.TableNo, png);
                // Keeps the full path in memory; RememberQr later keeps only its file name.
                row.ImagePath = Path.Combine(QrOrderFiles.Folder(), file);
                row.Qr = LoadQrPng(png);
            }
            if (QrOrderGrid != null)
                QrOrderGrid.ItemsSource = rows.ToList();
        }

        private static BitmapImage LoadQrPng(byte[] bytes)
        {
            BitmapImage image = new BitmapImage();
            using (MemoryStream stream = new MemoryStream(bytes))
            {
                image.BeginInit();
                // OnLoad decodes the pixels during EndInit, so the stream can be disposed when the
                // using block ends; Freeze makes the image read-only and usable from other
                // threads.
                image.CacheOption = BitmapCacheOption.OnLoad;
                image.StreamSource = stream;
                image.EndInit();
                image.Freeze();
                return image;
            }
        }

        // Build rows from the POS floor so the page and PDF cannot drift.
        private static List<QrOrderLine> BuildQrOrderRows(QrOrderBoard board)
        {
            var rooms = PosStore.Current.Rooms;
            // Seats follow room order, with tables sorted by number inside each room; tables
            // numbered zero or below are skipped, and a null room name becomes "".
            var seats = new List<(string Section, int TableNo)>();
            foreach (RoomSection room in rooms)
                foreach (FloorTable table in room.Tables.OrderBy(item => item.Number))
                    if (table.Number > 0)
                        seats.Add((room.Name?.Trim() ?? "", table.Number));
            List<QrOrderCode> saved = board.Saved ?? new List<QrOrderCode>();
            // Spare codes with a blank code are dropped before queueing.
            Queue<QrOrderCode> available = new Queue<QrOrderCode>(
                (board.Available ?? new List<QrOrderCode>())
                    .Where(code => !string.IsNullOrWhiteSpace(code.PublicCode)));
            List<QrOrderLine> rows = new List<QrOrderLine>();
            int number = 1;
            foreach ((string Section, int TableNo) seat in seats)
            {
                // A seat keeps its saved code when one matches; otherwise it takes the next spare.
                // Example: tables 1 and 2, saved code for table 1, spares [X]: table 1 keeps its
                // code, table 2 gets X, and a third table would stay blank.
                QrOrderCode code = saved.FirstOrDefault(item =>
                    item.TableNo == seat.TableNo &&
                    string.Equals((item.SectionName ?? "").Trim(), seat.Section,
                        System.StringComparison.OrdinalIgnoreCase));
                if (code == null)
                    code = available.Count > 0 ? available.Dequeue() : null;
                rows.Add(new QrOrderLine
                {
                    Sr = number++,
                    Section = seat.Section,
                    TableNo = seat.TableNo,
                    TableText = rooms.Count > 1 && seat.Section.Length > 0
                        ? seat.Section + " Table " + seat.TableNo
                        : "Table " + seat.TableNo,
                    PublicCode = code?.PublicCode ?? "",
                    Url = code?.Url ?? "",
                });
            }
            return rows;
        }

        // Give new seats the codes not printed elsewhere on this account.
        private static void FillOpenQrRows(List<QrOrderLine> rows,
            List<QrOrderCode> available)
        {
            // Blank codes and codes already held by any row in this list are removed from the
            // queue, compared case-insensitively.
            Queue<QrOrderCode> queue = new Queue<QrOrderCode>(
                (available ?? new List<QrOrderCode>())
                    .Where(code => !string.IsNullOrWhiteSpace(code.PublicCode))
                    .Where(code => rows.All(row => !string.Equals(row.PublicCode,
                        code.PublicCode, System.StringComparison.OrdinalIgnoreCase))));
            foreach (QrOrderLine row in rows)
            {
                // Rows that already have a code keep it, and once the queue is empty the remaining
                // rows stay blank.
                if (!string.IsNullOrWhiteSpace(row.PublicCode) ||
                    queue.Count == 0)
                    continue;
                QrOrderCode code = queue.Dequeue();
                row.PublicCode = code.PublicCode;
                row.Url = code.Url;
            }
        }

        private void QrOrderGrid_PreviewMouseWheel(object sender,
            System.Windows.Input.MouseWheelEventArgs e)
        {
            if (sender is System.Windows.DependencyObject source)
            {
                // The first ScrollViewer inside the grid scrolls by the wheel delta, clamped to
                // its range.
                ScrollViewer inner = FindQrScroll(source);
                if (inner != null && inner.ScrollableHeight > 0)
                {
                    double value = inner.VerticalOffset - e.Delta;
                    if (value < 0) value = 0;
                    if (value > inner.ScrollableHeight)
                        value = inner.ScrollableHeight;
                    // A move under half a unit means the inner list is already at its edge.
                    // Example: offset 0 with the wheel turned up leaves value 0, so the wheel
                    // falls through to SettingsBody and the page keeps scrolling.
                    if (System.Math.Abs(value - inner.VerticalOffset) >= 0.5)
                    {
                        inner.ScrollToVerticalOffset(value);
                        e.Handled = true;
                        return;
                    }
                }
            }
            if (SettingsBody == null || SettingsBody.ScrollableHeight <= 0)
                return;
            // Turning the wheel up gives a positive delta, so subtracting it moves toward the top;
            // the result is clamped to 0 and ScrollableHeight.
            double next = SettingsBody.VerticalOffset - e.Delta;
            if (next < 0) next = 0;
            if (next > SettingsBody.ScrollableHeight)
                next = SettingsBody.ScrollableHeight;
            SettingsBody.ScrollToVerticalOffset(next);
            e.Handled = true;
        }

        private static ScrollViewer FindQrScroll(System.Windows.DependencyObject root)
        {
            // Depth-first search that checks the element itself first and returns the first match
            // in child order, or null.
            if (root is ScrollViewer viewer) return viewer;
            int count = System.Windows.Media.VisualTreeHelper
                .GetChildrenCount(root);
            for (int i = 0; i < count; i++)
            {
                ScrollViewer found = FindQrScroll(System.Windows.Media
                    .VisualTreeHelper.GetChild(root, i));
                if (found != null) return found;
            }
            return null;
        }

        private void QrDownloadPdf_Click(object sender, RoutedEventArgs e)
        {
            List<QrOrderLine> rows = ReadyQrRows();
            // With no rows to export, no dialog is shown.
            if (rows.Count == 0) return;
            SaveFileDialog dialog = new SaveFileDialog
            {
                Filter = "PDF (*.pdf)|*.pdf",
                FileName = "Evvovik-QR.pdf",
            };
            if (dialog.ShowDialog() != true) return;
            try
            {
                // The PDF is built from each row's label and URL and written as one file; a failed
                // write shows its message in the note.
                File.WriteAllBytes(dialog.FileName, QrOrderSheet.Pdf(
                    OutletTitle(), rows.Select(row => (
                        row.TableText, row.Url)).ToList()));
            }
            catch (System.Exception ex)
            {
                if (QrOrderNote != null)
                {
                    QrOrderNote.Text = ex.Message;
                }
            }
        }
    }
}

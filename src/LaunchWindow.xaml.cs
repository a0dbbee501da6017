/*
 * Runs the sign-in screen shown at startup, which handles either an email-and-password login or a
 * four-digit start PIN, and in biller mode a user login that may ask for a follow-up PIN. The
 * `_mode` field decides which panels show, which keys count and what Enter submits. `SetMode`
 * resets the entry state and redraws, and `TypeKey` is shared by the on-screen keypad and the
 * physical keyboard. A successful login, PIN unlock or biller switch goes through `OpenMain`,
 * which sets `_openedMain` before closing. The closing and closed handlers read that flag to
 * decide whether to ask for confirmation, reopen the main window or quit.
 */
using System;
using System.ComponentModel;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using evvoVik.Bridge;
using evvoVik.Data;
using evvoVik.Models;
using evvoVik.Views;

namespace evvoVik;

public partial class LaunchWindow : Window
{
    protected override void OnSourceInitialized(EventArgs e)
    {
        WindowWorkArea.OpenMaximized(this);
        base.OnSourceInitialized(e);
    }

    /// <summary>
    /// Idle hides the entry panel, Code shows the email and password boxes, and Passcode shows the
    /// PIN display and keypad.
    /// </summary>
    private enum EntryMode { Idle, Code, Passcode }

    /// <summary>
    /// `_entry` holds only the typed PIN digits. In Code mode the text lives in `EmailBox` and
    /// `OwnerPass` instead.
    /// </summary>
    private EntryMode _mode = EntryMode.Code;
    private string _entry = "";
    private readonly bool _askPin;
    private readonly bool _biller;
    private bool _unlocked;
    /// <summary>
    /// These hold biller credentials once the server has asked for a user PIN, so that
    /// `SubmitPasscode` can resend them with the PIN.
    /// </summary>
    private string _billerUser = "";
    private string _billerPass = "";
    private bool _syncing;
    /// <summary>
    /// This is set by `OpenMain` before it calls `Close`, so the Closing and Closed handlers can
    /// tell a hand-off to the main window from the user closing.
    /// </summary>
    private bool _openedMain;

    public LaunchWindow(string? hint = null, bool askPin = false, bool biller = false)
    {
        InitializeComponent();
        _askPin = askPin;
        _biller = biller;

        BrandLogo.Source = LogoForBar(AppImages.LogoDark);
        PcImage.Source = AppImages.PcMain;

        if (!string.IsNullOrWhiteSpace(hint))
            EntryError.Text = hint;
        if (_biller && LoginIdLabel != null)
            LoginIdLabel.Text = Loc.T("login_user");

        Closing += LaunchWindow_Closing;
        // In biller mode, closing without a successful sign-in opens a fresh main window rather
        // than ending the app. Otherwise the app quits if no other window is left.
        Closed += (_, _) =>
        {
            if (_biller && !_openedMain)
            {
                var main = new MainWindow();
                Application.Current.MainWindow = main;
                main.Show();
                return;
            }
            App.QuitIfLastWindow(this);
        };

        Loaded += (_, _) =>
        {
            PaintBar();
            HelpPhone.Text = Loc.T("support_phone");
            if (_biller && LoginIdLabel != null) LoginIdLabel.Text = Loc.T("login_user");
            // The PIN screen is shown only when the caller asked for it and a start PIN is stored.
            // If either is false, the window opens on the login fields.
            _unlocked = !_askPin || !SqliteStore.Current.HasStartPin();
            if (!_unlocked) SetMode(EntryMode.Passcode);
            else SetMode(EntryMode.Code);
        };
    }

    /// <summary>
    /// Re-renders the logo as a frozen premultiplied BGRA bitmap at 96 DPI, so it draws at its
    /// pixel size. For example, a 200×50 logo gives a stride of 800 and a 40,000-byte buffer. A
    /// source that is not a bitmap is returned unchanged.
    /// </summary>
    private static ImageSource LogoForBar(ImageSource source)
    {
        if (source is not System.Windows.Media.Imaging.BitmapSource src)
            return source;
        var bgra = new System.Windows.Media.Imaging.FormatConvertedBitmap(
            src, PixelFormats.Pbgra32, null, 0);
        int width = bgra.PixelWidth, height = bgra.PixelHeight;
        int stride = width * 4;
        var bytes = new byte[stride * height];
        bgra.CopyPixels(bytes, stride, 0);
        var output = System.Windows.Media.Imaging.BitmapSource.Create(
            width, height, 96, 96, PixelFormats.Pbgra32, null, bytes, stride);
        output.Freeze();
        return output;
    }

    private void PaintBar()
    {
        // The bar title prefers the outlet name, then the outlet code, then a login prompt. A name
        // or code is used only when a code resolves or a restaurant is claimed.
        var code = (PosStore.Current.ResolvedOutletCode() ?? "").Trim();
        var name = (AppSettings.OutletName ?? "").Trim();
        if (string.IsNullOrWhiteSpace(name))
            name = SqliteStore.Current.GetKv("outlet_name")?.Trim() ?? "";
        var claimed = !string.IsNullOrWhiteSpace(code) || SqliteStore.Current.HasClaimedRestaurant;
        // This one fixed outlet name, in any letter case, is treated as no name, so the bar falls
        // back to the code or the prompt.
        if (string.Equals(name, "Spice Route Kitchen", StringComparison.OrdinalIgnoreCase))
            name = "";
        if (claimed && !string.IsNullOrWhiteSpace(name))
            BarTitle.Text = name;
        else if (claimed && !string.IsNullOrWhiteSpace(code))
            BarTitle.Text = code;
        else
            BarTitle.Text = Loc.T("please_login_code");
    }

    private void SetMode(EntryMode mode)
    {
        _mode = mode;
        _entry = "";
        EntryError.Text = "";
        // `_syncing` is true only while the two boxes are being cleared.
        _syncing = true;
        if (EmailBox != null) EmailBox.Text = "";
        if (OwnerPass != null) OwnerPass.Password = "";
        _syncing = false;

        var showCode = mode == EntryMode.Code;
        var showPin = mode == EntryMode.Passcode;

        EntryPanel.Visibility = mode == EntryMode.Idle ? Visibility.Collapsed : Visibility.Visible;
        CodePanel.Visibility = showCode ? Visibility.Visible : Visibility.Collapsed;
        PinHead.Visibility = showPin ? Visibility.Visible : Visibility.Collapsed;
        PinDisplay.Visibility = showPin ? Visibility.Visible : Visibility.Collapsed;
        Keypad.Visibility = showPin ? Visibility.Visible : Visibility.Collapsed;

        PaintEntry();
        PaintSide(LoginBtn, mode == EntryMode.Code);
        PaintSide(PasscodeBtn, mode == EntryMode.Passcode);
        if (mode == EntryMode.Code) EmailBox?.Focus();
    }

    private void PaintEntry()
    {
        // When nothing is typed, a grey 14pt prompt is shown. Typed input is dark and 18pt, and a
        // PIN is masked one dot per digit, so "12" shows as "●●".
        if (_entry.Length == 0)
        {
            EntryText.Text = _mode == EntryMode.Passcode
                ? Loc.T("start_pin_title")
                : Loc.T("enter_restaurant_code");
            EntryText.Foreground = new SolidColorBrush(Color.FromRgb(156, 163, 175));
            EntryText.FontSize = 14;
            return;
        }
        EntryText.FontSize = 18;
        EntryText.Foreground = new SolidColorBrush(Color.FromRgb(17, 24, 39));
        EntryText.Text = _mode == EntryMode.Passcode ? new string('●', _entry.Length) : _entry;
    }

    private static void PaintSide(Button button, bool on)
    {
        // The side buttons mark the active mode through Tag ("active" or null), and their
        // background is reset to white.
        button.Tag = on ? "active" : null;
        button.Background = Brushes.White;
    }

    private void Key_Click(object sender, RoutedEventArgs e)
    {
        // Keypad buttons carry their key in Tag: "c" clears, "b" deletes the last character, and
        // anything else is typed.
        if (sender is Button b && b.Tag is string k) TypeKey(k);
    }

    private void TypeKey(string key)
    {
        if (_mode == EntryMode.Idle) return;
        if (_mode == EntryMode.Code)
        {
            // In Code mode, keys go to the password box only while it has keyboard focus.
            // Otherwise they go to the email box.
            if (OwnerPass != null && OwnerPass.IsKeyboardFocusWithin)
                EditSecret(OwnerPass, key);
            else if (EmailBox != null)
                EditBox(EmailBox, key);
            EntryError.Text = "";
            return;
        }
        // PIN input is capped at four digits, and anything other than a digit is ignored. For
        // example, "123" plus "4" gives "1234", and a further "5" is dropped.
        if (key == "c") _entry = "";
        else if (key == "b") { if (_entry.Length > 0) _entry = _entry[..^1]; }
        else if (_mode == EntryMode.Passcode && _entry.Length < 4 && key.Length == 1 && char.IsDigit(key[0]))
            _entry += key;
        EntryError.Text = "";
        PaintEntry();
    }

    private static void EditBox(TextBox box, string key)
    {
        var current = box.Text ?? "";
        if (key == "c") current = "";
        else if (key == "b") current = current.Length == 0 ? "" : current[..^1];
        else current += key;
        box.Text = current;
        // The caret is moved to the end so typing continues after the newly set text.
        box.CaretIndex = current.Length;
    }

    private static void EditSecret(PasswordBox box, string key)
    {
        var current = box.Password ?? "";
        if (key == "c") current = "";
        else if (key == "b") current = current.Length == 0 ? "" : current[..^1];
        else current += key;
        box.Password = current;
    }

    private void Window_PreviewKeyDown(object sender, KeyEventArgs e)
    {
        // In Code mode the text boxes handle their own typing, and only Enter is intercepted to
        // submit.
        if (_mode == EntryMode.Code)
        {
            if (e.Key == Key.Return)
            {
                SubmitLogin();
                e.Handled = true;
            }
            return;
        }
        if (e.Key == Key.Back) { TypeKey("b"); e.Handled = true; return; }
        if (e.Key == Key.Return)
        {
            if (_mode == EntryMode.Passcode) SubmitPasscode();
            else if (_mode == EntryMode.Code) SubmitLogin();
            e.Handled = true;
            return;
        }
        if (_mode == EntryMode.Code) return;
        if (e.Key == Key.Escape) { TypeKey("c"); e.Handled = true; return; }
        // KeyToChar also returns letters, but TypeKey appends only digits to a PIN. In Idle mode,
        // a mapped key first switches to Code mode.
        var digit = KeyToChar(e.Key);
        if (digit.Length == 1)
        {
            if (_mode == EntryMode.Idle) SetMode(EntryMode.Code);
            TypeKey(digit);
            e.Handled = true;
        }
    }

    private void Code_Click(object sender, RoutedEventArgs e) => Login_Click(sender, e);

    private static string KeyToChar(Key key)
    {
        if (key is >= Key.D0 and <= Key.D9) return ((char)('0' + (key - Key.D0))).ToString();
        if (key is >= Key.NumPad0 and <= Key.NumPad9) return ((char)('0' + (key - Key.NumPad0))).ToString();
        if (key is >= Key.A and <= Key.Z) return ((char)('A' + (key - Key.A))).ToString();
        return "";
    }

    private void Login_Click(object sender, RoutedEventArgs e)
    {
        SetMode(EntryMode.Code);
    }

    private void SubmitLogin_Click(object sender, RoutedEventArgs e) => SubmitLogin();

    private void Passcode_Click(object sender, RoutedEventArgs e)
    {
        // The first click switches to PIN entry, but only if a start PIN exists. A click while
        // already in PIN mode submits.
        if (_mode != EntryMode.Passcode)
        {
            if (!SqliteStore.Current.HasStartPin())
            {
                EntryError.Text = Loc.T("start_lock_sub");
                return;
            }
            SetMode(EntryMode.Passcode);
            return;
        }
        SubmitPasscode();
    }

    private void SubmitPasscode()
    {
        // A pending biller login, with credentials kept from the PIN request, sends the typed
        // digits as its user PIN instead of checking the start PIN.
        if (_biller && _billerUser.Length > 0)
        {
            SubmitBiller(_entry);
            return;
        }
        if (_entry.Length != 4 || !SqliteStore.Current.CheckStartPin(_entry))
        {
            EntryError.Text = Loc.T("start_pin_bad");
            return;
        }
        EntryError.Text = "";
        _unlocked = true;
        // After the start PIN passes, a restorable session goes straight to the main window.
        // Otherwise the window returns to the login fields with a refreshed bar title.
        if (PosAccess.TryRestore())
        {
            OpenMain();
            return;
        }
        PaintBar();
        SetMode(EntryMode.Code);
    }

    /// <summary>
    /// Both submit buttons stay disabled while a login is in flight, and they are re-enabled only
    /// on failure. Success closes the window.
    /// </summary>
    private async void SubmitLogin()
    {
        var email = (EmailBox.Text ?? "").Trim();
        var password = OwnerPass.Password ?? "";
        if (email.Length == 0 || password.Length == 0)
        {
            EntryError.Text = Loc.T("login_failed");
            return;
        }
        LoginBtn.IsEnabled = false;
        SubmitLoginBtn.IsEnabled = false;
        EntryError.Text = "";
        try
        {
            if (_biller)
            {
                SubmitBiller(null, email, password);
                return;
            }
            await PosStore.Current.LoginWithEmailAsync(email, password);
            // The value returned by the backup offer decides whether `OpenMain` skips the
            // background refresh.
            var skipCloudReplace = BackupRestoreWindow.Offer(this);
            OpenMain(skipCloudReplace);
        }
        catch (ApiException ex)
        {
            EntryError.Text = string.IsNullOrWhiteSpace(ex.Message) ? Loc.T("login_failed") : ex.Message;
            LoginBtn.IsEnabled = true;
            SubmitLoginBtn.IsEnabled = true;
        }
        catch (Exception ex)
        {
            EntryError.Text = ex.Message;
            LoginBtn.IsEnabled = true;
            SubmitLoginBtn.IsEnabled = true;
        }
    }

    /// <summary>
    /// Null user and password fall back to the kept biller credentials, which is how the PIN step
    /// resubmits them.
    /// </summary>
    private void SubmitBiller(string? pin, string? user = null, string? password = null)
    {
        user ??= _billerUser;
        password ??= _billerPass;
        try
        {
            PosStore.Current.SwitchToBiller(user, password, pin);
            OpenMain();
        }
        catch (ApiException ex) when (ex.Message == Loc.T("user_pin_required"))
        {
            _billerUser = user;
            _billerPass = password;
            SetMode(EntryMode.Passcode);
            EntryError.Text = Loc.T("user_pin_required");
            LoginBtn.IsEnabled = true;
            SubmitLoginBtn.IsEnabled = true;
        }
        catch (ApiException ex)
        {
            EntryError.Text = string.IsNullOrWhiteSpace(ex.Message) ? Loc.T("login_failed") : ex.Message;
            LoginBtn.IsEnabled = true;
            SubmitLoginBtn.IsEnabled = true;
        }
        catch (Exception ex)
        {
            EntryError.Text = ex.Message;
            LoginBtn.IsEnabled = true;
            SubmitLoginBtn.IsEnabled = true;
        }
    }

    private bool _closeConfirmed;
    private void LaunchWindow_Closing(object? sender, System.ComponentModel.CancelEventArgs e)
    {
        // Confirmation is skipped after a hand-off to the main window, in biller mode, or once
        // already confirmed, so the backup prompt shows at most once.
        if (_openedMain || _biller || _closeConfirmed) return;
        if (!BackupCloseWindow.Allow(this)) { e.Cancel = true; return; }
        _closeConfirmed = true;
    }

    private void OpenMain(bool skipCloudReplace = false)
    {
        _openedMain = true;
        var main = new MainWindow();
        Application.Current.MainWindow = main;
        main.Show();
        // `Close` runs after the main window is shown and `_openedMain` is set, so neither close
        // handler asks for confirmation or opens a second main window.
        Close();
        // The refresh is started without awaiting, and only for a claimed restaurant whose caller
        // did not ask to skip it.
        if (!skipCloudReplace && SqliteStore.Current.HasClaimedRestaurant)
            _ = PosStore.Current.RefreshAsync(full: false, force: true);
    }
}

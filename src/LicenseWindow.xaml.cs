/*
 * Collects name, email and license key, activates the key through the shared license service and
 * shows the outcome. Each text box holds its label as real text until focused, so reads strip that
 * label out. The button and Enter in the key box run the same activation, with inputs disabled
 * while it runs. On success it sets IsActivated and a true dialog result, both of which the app
 * checks.
 */
using System;
using System.Diagnostics;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;

namespace Solnevex;

public partial class LicenseWindow : Window
{
    private const string BuyUrl = "https://checkout.freemius.com/app/PRODUCT_ID/plan/PLAN_ID/";
    private readonly LicenseService _licenseService;
    public bool IsActivated { get; private set; }

    public LicenseWindow(LicenseService licenseService)
    {
        InitializeComponent();
        _licenseService = licenseService;
        SetPlaceholder(FirstNameInput, "First Name");
        SetPlaceholder(LastNameInput, "Last Name");
        SetPlaceholder(EmailInput, "Email");
        SetPlaceholder(LicenseKeyInput, "License Key");
    }

    /// <summary>
    /// The placeholder is the box's actual Text in one brush; focusing clears it and switches to
    /// the input brush, and leaving it empty or whitespace-only restores it.
    /// </summary>
    private static void SetPlaceholder(TextBox textBox, string placeholder)
    {
        textBox.Text = placeholder;
        textBox.Foreground = new SolidColorBrush(
            (Color)ColorConverter.ConvertFromString("#555D75"));

        textBox.GotFocus += (_, _) =>
        {
            if (textBox.Text == placeholder)
            {
                textBox.Text = "";
                textBox.Foreground = new SolidColorBrush(
                    (Color)ColorConverter.ConvertFromString("#E8EAF0"));
            }
        };

        textBox.LostFocus += (_, _) =>
        {
            if (string.IsNullOrWhiteSpace(textBox.Text))
            {
                textBox.Text = placeholder;
                textBox.Foreground = new SolidColorBrush(
                    (Color)ColorConverter.ConvertFromString("#555D75"));
            }
        };
    }

    /// <summary>
    /// Trims, then treats text equal to the label as empty, so typing exactly "Email" also counts
    /// as missing.
    /// </summary>
    private string GetFieldValue(TextBox textBox, string placeholder)
    {
        var val = textBox.Text.Trim();
        return (val == placeholder) ? "" : val;
    }

    private async void ActivateButton_Click(object sender, RoutedEventArgs e)
    {
        await DoActivate();
    }

    private async void LicenseKeyInput_KeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key == Key.Enter)
            await DoActivate();
    }

    /// <summary>
    /// Fields are checked in on-screen order and only the first missing one is reported.
    /// </summary>
    private async Task DoActivate()
    {
        var firstName = GetFieldValue(FirstNameInput, "First Name");
        var lastName = GetFieldValue(LastNameInput, "Last Name");
        var email = GetFieldValue(EmailInput, "Email");
        var licenseKey = GetFieldValue(LicenseKeyInput, "License Key");

        if (string.IsNullOrEmpty(firstName))
        {
            ShowError("Please enter your first name.");
            return;
        }
        if (string.IsNullOrEmpty(lastName))
        {
            ShowError("Please enter your last name.");
            return;
        }
        if (string.IsNullOrEmpty(email))
        {
            ShowError("Please enter your email address.");
            return;
        }
        if (string.IsNullOrEmpty(licenseKey))
        {
            ShowError("Please enter a license key.");
            return;
        }

        // This also disables the key box, so Enter cannot start a second request while one is
        // pending.
        SetLoading(true);
        ErrorText.Visibility = Visibility.Collapsed;
        SuccessText.Visibility = Visibility.Collapsed;

        var (success, errorMessage) = await _licenseService.ActivateAsync(licenseKey, firstName, lastName, email);

        SetLoading(false);

        if (success)
        {
            SuccessText.Visibility = Visibility.Visible;
            // The pause keeps the success text visible; IsActivated is set before DialogResult
            // because setting DialogResult closes the dialog.
            await Task.Delay(800);
            IsActivated = true;
            DialogResult = true;
            Close();
        }
        else
        {
            ShowError(errorMessage);
        }
    }

    private void BuyLicenseButton_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            // Shell execution opens the URL in the default browser; failure to start it is
            // ignored.
            Process.Start(new ProcessStartInfo(BuyUrl) { UseShellExecute = true });
        }
        catch
        {
            // Ignore if browser can't be opened
        }
    }

    private void ShowError(string message)
    {
        ErrorText.Text = message;
        ErrorText.Visibility = Visibility.Visible;
    }

    private void SetLoading(bool loading)
    {
        LoadingText.Visibility = loading ? Visibility.Visible : Visibility.Collapsed;
        ActivateButton.IsEnabled = !loading;
        FirstNameInput.IsEnabled = !loading;
        LastNameInput.IsEnabled = !loading;
        EmailInput.IsEnabled = !loading;
        LicenseKeyInput.IsEnabled = !loading;
    }
}

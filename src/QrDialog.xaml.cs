/*
 * Shows two server URLs, each as text and as a QR code, and keeps a connected-client label current
 * by reading the server's client count every two seconds on a dispatcher timer. The timer ticks on
 * the UI thread, so the label can be set directly, and it is stopped on every close path.
 */
using System;
using System.IO;
using Solnevex.Remote;
using System.Windows;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using QRCoder;

namespace Solnevex;

public partial class QrDialog : Window
{
    private readonly RemoteServer _server;
    private readonly DispatcherTimer _pollTimer;

    public QrDialog(RemoteServer server)
    {
        InitializeComponent();
        _server = server;

        UrlTextIos.Text = server.SolnevexUrl;
        QrImageIos.Source = GenerateQrCode(server.SolnevexUrl);

        UrlTextWeb.Text = server.HttpUrl;
        QrImageWeb.Source = GenerateQrCode(server.HttpUrl);

        // Called once before the timer starts so the label is filled at once rather than after the
        // first two-second tick.
        UpdateClientCount();

        _pollTimer = new DispatcherTimer
        {
            Interval = TimeSpan.FromSeconds(2)
        };
        _pollTimer.Tick += (_, _) => UpdateClientCount();
        _pollTimer.Start();
    }

    private void UpdateClientCount()
    {
        var count = _server.ClientCount;
        // Only exactly 1 takes the singular; for example 3 gives "3 clients connected".
        ClientCountText.Text = count switch
        {
            0 => "No clients connected",
            1 => "1 client connected",
            _ => $"{count} clients connected"
        };
    }

    private static BitmapImage GenerateQrCode(string url)
    {
        using var generator = new QRCodeGenerator();
        var data = generator.CreateQrCode(url, QRCodeGenerator.ECCLevel.M);
        using var pngQr = new PngByteQRCode(data);
        // Each QR module is drawn 8 pixels square, with the quiet-zone border included in the
        // image.
        var pngBytes = pngQr.GetGraphic(
            8,
            new byte[] { 0, 0, 0 },      // black pixels
            new byte[] { 255, 255, 255 },  // white background
            drawQuietZones: true
        );

        var image = new BitmapImage();
        image.BeginInit();
        image.StreamSource = new MemoryStream(pngBytes);
        // OnLoad decodes the whole stream during EndInit, so the image no longer needs the stream;
        // Freeze then makes it read-only and usable from any thread.
        image.CacheOption = BitmapCacheOption.OnLoad;
        image.EndInit();
        image.Freeze();
        return image;
    }

    private void CloseButton_Click(object sender, RoutedEventArgs e)
    {
        _pollTimer.Stop();
        Close();
    }

    protected override void OnClosed(EventArgs e)
    {
        // Covers closing by the title bar or other means; after CloseButton_Click has already
        // stopped the timer, this second Stop has no further effect.
        _pollTimer.Stop();
        base.OnClosed(e);
    }
}

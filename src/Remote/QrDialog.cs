/*
 * Builds a fixed-size dialog in code that shows the remote server's HTTP address as text and as a
 * QR code for a phone to scan. The constructor lays out a title, the address, a 360-pixel image
 * and a button that closes the window, then renders the QR code into the image. The QR bitmap is
 * drawn with System.Drawing, encoded as PNG in memory, and reloaded as a frozen WPF BitmapImage.
 */
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using QRCoder;

namespace Solnevex.Remote
{
    public sealed partial class QrDialog : Window
    {
        public QrDialog(RemoteServer server)
        {
            Width = 520;
            Height = 620;
            ResizeMode = ResizeMode.NoResize;
            // Centres the dialog over its Owner, which the main window sets before calling
            // ShowDialog.
            WindowStartupLocation = WindowStartupLocation.CenterOwner;

            var panel = new StackPanel
            {
                Margin = new Thickness(20),
                HorizontalAlignment = System.Windows.HorizontalAlignment.Center,
                VerticalAlignment = System.Windows.VerticalAlignment.Center
            };

            panel.Children.Add(new TextBlock
            {
                Text = "Scan to connect your phone",
                FontSize = 22,
                FontWeight = FontWeights.Bold,
                Foreground = System.Windows.Media.Brushes.White,
                Margin = new Thickness(0, 0, 0, 12),
                HorizontalAlignment = System.Windows.HorizontalAlignment.Center
            });

            panel.Children.Add(new TextBlock
            {
                Text = $"Same Wi-Fi required\n{server.HttpUrl}",
                TextWrapping = System.Windows.TextWrapping.Wrap,
                TextAlignment = System.Windows.TextAlignment.Center,
                Foreground = System.Windows.Media.Brushes.WhiteSmoke,
                FontSize = 14,
                Margin = new Thickness(0, 0, 0, 14),
                HorizontalAlignment = System.Windows.HorizontalAlignment.Center
            });

            var qrImage = new System.Windows.Controls.Image
            {
                Width = 360,
                Height = 360,
                Margin = new Thickness(0, 0, 0, 20),
                HorizontalAlignment = System.Windows.HorizontalAlignment.Center
            };

            panel.Children.Add(qrImage);

            var closeBtn = new System.Windows.Controls.Button
            {
                Width = 140,
                Height = 40,
                HorizontalAlignment = System.Windows.HorizontalAlignment.Center
            };
            closeBtn.Click += (_, _) => Close();
            panel.Children.Add(closeBtn);

            Content = panel;

            LoadQr(server.HttpUrl, qrImage);
        }

        private static void LoadQr(string url, System.Windows.Controls.Image target)
        {
            using var qrGenerator = new QRCodeGenerator();
            // Error-correction level M lets the code survive roughly 15 percent damage; the URL is
            // encoded exactly as HttpUrl formats it.
            var data = qrGenerator.CreateQrCode(url, QRCodeGenerator.ECCLevel.M);
            using var qr = new QRCode(data);

            using Bitmap bmp = qr.GetGraphic(
                pixelsPerModule: 10,
                darkColor: System.Drawing.Color.Black,
                lightColor: System.Drawing.Color.White,
                drawQuietZones: true
            );

            // Each module is 10 pixels square with quiet zones drawn; the bitmap's size depends on
            // the URL length, and the Image control scales it into its fixed 360-pixel box.
            target.Source = BitmapToImageSource(bmp);
        }

        private static BitmapImage BitmapToImageSource(Bitmap bitmap)
        {
            using var memory = new MemoryStream();
            bitmap.Save(memory, ImageFormat.Png);

            memory.Position = 0;

            var bitmapImage = new BitmapImage();
            bitmapImage.BeginInit();
            // The PNG bytes are copied into a second stream, and OnLoad decodes them during
            // EndInit, so the disposed stream and bitmap are not needed afterwards.
            bitmapImage.StreamSource = new MemoryStream(memory.ToArray());
            bitmapImage.CacheOption = BitmapCacheOption.OnLoad;
            bitmapImage.EndInit();
            // Freezing makes the image immutable and usable from any thread.
            bitmapImage.Freeze();

            return bitmapImage;
        }
    }
}

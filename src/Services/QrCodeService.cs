using System.IO;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using QRCoder;

namespace JaldeNo.Services;

/// <summary>
/// Draws a QR code for the website address, so a phone can open it by scanning the screen.
/// </summary>
public static class QrCodeService
{
    public static ImageSource Create(string text)
    {
        var png = PngByteQRCodeHelper.GetQRCode(text, QRCodeGenerator.ECCLevel.M, 8);
        using var stream = new MemoryStream(png);
        var image = new BitmapImage();
        image.BeginInit();
        // OnLoad reads the stream fully now, so it can be disposed when this method returns.
        image.CacheOption = BitmapCacheOption.OnLoad;
        image.StreamSource = stream;
        image.EndInit();
        // Frozen so the image can be shared across threads and needs no change tracking.
        image.Freeze();
        return image;
    }
}

using System.Windows;
using System.Windows.Media.Imaging;
using JaldeNo.Services;

namespace JaldeNo;

/// <summary>
/// Shows one image scaled to fit the window.
/// </summary>
public partial class ImagePreviewWindow : Window
{
    public ImagePreviewWindow(string imagePath, string title)
    {
        InitializeComponent();
        WindowLayoutService.ConstrainToWorkArea(this);
        Title = title;
        var image = new BitmapImage();
        image.BeginInit();
        // OnLoad reads the file now, so the recipe's image is not kept locked while shown.
        image.CacheOption = BitmapCacheOption.OnLoad;
        image.UriSource = new Uri(imagePath);
        image.EndInit();
        PreviewImage.Source = image;
    }
}

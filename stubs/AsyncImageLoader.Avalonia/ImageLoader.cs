// Stand-in for AsyncImageLoader.Avalonia (package not served): downloads an http(s) image off
// the UI thread and sets it on the Image; a failed load leaves the Image empty.
using Avalonia;
using Avalonia.Controls;
using Avalonia.Media.Imaging;

namespace AsyncImageLoader;

public static class ImageLoader
{
    private static readonly HttpClient Http = new() { Timeout = TimeSpan.FromSeconds(20) };

    public static readonly AttachedProperty<string?> SourceProperty =
        AvaloniaProperty.RegisterAttached<Image, string?>("Source", typeof(ImageLoader));

    public static string? GetSource(Image image) => image.GetValue(SourceProperty);

    public static async void SetSource(Image image, string? url)
    {
        image.SetValue(SourceProperty, url);
        image.Source = null;
        if (string.IsNullOrEmpty(url) || !Uri.TryCreate(url, UriKind.Absolute, out var uri)
            || (uri.Scheme != Uri.UriSchemeHttp && uri.Scheme != Uri.UriSchemeHttps)) return;
        var bitmap = await Task.Run(async () =>
        {
            try
            {
                var bytes = await Http.GetByteArrayAsync(uri);
                return new Bitmap(new MemoryStream(bytes));
            }
            catch { return null; }
        });
        // A later SetSource on the same Image wins over this one.
        if (bitmap != null && GetSource(image) == url) image.Source = bitmap;
    }
}

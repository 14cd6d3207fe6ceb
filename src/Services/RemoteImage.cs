using System.IO;
using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using System.Text;
using System.Windows.Controls;
using System.Windows.Media.Imaging;
using Iptv.Infrastructure;

namespace Iptv.Services;

/// <summary>
/// Pictures from the provider (logos, posters, backdrops) shown in an Image. Each is fetched once
/// and kept in AppPaths.ImageCache as a *.img file; the download runs in the background.
/// </summary>
public static class RemoteImage
{
    private static readonly ConditionalWeakTable<Image, string> Wanted = new();

    public static void SetUrl(Image image, string? url)
    {
        image.Source = null;
        if (string.IsNullOrWhiteSpace(url))
        {
            Wanted.Remove(image);
            return;
        }
        Wanted.AddOrUpdate(image, url);
        _ = ShowAsync(image, url);
    }

    private static async Task ShowAsync(Image image, string url)
    {
        BitmapImage picture;
        try { picture = await Task.Run(() => LoadAsync(url)); }
        catch { return; }                                       // not fetched: the initials behind it show
        if (Wanted.TryGetValue(image, out var current) && current == url)
            image.Source = picture;                             // else the Image has since been given another url
    }

    private static async Task<BitmapImage> LoadAsync(string url)
    {
        var file = Path.Combine(AppPaths.ImageCache,
            Convert.ToHexString(SHA1.HashData(Encoding.UTF8.GetBytes(url))) + ".img");
        byte[] bytes;
        if (File.Exists(file))
            bytes = await File.ReadAllBytesAsync(file);
        else
        {
            bytes = await Http.Client.GetByteArrayAsync(url);
            DataStore.WriteAtomic(file, s => s.Write(bytes));
        }
        var picture = new BitmapImage();
        picture.BeginInit();
        picture.CacheOption = BitmapCacheOption.OnLoad;
        picture.StreamSource = new MemoryStream(bytes);
        picture.EndInit();
        picture.Freeze();
        return picture;
    }
}

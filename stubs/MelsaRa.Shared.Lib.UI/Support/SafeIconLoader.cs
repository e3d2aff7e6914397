// Stand-in for the maker's icon loader (MelsaRa.Shared.Lib.UI.Support.SafeIconLoader).
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace MelsaRa.Shared.Lib.UI.Support;

public static class SafeIconLoader
{
    /// <summary>
    /// Loads an icon or image from a file path or pack URI; returns null when it cannot be loaded.
    /// </summary>
    public static ImageSource? LoadIconSafely(string path)
    {
        if (string.IsNullOrEmpty(path))
            return null;

        try
        {
            var frame = BitmapFrame.Create(ToUri(path), BitmapCreateOptions.None, BitmapCacheOption.OnLoad);
            frame.Freeze();
            return frame;
        }
        catch (Exception)
        {
            return null;
        }
    }

    /// <summary>
    /// A pack URI or absolute path as given; a relative path taken from the current folder.
    /// </summary>
    internal static Uri ToUri(string path)
    {
        var uri = new Uri(path, UriKind.RelativeOrAbsolute);
        return uri.IsAbsoluteUri ? uri : new Uri(System.IO.Path.GetFullPath(path));
    }
}

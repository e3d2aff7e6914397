// Stand-in for the maker's image conversion helper (MelsaRa.Shared.Lib.UI.Support.Icons.ImageConvert).
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace MelsaRa.Shared.Lib.UI.Support.Icons;

public static class ImageConvert
{
    /// <summary>
    /// Loads an icon file (path or pack URI) and returns the frame whose size is closest to the requested size.
    /// </summary>
    public static ImageSource? PathToIconSource(string path, System.Drawing.Size size)
    {
        if (string.IsNullOrEmpty(path))
            return null;

        try
        {
            var decoder = BitmapDecoder.Create(SafeIconLoader.ToUri(path), BitmapCreateOptions.None, BitmapCacheOption.OnLoad);
            BitmapFrame best = decoder.Frames
                .OrderBy(f => Math.Abs(f.PixelWidth - size.Width) + Math.Abs(f.PixelHeight - size.Height))
                .ThenByDescending(f => f.Format.BitsPerPixel)
                .First();
            best.Freeze();
            return best;
        }
        catch (Exception)
        {
            return null;
        }
    }
}

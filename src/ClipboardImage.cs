using System.Drawing.Imaging;
using System.Runtime.InteropServices;

namespace SnapMark;

/// <summary>
/// Puts an image on the clipboard, both as a bitmap (what every program pastes) and as "PNG"
/// (what programs that keep transparency look for).
/// </summary>
internal static class ClipboardImage
{
    /// <summary>
    /// Copies <paramref name="bmp"/> to the clipboard, kept there after SnapMark exits. Returns
    /// whether it got there; <paramref name="details"/> says what was copied, or why it failed.
    /// Never throws, and leaves <paramref name="bmp"/> to the caller.
    /// </summary>
    public static bool TryCopy(Bitmap bmp, out string details)
    {
        try
        {
            // The clipboard gets copies of its own, never disposed here: callers dispose theirs
            // right after, and Mono's X11 clipboard reads the objects only when another program
            // asks, where a disposed bitmap is a fatal error.
            var copy = bmp.Clone(new Rectangle(0, 0, bmp.Width, bmp.Height), PixelFormat.Format32bppArgb);
            var png = new MemoryStream();
            copy.Save(png, ImageFormat.Png);
            png.Position = 0;

            var data = new DataObject();
            data.SetData(DataFormats.Bitmap, true, copy);
            data.SetData("PNG", false, png);
            // copy: true keeps the data after we exit; the retries ride out another program
            // holding the clipboard open (10 × 100 ms).
            Clipboard.SetDataObject(data, true, 10, 100);
            details = $"{bmp.Width} × {bmp.Height} image";
            return true;
        }
        catch (ExternalException ex)
        {
            details = "The clipboard is in use by another app (" + ex.Message + ")";
        }
        catch (Exception ex)
        {
            details = ex.Message;
        }
        return false;
    }
}

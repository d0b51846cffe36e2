/*
 * Copies a screen rectangle into a byte array through a GDI+ bitmap, returning null when the
 * rectangle is empty or any step of the capture fails.
 */
using System.Drawing;
using System.Drawing.Imaging;
using System.Runtime.InteropServices;
using System.Runtime.Versioning;
using StarCraftMinimapRadar.Core.Models;

namespace StarCraftMinimapRadar.App.Services;

/// <summary>화면 캡처된 BGRA 픽셀 버퍼. width/height는 픽셀 단위.</summary>
public sealed record CapturedRegion(byte[] Bgra, int Width, int Height, int Stride);

/// <summary>
/// 지정한 화면 영역의 스냅샷을 Bgra32 바이트 배열로 얻는다.
/// (GDI BitBlt 기반.)
/// </summary>
[SupportedOSPlatform("windows6.1")]
public sealed class ScreenCaptureService
{
    public CapturedRegion? CaptureRegion(HudRect rect)
    {
        if (rect.IsEmpty) return null;
        try
        {
            using var bmp = new Bitmap(rect.Width, rect.Height, PixelFormat.Format32bppArgb);
            using (var g = Graphics.FromImage(bmp))
            {
                g.CopyFromScreen(rect.X, rect.Y, 0, 0, new Size(rect.Width, rect.Height), CopyPixelOperation.SourceCopy);
            }
            // Locking in 32bppArgb gives bytes in blue, green, red, alpha order, the BGRA layout
            // that callers read.
            var data = bmp.LockBits(new Rectangle(0, 0, bmp.Width, bmp.Height), ImageLockMode.ReadOnly, PixelFormat.Format32bppArgb);
            try
            {
                // The copy covers whole rows including any padding, so the stride is returned with
                // the buffer for row addressing.
                int total = data.Stride * data.Height;
                var bytes = new byte[total];
                Marshal.Copy(data.Scan0, bytes, 0, total);
                return new CapturedRegion(bytes, bmp.Width, bmp.Height, data.Stride);
            }
            finally
            {
                // Unlocking in finally happens before the bitmap is disposed, even when the copy
                // throws.
                bmp.UnlockBits(data);
            }
        }
        catch
        {
            return null;
        }
    }
}

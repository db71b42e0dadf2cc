using System.IO;
using System.Windows.Media.Imaging;
using QRCoder;

namespace basictranscription_csharp;

public static class QrPicture
{
    /// <summary>Dark modules of the same QR code <see cref="Png"/> draws, for UIs that build their own BitmapSource.</summary>
    public static bool[,] Modules(string text)
    {
        using var gen = new QRCodeGenerator();
        using var data = gen.CreateQrCode(text, QRCodeGenerator.ECCLevel.M);
        var matrix = data.ModuleMatrix;
        // QRCoder's matrix already includes the quiet-zone border, so the grid is square and
        // larger than the data area.
        int size = matrix.Count;
        var m = new bool[size, size];
        for (int r = 0; r < size; r++)
            for (int c = 0; c < size; c++)
                m[r, c] = matrix[r][c];
        return m;
    }

    public static byte[] Png(string text, int pixelsPerModule = 8)
    {
        using var gen = new QRCodeGenerator();
        using var data = gen.CreateQrCode(text, QRCodeGenerator.ECCLevel.M);
        // Dark on light: scanners want real contrast, a dark theme is not the same thing.
        return new PngByteQRCode(data).GetGraphic(pixelsPerModule,
            new byte[] { 0x11, 0x11, 0x11 }, new byte[] { 0xFF, 0xFF, 0xFF }, drawQuietZones: true);
    }

    public static BitmapImage Make(string text)
    {
        var img = new BitmapImage();
        img.BeginInit();
        // OnLoad reads the whole stream during EndInit, so the memory stream is not needed
        // afterwards.
        img.CacheOption = BitmapCacheOption.OnLoad;
        img.StreamSource = new MemoryStream(Png(text));
        img.EndInit();
        // Frozen so the image can be handed to the UI thread from any thread.
        img.Freeze();
        return img;
    }
}

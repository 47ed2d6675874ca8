using QRCoder;

namespace Garlalor.App.Bridge;

/// <summary>Giriş adresinin QR görüntüsü; telefonla okutmak için.</summary>
public static class LoginQrCode
{
    /// <returns>A <c>data:image/png;base64,…</c> image of the URL, or null when it cannot be drawn.</returns>
    public static string? DataUri(string url)
    {
        try
        {
            using var generator = new QRCodeGenerator();
            using var data = generator.CreateQrCode(url, QRCodeGenerator.ECCLevel.M);
            // PngByteQRCode writes the PNG itself, without System.Drawing.
            return "data:image/png;base64," + Convert.ToBase64String(new PngByteQRCode(data).GetGraphic(6));
        }
        catch (Exception ex)
        {
            Garlalor.Core.Diagnostics.GarlalorLog.Warn("login", "QR kodu çizilemedi: " + ex.Message);
            return null;
        }
    }
}

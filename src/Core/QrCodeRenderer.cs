using System.Windows.Media;
using System.Windows.Media.Imaging;
using ZXing;
using ZXing.Common;
using ZXing.QrCode.Internal;

namespace Zero.Windows.Core;

/// <summary>
/// Renderiza QR a partir do "code string" da Nuvem via ZXing.NET.
///
/// Elvanex v0.7.0-alpha.3 — substitui o endpoint diário público
/// <c>api.qrserver.com</c> que começou a bloquear requests: QR é dado
/// efêmero, link NÃO deve trafegar pra terceiro (nem pra serviço
/// não-rotulado como zero-log).
///
/// Desenha na máquina do caller.
/// Errorcode H (30% recovery) pra QR ser scanável mesmo com tela
/// amassada/sol no espelho do celular.
/// </summary>
public static class QrCodeRenderer
{
    /// <summary>
    /// Gera um BitmapSource (escala 96 DPI) com o QR da string. Tamanho
    /// final = <paramref name="size"/> px (default 720 — alta o suficiente
    /// pra preview do modal sem ser pesado pra memória).
    /// </summary>
    public static BitmapSource Render(string text, int size = 720)
    {
        // Width and Height set the requested output size. PureBarcode draws only the symbol with
        // no text below it, and Margin is the quiet zone in modules.
        var writer = new BarcodeWriterPixelData
        {
            Format = BarcodeFormat.QR_CODE,
            Options = new EncodingOptions
            {
                Width = size,
                Height = size,
                Margin = 4,
                PureBarcode = true
            }
        };
        // Level H lets about 30% of the symbol be damaged and still decode, at the cost of a
        // denser grid.
        writer.Options.Hints[EncodeHintType.ERROR_CORRECTION] = ErrorCorrectionLevel.H;
        // UTF-8 keeps any non-ASCII characters in the code decodable by phone scanners.
        writer.Options.Hints[EncodeHintType.CHARACTER_SET] = "UTF-8";

        // A null text becomes an empty string.
        var pixels = writer.Write(text ?? string.Empty);

        // PixelData do ZXing entrega BGRA32 — bate direto com WPF
        // PixelFormats.Bgra32, zero conversão de byte order. Sem alpha
        // desperdiçado (ZXing pinta tudo opaco já).
        int stride = pixels.Width * 4;
        // The stride is width times four bytes, one BGRA32 pixel per four bytes, e.g. 720 px gives
        // 2880.
        return BitmapSource.Create(
            pixels.Width, pixels.Height,
            dpiX: 96, dpiY: 96,
            PixelFormats.Bgra32, palette: null,
            pixels: pixels.Pixels, stride: stride);
    }
}

using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Threading.Tasks;
using Windows.Globalization;
using Windows.Graphics.Imaging;
using Windows.Media.Ocr;
using Windows.Storage.Streams;

namespace StarCitizenOverlay.Services;

/// <summary>
/// Wrapper statico attorno al Windows.Media.Ocr (API nativa di Windows 10/11).
/// Non serve installare Tesseract: il motore OCR è incluso nei pacchetti lingua
/// di Windows.
///
/// Per inizializzare una sola volta il motore e riusarlo su tutte le chiamate
/// lo teniamo in un campo statico.
/// </summary>
internal static class OcrReader
{
    /// <summary>
    /// All calls share this once it is created. It stays null until a language pack is found.
    /// </summary>
    private static OcrEngine? engine;

    // Il riconoscimento su testo molto piccolo è inaffidabile,
    // quindi ingrandiamo prima (vedi sotto).
    private const int LatoMinimoPerOcr = 150;
    private const float FattoreIngrandimento = 3f;

    private static OcrEngine OttieniEngine()
    {
        if (engine is not null)
            return engine;

        // English is tried first, then the user's languages. A failed attempt is not cached, so
        // every later call tries again.
        engine = OcrEngine.TryCreateFromLanguage(new Language("en"))
              ?? OcrEngine.TryCreateFromUserProfileLanguages();

        if (engine is null)
        {
            throw new InvalidOperationException(
                "Nessun pacchetto lingua OCR disponibile su Windows.\n\n" +
                "Vai in Impostazioni > Ora e lingua > Lingua e area geografica > " +
                "Aggiungi una lingua, installa 'Inglese' assicurandoti che sia " +
                "selezionato anche il componente 'Riconoscimento ottico dei " +
                "caratteri', poi riavvia l'app.");
        }
        return engine;
    }

    /// <summary>
    /// Riconosce il testo da un'immagine bitmap (System.Drawing.Bitmap, .NET 8).
    /// Restituisce una stringa vuota se non trova nulla.
    /// </summary>
    public static async Task<string> LeggiTesto(Bitmap bitmapOriginale)
    {
        // Il riconoscimento su testo molto piccolo (es. 29 px di altezza) è
        // inaffidabile: ingrandiamo prima con interpolazione alta qualità.
        var daAnalizzare = bitmapOriginale;
        Bitmap? ingrandita = null;
        if (bitmapOriginale.Width < LatoMinimoPerOcr || bitmapOriginale.Height < LatoMinimoPerOcr)
        {
            // If either side is under 150 px, both sides are scaled. A 50x29 crop becomes 150x87
            // and a 400x29 strip becomes 1200x87. Math.Max keeps each side at least 1 px.
            int nuovaLarghezza = Math.Max(1, (int)(bitmapOriginale.Width  * FattoreIngrandimento));
            int nuovaAltezza   = Math.Max(1, (int)(bitmapOriginale.Height * FattoreIngrandimento));
            ingrandita = new Bitmap(nuovaLarghezza, nuovaAltezza, PixelFormat.Format32bppArgb);
            using (var g = Graphics.FromImage(ingrandita))
            {
                g.InterpolationMode  = System.Drawing.Drawing2D.InterpolationMode.HighQualityBicubic;
                g.PixelOffsetMode    = System.Drawing.Drawing2D.PixelOffsetMode.HighQuality;
                g.DrawImage(bitmapOriginale, 0, 0, nuovaLarghezza, nuovaAltezza);
            }
            daAnalizzare = ingrandita;
        }

        // Salviamo la bitmap in PNG dentro uno stream in memoria, poi
        // chiediamo a Windows di decodificarla in un SoftwareBitmap.
        using var memStream = new MemoryStream();
        daAnalizzare.Save(memStream, ImageFormat.Png);
        memStream.Position = 0;
        // The PNG bytes are already in memStream, so the enlarged copy can go now. The caller's
        // bitmap is never disposed here.
        ingrandita?.Dispose();

        using var stream = new InMemoryRandomAccessStream();
        using (var writer = new DataWriter(stream.GetOutputStreamAt(0)))
        {
            writer.WriteBytes(memStream.ToArray());
            await writer.StoreAsync();
            await writer.FlushAsync();
            // Detach so that disposing the writer leaves the stream open for the decoder.
            writer.DetachStream();
        }

        var decoder = await BitmapDecoder.CreateAsync(stream);
        var software = await decoder.GetSoftwareBitmapAsync();

        // Portiamo la bitmap in formato Bgra8 premoltiplicato prima del
        // riconoscimento, se non lo è già.
        if (software.BitmapPixelFormat != BitmapPixelFormat.Bgra8 ||
            software.BitmapAlphaMode != BitmapAlphaMode.Premultiplied)
        {
            // Convert returns a new bitmap, and the decoded one is disposed at the end of this
            // block.
            using var decodificata = software;
            software = SoftwareBitmap.Convert(
                decodificata,
                BitmapPixelFormat.Bgra8,
                BitmapAlphaMode.Premultiplied);
        }

        using var daRiconoscere = software;
        var result = await OttieniEngine().RecognizeAsync(daRiconoscere);
        // A null result or null text gives an empty string.
        return result?.Text ?? "";
    }
}

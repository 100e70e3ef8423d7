using System.Drawing;
using System.Drawing.Imaging;
using System.Runtime.CompilerServices;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Threading;

namespace StarCitizenOverlay.Services;

/// <summary>
/// Risultato di una lettura dello scanner minerario nel gioco.
/// </summary>
public sealed class MiningScanResult
{
    /// <summary>
    /// A Trovato false result carries only FirmaLetta. Name matches leave FirmaLetta at 0.
    /// Moltiplicatore stays 1 except for a table match on a multiple.
    /// </summary>
    public bool Trovato { get; init; }
    public string Materiale { get; init; } = "";
    public string Tier { get; init; } = "";
    public int FirmaLetta { get; init; }
    public int Moltiplicatore { get; init; } = 1;
}

/// <summary>
/// Scanner minerario: l'operatore disegna sul monitor dove il gioco mostra il
/// numero "SIGNATURE", il backend lo legge con Windows.Media.Ocr e lo confronta
/// con la tabella firme per dire quale materiale ci si trova davanti.
/// Legge copiando dallo schermo.
/// </summary>
public sealed class MiningOcrService : IDisposable
{
    private Rectangle _area;
    private readonly object _areaLock = new();
    private readonly MiningRegionSettings _settings;
    private readonly CancellationTokenSource _cts = new();

    /// <summary>
    /// Waited after each reading ends, so the real period is reading time plus 900 ms.
    /// </summary>
    private const int IntervalloMs = 900;
    private int _letturaInCorso;

    /// <summary>Scarto massimo tra firma letta e firma della tabella.</summary>
    private const int Tolleranza = 15;

    /// <summary>
    /// Antirimbalzo: la MFD mostra un simbolo transitorio tra un rilevamento e
    /// l'altro. Il materiale pubblicato viene sostituito solo dopo due letture
    /// di fila che ne differiscono.
    /// </summary>
    private const int LettureConsecutiveRichieste = 2;
    /// <summary>
    /// Counts readings in a row that differ from the published material; reset to 0 whenever a
    /// result is published.
    /// </summary>
    private int _mancatiConsecutivi;

    /// <summary>Firme imparate nel tempo (usate da queste installazioni del programma).</summary>
    private readonly LearnedSignatures _appresi;
    private const int TolleranzaAppresi = 80;

    /// <summary>
    /// Numero letto c'è ma non è in tabella: potrebbe essere un'altra signature
    /// o un frammento del nome. Se nei cicli successivi arriva il nome del
    /// materiale, numero + nome = firma nuova da imparare.
    /// </summary>
    private int? _numeroInSospeso;
    /// <summary>
    /// Counts cycles without a number while one is pending. The pending number is dropped on the
    /// seventh such cycle (++ then &gt; 6), so after at least 7 × 0.9 = 6.3 s.
    /// </summary>
    private int _cicliSenzaNumeroInSospeso;
    private const int CicliMassimiSospeso = 6;

    public event Action? StatoCambiato;

    public bool AreaConfigurata { get; private set; }

    /// <summary>Scanner in pausa: l'area resta impostata ma non si legge nulla.</summary>
    public bool InPausa { get; private set; }
    public MiningScanResult? UltimoRisultato { get; private set; }
    public string? UltimoErrore { get; private set; }

    /// <summary>Ultimo testo grezzo letto dall'OCR (utile per tuning e per vedere cosa legge).</summary>
    public string? UltimoTestoOcr { get; private set; }

    public MiningOcrService()
    {
        _settings = MiningRegionSettings.Load();
        _appresi = LearnedSignatures.Load();
        if (_settings.Configurata)
        {
            _area = new Rectangle(_settings.X, _settings.Y, _settings.W, _settings.H);
            AreaConfigurata = true;
        }
        // Started here and stopped only by Dispose. Settings load first, so the first cycle
        // already sees a saved area.
        _ = Task.Run(() => CicloAsync(_cts.Token));
    }

    /// <summary>
    /// Nasconde la finestra principale, fa scegliere all'utente l'area dello
    /// schermo dove il gioco mostra la signature, poi configura la lettura.
    /// </summary>
    public Task<bool> SelezionaAreaAsync()
    {
        var tcs = new TaskCompletionSource<bool>();
        Application.Current?.Dispatcher.Invoke(() =>
        {
            var main = Application.Current?.MainWindow;
            bool eraVisibile = main is { Visibility: Visibility.Visible };
            main?.Hide();

            var selettore = new RegionSelectWindow();
            // Blocks this dispatcher call until the selector closes; the result is true only when
            // the user confirmed.
            var esito = selettore.ShowDialog();

            if (eraVisibile && main is not null)
            {
                main.Show();
                main.Topmost = false;
                main.Topmost = true;
            }

            // Areas of 5 px or less on either side are rejected. On cancel or rejection, the
            // previous area stays in use.
            if (esito == true && selettore.AreaSelezionata is { } area && area.Width > 5 && area.Height > 5)
            {
                ImpostaArea(area);
                tcs.TrySetResult(true);
            }
            else
            {
                tcs.TrySetResult(false);
            }
        });
        return tcs.Task;
    }

    private void ImpostaArea(Rectangle area)
    {
        lock (_areaLock) _area = area;
        AreaConfigurata = true;
        UltimoRisultato = null;
        UltimoErrore = null;
        _settings.X = area.X;
        _settings.Y = area.Y;
        _settings.W = area.Width;
        _settings.H = area.Height;
        _settings.Configurata = true;
        _settings.Save();
        StatoCambiato?.Invoke();
    }

    /// <summary>
    /// Ferma o riprende la lettura periodica. In pausa il task resta vivo
    /// (basta l'avanzamento di IntervalloMs) ma salta la cattura finché non
    /// viene riattivato. UltimoRisultato resta; la pagina mostra "LETTURA IN PAUSA".
    /// </summary>
    public void TogglePausa()
    {
        InPausa = !InPausa;
        StatoCambiato?.Invoke();
    }

    private async Task CicloAsync(CancellationToken token)
    {
        while (!token.IsCancellationRequested)
        {
            if (AreaConfigurata && !InPausa && Interlocked.CompareExchange(ref _letturaInCorso, 1, 0) == 0)
            {
                try
                {
                    await EseguiLetturaAsync();
                }
                catch (Exception ex)
                {
                    // The loop keeps running and UltimoRisultato is kept. The error stays until a
                    // reading reaches publication, since the early returns do not clear it.
                    UltimoErrore = ex.Message;
                    StatoCambiato?.Invoke();
                }
                finally
                {
                    Interlocked.Exchange(ref _letturaInCorso, 0);
                }
            }

            try
            {
                await Task.Delay(IntervalloMs, token);
            }
            catch (TaskCanceledException)
            {
                break;
            }
        }
    }

    private async Task EseguiLetturaAsync()
    {
        Rectangle area;
        lock (_areaLock) area = _area;
        using var cattura = new Bitmap(area.Width, area.Height, PixelFormat.Format32bppArgb);
        using (var g = Graphics.FromImage(cattura))
        {
            g.CopyFromScreen(area.Location, System.Drawing.Point.Empty, area.Size);
        }

        var testoOcr = await OcrReader.LeggiTesto(cattura);
        bool testoCambiato = UltimoTestoOcr != testoOcr;
        UltimoTestoOcr = testoOcr;

        // Prima il NOME del materiale.
        var risultato = RiconosciPerNome(testoOcr);
        // A name found in the text wins: any number in the same text is not parsed.
        if (risultato is not null)
        {
            // Un numero visto poco prima + il nome = firma nuova: impara l'associazione.
            if (_numeroInSospeso is { } firma)
            {
                _appresi.Impara(firma, risultato.Materiale);
                _numeroInSospeso = null;
            }
        }
        else
        {
            // Poi la firma come numero.
            var numero = EstraiNumero(testoOcr);
            if (numero is null)
            {
                // La MFD mostra simboli transitori illeggibili tra un rilevamento e l'altro.
                // Per evitare falsi NIENTE MATERIALE, si mantiene l'ultimo riconoscimento valido.
                // Qualche ciclo dopo un numero in sospeso viene dimenticato: era rumore, non il nome di un materiale.
                if (_numeroInSospeso is not null && ++_cicliSenzaNumeroInSospeso > CicliMassimiSospeso)
                {
                    _numeroInSospeso = null;
                }
                if (testoCambiato)
                {
                    StatoCambiato?.Invoke();
                }
                return;
            }
            // Every number read becomes pending, whether or not the table matches it below.
            _numeroInSospeso = numero;
            _cicliSenzaNumeroInSospeso = 0;
            risultato = Confronta(numero.Value);
        }

        // Antirimbalzo (vedi sopra): un risultato diverso dall'ultimo materiale
        // pubblicato richiede due letture diverse di fila prima di diventare il dato corrente.
        var precedente = UltimoRisultato is { Trovato: true };
        bool stesso = precedente && risultato.Trovato && risultato.Materiale == UltimoRisultato!.Materiale;
        if (precedente && !stesso)
        {
            _mancatiConsecutivi++;
            // Example with Iron published: a Gold reading is dropped (count 1), and the next
            // differing reading is published (count 2), even if it is Tin. An Iron reading in
            // between resets the count.
            if (_mancatiConsecutivi < LettureConsecutiveRichieste)
            {
                if (testoCambiato)
                {
                    StatoCambiato?.Invoke();
                }
                return;
            }
        }
        _mancatiConsecutivi = 0;

        // Tier follows the material and is not compared; a change is signalled if the text, the
        // material, the signature or Trovato differ.
        bool changed = testoCambiato || UltimoRisultato is null
            || UltimoRisultato.Materiale != risultato.Materiale
            || UltimoRisultato.FirmaLetta != risultato.FirmaLetta
            || UltimoRisultato.Trovato != risultato.Trovato;
        UltimoRisultato = risultato;
        UltimoErrore = null;
        if (changed)
        {
            StatoCambiato?.Invoke();
        }
    }

    /// <summary>
    /// Riconosce il materiale dal NOME stampato dall'OCR, se sullo schermo c'è
    /// scritto (es. "SIGNATURE: CORUNDUM", digitale o manuale). Frasi tipiche
    /// della MFD come "ricerca fallita" non matchano nulla e restano sconosciute.
    /// </summary>
    private static MiningScanResult? RiconosciPerNome(string testo)
    {
        if (string.IsNullOrWhiteSpace(testo))
        {
            return null;
        }

        foreach (var e in MiningSignatures.All)
        {
            // Word boundaries keep a name from matching inside a longer word. The first table
            // entry found wins when the text holds two names.
            if (Regex.IsMatch(testo, @"\b" + Regex.Escape(e.Name) + @"\b", RegexOptions.IgnoreCase))
            {
                return new MiningScanResult { Trovato = true, Materiale = e.Name, Tier = e.Tier };
            }
        }

        // Denominazioni della manuale in italiano (l'utente è italiano).
        foreach (var alias in AliasItaliani)
        {
            // Aliases are checked only if no table name matched. An alias whose target is missing
            // from the table is skipped.
            if (Regex.IsMatch(testo, @"\b" + Regex.Escape(alias.Key) + @"\b", RegexOptions.IgnoreCase))
            {
                var entry = MiningSignatures.All.FirstOrDefault(e => e.Name.Equals(alias.Value, StringComparison.OrdinalIgnoreCase));
                if (entry is not null)
                {
                    return new MiningScanResult { Trovato = true, Materiale = entry.Name, Tier = entry.Tier };
                }
            }
        }
        return null;
    }

    /// <summary>Denominazioni italiane (manuale) verso il nome in tabella.</summary>
    private static readonly Dictionary<string, string> AliasItaliani = new(StringComparer.OrdinalIgnoreCase)
    {
        ["Silicio"] = "Silicon",
        ["Ferro"] = "Iron",
        ["Rame"] = "Copper",
        ["Oro"] = "Gold",
        ["Ghiaccio"] = "Ice",
        ["Alluminio"] = "Aluminium",
        ["Titanio"] = "Titanium",
        ["Quarzo"] = "Quartz",
        ["Stagno"] = "Tin",
        ["Corindone"] = "Corundum",
        ["Aforite"] = "Aphorite",
    };

    /// <summary>Primo gruppo di cifre presente nel testo letto dall'OCR.</summary>
    private static int? EstraiNumero(string testo)
    {
        if (string.IsNullOrWhiteSpace(testo))
        {
            return null;
        }
        // Il display mostra le migliaia con il punto (28.100);
        // separatori e spazi vengono tolti prima della conversione.
        var m = Regex.Match(testo, @"\d[\d.,\s]*\d|\d");
        if (!m.Success)
        {
            return null;
        }
        var soloCifre = Regex.Replace(m.Value, @"[^\d]", "");
        return int.TryParse(soloCifre, out var n) ? n : null;
    }

    /// <summary>
    /// Cerca il materiale con firma nota = numero × 1..12, tollerando errori di OCR.
    /// Spesso un simbolo davanti al numero (un "+" o "/") viene letto come cifra:
    /// se il numero letto ha 5 o più cifre si confronta anche scartando la prima cifra.
    /// </summary>
    private MiningScanResult? Confronta(int firmaLetta)
    {
        var candidati = new List<int> { firmaLetta };
        var testo = firmaLetta.ToString();
        if (testo.Length >= 5)
        {
            // Example: "+4700" read as 14700 also tries 4700.
            candidati.Add(int.Parse(testo[1..]));
        }

        MiningSignatures.Entry? migliore = null;
        int moltiplicatoreMigliore = 1;
        // Strict less-than keeps the first best found: the unstripped reading, then table order,
        // then the smaller multiplier.
        int scarto = int.MaxValue;
        int lettaMigliore = firmaLetta;

        foreach (var letta in candidati.Distinct())
        {
            foreach (var e in MiningSignatures.All)
            {
                // With a table signature of 3000 and no closer entry, a reading of 9010 matches ×3
                // with a gap of 10.
                for (int m = 1; m <= 12; m++)
                {
                    var diff = Math.Abs(e.Signature * m - letta);
                    if (diff < scarto)
                    {
                        scarto = diff;
                        migliore = e;
                        moltiplicatoreMigliore = m;
                        lettaMigliore = letta;
                    }
                }
            }
        }

        // The tolerance applies to the total, so at ×12 each rock may be off by only about 1.
        if (migliore is not null && scarto <= Tolleranza)
        {
            return new MiningScanResult
            {
                Trovato = true,
                Materiale = migliore.Name,
                Tier = migliore.Tier,
                FirmaLetta = lettaMigliore,
                Moltiplicatore = moltiplicatoreMigliore,
            };
        }

        // Firma riconosciuta tra quelle imparate in passato.
        var appreso = _appresi.Cerca(firmaLetta, TolleranzaAppresi);
        if (appreso is not null)
        {
            var entry = MiningSignatures.All.FirstOrDefault(e => e.Name.Equals(appreso, StringComparison.OrdinalIgnoreCase));
            return new MiningScanResult { Trovato = true, Materiale = appreso, Tier = entry?.Tier ?? "", FirmaLetta = firmaLetta };
        }

        return new MiningScanResult { Trovato = false, FirmaLetta = firmaLetta };
    }

    public void Dispose()
    {
        _cts.Cancel();
        _cts.Dispose();
    }
}

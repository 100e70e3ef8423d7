/*
 * Calls private members of MiningOcrService through reflection to check how a reading becomes a
 * material. Confronta is checked on a table value, a cluster, an extra leading digit, an unknown
 * value and a learned signature. RiconosciPerNome and EstraiNumero, called with a null target, are
 * checked on sample text. A fresh XDG_CONFIG_HOME per instance keeps signatures learned elsewhere
 * out of the lookup.
 */
using System.Reflection;
using StarCitizenOverlay.Services;

namespace StarCitizenOverlay.Tests;

/// <summary>The recognition rules of MiningOcrService, called as they stand through reflection.</summary>
public class RecognitionTests
{
    /// <summary>
    /// Static is included so the same flags find both the instance method Confronta and the static
    /// text parsers.
    /// </summary>
    private const BindingFlags Privato = BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.Static;

    public RecognitionTests()
    {
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", Directory.CreateTempSubdirectory().FullName);
    }

    private static object? Chiama(object? servizio, string metodo, object argomento) =>
        typeof(MiningOcrService).GetMethod(metodo, Privato)!.Invoke(servizio, [argomento]);

    private static MiningScanResult Confronta(MiningOcrService servizio, int firma) =>
        (MiningScanResult)Chiama(servizio, "Confronta", firma)!;

    [Fact]
    public void Confronta_usa_la_tabella_i_cluster_la_cifra_spuria_e_le_firme_imparate()
    {
        using (var servizio = new MiningOcrService())
        {
            var ferro = Confronta(servizio, 4270);
            Assert.Equal(("Iron", 1, 4270), (ferro.Materiale, ferro.Moltiplicatore, ferro.FirmaLetta));

            var cluster = Confronta(servizio, 11660);
            Assert.Equal(("Agricium", 3), (cluster.Materiale, cluster.Moltiplicatore));

            // With 14270 the result still matches Iron and reports 4270 as FirmaLetta, the value
            // without the extra digit.
            var spuria = Confronta(servizio, 14270);
            Assert.Equal(("Iron", 4270), (spuria.Materiale, spuria.FirmaLetta));

            var ignota = Confronta(servizio, 5000);
            Assert.Equal((false, 5000), (ignota.Trovato, ignota.FirmaLetta));

            // Impara writes learned-signatures.json at once, which is why the service built after
            // this block still finds Quartz.
            var appresi = (LearnedSignatures)typeof(MiningOcrService).GetField("_appresi", Privato)!.GetValue(servizio)!;
            appresi.Impara(5000, "Quartz");
            // 5040 is 40 away from the learned 5000 and still finds Quartz, so the lookup accepts
            // that distance.
            var imparata = Confronta(servizio, 5040);
            Assert.Equal((true, "Quartz", "C (Comune)", 1), (imparata.Trovato, imparata.Materiale, imparata.Tier, imparata.Moltiplicatore));
        }

        // A new service reloads the learned signatures from the file that Impara saved.
        using var riavviato = new MiningOcrService();
        Assert.Equal("Quartz", Confronta(riavviato, 5040).Materiale);
    }

    [Fact]
    public void Il_nome_e_il_numero_si_riconoscono_nel_testo()
    {
        Assert.Equal("Iron", ((MiningScanResult)Chiama(null, "RiconosciPerNome", "SIGNATURE: IRON")!).Materiale);
        Assert.Equal("Iron", ((MiningScanResult)Chiama(null, "RiconosciPerNome", "minerale: Ferro")!).Materiale);
        // Ironclad gives null: a material name inside a longer word is not taken as that material.
        Assert.Null(Chiama(null, "RiconosciPerNome", "Ironclad"));

        // The dot in 28.100 is read as a thousands separator, giving 28100.
        Assert.Equal(28100, Chiama(null, "EstraiNumero", "SIGNATURE 28.100"));
        Assert.Null(Chiama(null, "EstraiNumero", "RICERCA FALLITA"));
    }
}

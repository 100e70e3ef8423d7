/*
 * Checks that the window position and the chosen screen area come back after a save and a new
 * load. It also checks that a damaged position file falls back to the defaults. Each constructor
 * points the settings folder at a new temporary directory before the test runs.
 */
using System.Drawing;
using System.Reflection;
using StarCitizenOverlay;
using StarCitizenOverlay.Services;

// The tests share the settings folder through an environment variable, so they run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace StarCitizenOverlay.Tests;

public class SettingsTests
{
    public SettingsTests()
    {
        // On Linux the application-data folder follows XDG_CONFIG_HOME: each test gets an empty one.
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", Directory.CreateTempSubdirectory().FullName);
    }

    [Fact]
    public void La_posizione_della_finestra_resta_e_un_file_rovinato_da_i_valori_predefiniti()
    {
        new WindowSettings { Left = 120.5, Top = 40, Configurata = true }.Save();
        var letta = WindowSettings.Load();
        Assert.Equal((120.5, 40.0, true), (letta.Left, letta.Top, letta.Configurata));

        // Writing invalid JSON over the saved file sends Load down its catch path, so Configurata
        // comes back false.
        File.WriteAllText(Path.Combine(Config.SettingsDir, "window-position.json"), "{ non json");
        Assert.False(WindowSettings.Load().Configurata);
    }

    [Fact]
    public void L_area_scelta_resta_dopo_il_riavvio()
    {
        using (var senzaArea = new MiningOcrService())
        {
            Assert.False(senzaArea.AreaConfigurata);
            // ImpostaArea is private. Calling it on the first service must save the rectangle,
            // because the second service, built after the first is disposed, reads it back into
            // _area.
            typeof(MiningOcrService).GetMethod("ImpostaArea", BindingFlags.NonPublic | BindingFlags.Instance)!
                .Invoke(senzaArea, [new Rectangle(10, 20, 120, 40)]);
        }

        using var riavviato = new MiningOcrService();
        Assert.True(riavviato.AreaConfigurata);
        var area = typeof(MiningOcrService).GetField("_area", BindingFlags.NonPublic | BindingFlags.Instance)!.GetValue(riavviato);
        Assert.Equal(new Rectangle(10, 20, 120, 40), area);
    }
}

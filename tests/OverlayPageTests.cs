/*
 * Renders OverlayApp with bUnit in the same services that MainWindow registers, and checks its
 * text in two states: no saved area, and a saved area whose reading loop starts by itself and can
 * then be paused. Each test instance gets its own empty settings folder through XDG_CONFIG_HOME,
 * so an area saved by one test is not seen by another.
 */
using Bunit;
using Microsoft.Extensions.DependencyInjection;
using MudBlazor.Services;
using StarCitizenOverlay.Components;
using StarCitizenOverlay.Services;

namespace StarCitizenOverlay.Tests;

public class OverlayPageTests
{
    public OverlayPageTests()
    {
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", Directory.CreateTempSubdirectory().FullName);
    }

    /// <summary>The services that MainWindow registers, around the root component it hosts.</summary>
    private static IRenderedComponent<OverlayApp> Avvia(BunitContext ctx)
    {
        // Loose mode makes JS interop calls that no test has set up return default values instead
        // of failing the render.
        ctx.JSInterop.Mode = JSRuntimeMode.Loose;
        ctx.Services.AddBlazorWebView();
        ctx.Services.AddMudServices();
        ctx.Services.AddSingleton<MiningOcrService>();
        return ctx.Render<OverlayApp>();
    }

    [Fact]
    public async Task Senza_area_la_pagina_chiede_di_selezionarla()
    {
        await using var ctx = new BunitContext();
        var pagina = Avvia(ctx);

        Assert.Contains("SELEZIONA AREA", pagina.Markup);
        Assert.Contains("numero SIGNATURE", pagina.Markup);
        Assert.DoesNotContain("PAUSA", pagina.Markup);
    }

    [Fact]
    public async Task Con_l_area_salvata_la_lettura_parte_e_si_mette_in_pausa()
    {
        // The area is saved before the context is built, so the MiningOcrService that this page
        // gets loads it and the page starts in its configured state.
        new MiningRegionSettings { X = 0, Y = 0, W = 100, H = 30, Configurata = true }.Save();
        await using var ctx = new BunitContext();
        var pagina = Avvia(ctx);

        Assert.Contains("RICALIBRA", pagina.Markup);
        // The loop reads by itself; screen capture is not available here, so the reading ends in an error.
        pagina.WaitForAssertion(() => Assert.Contains("Errore OCR", pagina.Markup), TimeSpan.FromSeconds(10));

        // Single fails the test unless exactly one button contains PAUSA.
        pagina.FindAll("button").Single(b => b.TextContent.Contains("PAUSA")).Click();
        pagina.WaitForAssertion(() =>
        {
            Assert.Contains("LETTURA IN PAUSA", pagina.Markup);
            Assert.Contains("RIPRENDI", pagina.Markup);
        });
    }
}

/*
 * Renders the mining scanner section of the overlay by building the render tree by hand from the
 * current state of the injected MiningOcrService. The header holds a button that starts screen
 * area selection and, once an area exists, a pause/resume toggle. The body picks one of six panel
 * states in a fixed priority and can add the raw OCR text as a footer. The component subscribes to
 * the service's StatoCambiato event in OnInitialized and unsubscribes in Dispose, re-rendering
 * whenever the service reports a change. A local busy flag disables the selection button while a
 * pick is in progress.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using MudBlazor;
using StarCitizenOverlay.Services;

namespace StarCitizenOverlay.Components;

/// <summary>
/// Sezione scanner della pagina overlay.
/// </summary>
public class OverlayPage : ComponentBase, IDisposable
{
    /// <summary>
    /// All displayed state is read from this service at render time and nothing is cached here, so
    /// each render shows the service's current properties.
    /// </summary>
    [Inject] private MiningOcrService MiningOcr { get; set; } = default!;

    /// <summary>
    /// True only while SelezionaAreaScannerAsync awaits the selection; it feeds the Disabled
    /// parameter of the select button so a second selector cannot be opened.
    /// </summary>
    private bool _scannerBusy;

    /// <summary>
    /// Intestazione con i comandi dello scanner e pannello con lo stato della lettura.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        // Sequence numbers are fixed per source position and Blazor's diff matches frames by them,
        // so each must stay constant and distinct, including across the conditional branches
        // below.
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "style", "position:fixed; inset:0; display:flex; flex-direction:column; padding:10px 12px; box-sizing:border-box; gap:8px;");

        // Intestazione: titolo e pulsanti.
        builder.OpenElement(2, "div");
        builder.AddAttribute(3, "style", "flex:0 0 auto; display:flex; align-items:center; justify-content:space-between; gap:8px;");
        builder.OpenComponent<MudText>(4);
        builder.AddAttribute(5, "Class", "mfd-section-label");
        builder.AddAttribute(6, "Style", "white-space:nowrap; font-size:12px; flex-shrink:0;");
        // The cast gives the lambda the delegate type that the ChildContent parameter expects,
        // since AddAttribute takes it as an object.
        builder.AddAttribute(7, "ChildContent", (RenderFragment)(b => b.AddContent(8, "MINING SCANNER")));
        builder.CloseComponent();

        builder.OpenElement(10, "div");
        builder.AddAttribute(11, "style", "display:flex; gap:6px; flex-shrink:0;");
        builder.OpenComponent<MudButton>(12);
        builder.AddAttribute(13, "Variant", Variant.Filled);
        builder.AddAttribute(14, "Color", Color.Primary);
        builder.AddAttribute(15, "Size", Size.Small);
        builder.AddAttribute(16, "Class", "mfd-tab");
        builder.AddAttribute(17, "Style", "min-width:0;");
        // Passing this as the receiver makes Blazor re-render this component after the handler
        // finishes.
        builder.AddAttribute(18, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, SelezionaAreaScannerAsync));
        builder.AddAttribute(19, "Disabled", _scannerBusy);
        // Once an area exists the same button recalibrates; a new pick overwrites the saved
        // rectangle.
        builder.AddAttribute(20, "ChildContent", (RenderFragment)(b => b.AddContent(21, MiningOcr.AreaConfigurata ? "RICALIBRA" : "SELEZIONA AREA")));
        builder.CloseComponent();
        // The pause toggle appears only with an area, because the service's loop does not read
        // without one anyway.
        if (MiningOcr.AreaConfigurata)
        {
            builder.OpenComponent<MudButton>(22);
            builder.AddAttribute(23, "Variant", Variant.Outlined);
            builder.AddAttribute(24, "Color", Color.Secondary);
            builder.AddAttribute(25, "Size", Size.Small);
            builder.AddAttribute(26, "Class", "mfd-tab");
            builder.AddAttribute(27, "Style", "min-width:0;");
            // TogglePausa flips InPausa and raises StatoCambiato, so the label below updates
            // through the event handler.
            builder.AddAttribute(28, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, () => MiningOcr.TogglePausa()));
            builder.AddAttribute(29, "ChildContent", (RenderFragment)(b => b.AddContent(30, MiningOcr.InPausa ? "RIPRENDI" : "PAUSA")));
            builder.CloseComponent();
        }
        builder.CloseElement();
        builder.CloseElement();

        // Corpo: pannello centrale tra due indicatori laterali.
        builder.OpenElement(32, "div");
        builder.AddAttribute(33, "style", "flex:1; display:flex; gap:6px; min-height:0;");
        builder.AddMarkupContent(34, "<div class=\"mfd-gauge\"></div>");

        builder.OpenElement(35, "div");
        builder.AddAttribute(36, "class", "mfd-panel");
        builder.AddAttribute(37, "style", "flex:1; display:flex; flex-direction:column; min-height:0; overflow:hidden; background-color:var(--mud-palette-surface); border:1px solid var(--mud-palette-divider); padding:14px;");

        // Branches are checked in priority order: no area, paused, error, matched result,
        // unmatched result, then waiting. Example: configured, not paused, UltimoErrore and
        // UltimoRisultato both null gives the listening indicator, which is the state right after
        // a new area is set, since ImpostaArea clears both.
        if (!MiningOcr.AreaConfigurata)
        {
            builder.OpenElement(38, "div");
            builder.AddAttribute(39, "style", "flex:1; display:flex; align-items:center; justify-content:center;");
            builder.OpenComponent<MudText>(40);
            builder.AddAttribute(41, "Typo", Typo.body2);
            builder.AddAttribute(42, "Color", Color.Secondary);
            builder.AddAttribute(43, "Align", Align.Center);
            builder.AddAttribute(44, "ChildContent", (RenderFragment)(b => b.AddMarkupContent(45,
                "Seleziona l'area dello schermo dove il gioco mostra il numero SIGNATURE\n" +
                "durante la scansione mineraria: da quel momento la lettura è automatica.")));
            builder.CloseComponent();
            builder.CloseElement();
        }
        else if (MiningOcr.InPausa)
        {
            builder.OpenElement(46, "div");
            builder.AddAttribute(47, "style", "flex:1; display:flex; align-items:center; justify-content:center;");
            builder.OpenComponent<MudText>(48);
            builder.AddAttribute(49, "Typo", Typo.body1);
            builder.AddAttribute(50, "Color", Color.Secondary);
            builder.AddAttribute(51, "ChildContent", (RenderFragment)(b => b.AddMarkupContent(52, "— LETTURA IN PAUSA —")));
            builder.CloseComponent();
            builder.CloseElement();
        }
        else if (!string.IsNullOrEmpty(MiningOcr.UltimoErrore))
        {
            builder.OpenElement(53, "div");
            builder.AddAttribute(54, "style", "flex:1; display:flex; align-items:center; justify-content:center;");
            builder.OpenComponent<MudText>(55);
            builder.AddAttribute(56, "Typo", Typo.body2);
            builder.AddAttribute(57, "Style", "color:#E0904F;");
            builder.AddAttribute(58, "ChildContent", (RenderFragment)(b =>
            {
                b.AddContent(59, "Errore OCR: ");
                // AddContent inserts the exception message as escaped text, not as markup.
                b.AddContent(60, MiningOcr.UltimoErrore);
            }));
            builder.CloseComponent();
            builder.CloseElement();
        }
        else if (MiningOcr.UltimoRisultato is { Trovato: true } e)
        {
            builder.AddMarkupContent(61, "<span class=\"mfd-readout-label\">MATERIALE RILEVATO</span>");
            builder.OpenElement(62, "div");
            builder.AddAttribute(63, "class", "mfd-readout-box");
            builder.AddAttribute(64, "style", "width:100%; box-sizing:border-box; display:flex; align-items:baseline; justify-content:space-between;");
            builder.OpenElement(65, "span");
            builder.AddAttribute(66, "style", "font-size:22px;");
            // Invariant uppercasing keeps the displayed name independent of the machine's culture.
            builder.AddContent(67, e.Materiale.ToUpperInvariant());
            builder.CloseElement();
            builder.OpenElement(69, "span");
            builder.AddAttribute(70, "style", "font-size:13px; opacity:0.8;");
            builder.AddContent(71, "TIER ");
            // Tier is a string; for a learned signature with no table entry it is empty, so only
            // "TIER " shows.
            builder.AddContent(72, e.Tier);
            builder.CloseElement();
            builder.CloseElement();

            builder.OpenElement(73, "div");
            builder.AddAttribute(74, "style", "display:flex; gap:10px; margin-top:10px;");
            builder.OpenElement(75, "div");
            builder.AddAttribute(76, "style", "flex:1;");
            builder.AddMarkupContent(77, "<span class=\"mfd-readout-label\">FIRMA LETTA</span>");
            builder.OpenElement(78, "div");
            builder.AddAttribute(79, "class", "mfd-readout-box");
            builder.AddAttribute(80, "style", "width:100%; box-sizing:border-box; font-size:15px;");
            // For a number match this is the candidate that matched, which may be the read number
            // without its first digit; a match by material name leaves it at 0.
            builder.AddContent(81, e.FirmaLetta);
            builder.CloseElement();
            builder.CloseElement();
            // The cluster box appears only when the read value matched a table signature times 2
            // to 12. Example: with a table signature of 3000, a reading of 9010 gives m = 3 and
            // diff 10, within the tolerance of 15, so "×3" is shown.
            if (e.Moltiplicatore > 1)
            {
                builder.OpenElement(82, "div");
                builder.AddAttribute(83, "style", "flex:1;");
                builder.AddMarkupContent(84, "<span class=\"mfd-readout-label\">CLUSTER</span>");
                builder.OpenElement(85, "div");
                builder.AddAttribute(86, "class", "mfd-readout-box");
                builder.AddAttribute(87, "style", "width:100%; box-sizing:border-box; font-size:15px;");
                builder.AddContent(88, "×");
                builder.AddContent(89, e.Moltiplicatore);
                builder.CloseElement();
                builder.CloseElement();
            }
            builder.CloseElement();
        }
        else if (MiningOcr.UltimoRisultato is { Trovato: false } sconosciuto)
        {
            builder.AddMarkupContent(90, "<span class=\"mfd-readout-label\">STATO</span>");
            builder.AddMarkupContent(91, "<div class=\"mfd-readout-box\" style=\"width:100%; box-sizing:border-box; border-color:#E0904F; color:#E0904F;\">SCONOSCIUTO</div>");
            builder.OpenComponent<MudText>(92);
            builder.AddAttribute(93, "Typo", Typo.overline);
            builder.AddAttribute(94, "Color", Color.Secondary);
            builder.AddAttribute(95, "Class", "mt-2");
            builder.AddAttribute(96, "ChildContent", (RenderFragment)(b =>
            {
                b.AddContent(97, "Firma letta: ");
                b.AddContent(98, sconosciuto.FirmaLetta);
                b.AddContent(99, " — nessuna corrispondenza nota");
            }));
            builder.CloseComponent();
        }
        else
        {
            // Reached when configured, not paused, no error and no result yet.
            builder.OpenElement(100, "div");
            builder.AddAttribute(101, "style", "flex:1; display:flex; flex-direction:column; align-items:center; justify-content:center; gap:10px;");
            builder.OpenComponent<MudText>(102);
            builder.AddAttribute(103, "Typo", Typo.body1);
            builder.AddAttribute(104, "Color", Color.Secondary);
            builder.AddAttribute(105, "Class", "mfd-blink");
            builder.AddAttribute(106, "Style", "letter-spacing:0.1em;");
            builder.AddAttribute(107, "ChildContent", (RenderFragment)(b => b.AddContent(108, "IN ASCOLTO...")));
            builder.CloseComponent();
            builder.OpenElement(110, "div");
            builder.AddAttribute(111, "style", "width:70%;");
            builder.OpenComponent<MudProgressLinear>(112);
            builder.AddAttribute(113, "Indeterminate", true);
            builder.AddAttribute(114, "Color", Color.Primary);
            builder.AddAttribute(115, "Size", Size.Small);
            builder.AddAttribute(116, "Class", "mfd-scanbar");
            builder.CloseComponent();
            builder.CloseElement();
            builder.CloseElement();
        }

        // Testo grezzo letto dall'OCR, in fondo al pannello.
        if (MiningOcr.AreaConfigurata && !string.IsNullOrEmpty(MiningOcr.UltimoTestoOcr))
        {
            // This growing spacer pushes the divider and the OCR text to the bottom of the column
            // panel.
            builder.AddMarkupContent(117, "<div style=\"flex:1 1 auto;\"></div>");
            builder.OpenComponent<MudDivider>(118);
            builder.AddAttribute(119, "Class", "my-1");
            builder.CloseComponent();
            builder.OpenComponent<MudText>(121);
            builder.AddAttribute(122, "Typo", Typo.overline);
            builder.AddAttribute(123, "Color", Color.Secondary);
            builder.AddAttribute(124, "Style", "opacity:0.7; font-size:10px;");
            builder.AddAttribute(125, "ChildContent", (RenderFragment)(b =>
            {
                // The surrounding quotes make leading or trailing spaces in the OCR text visible.
                b.AddContent(126, "OCR: \"");
                b.AddContent(127, MiningOcr.UltimoTestoOcr);
                b.AddContent(128, "\"");
            }));
            builder.CloseComponent();
        }
        // Closes the central panel; the second gauge and the closing of the body and root divs
        // follow.
        builder.CloseElement();

        builder.AddMarkupContent(129, "<div class=\"mfd-gauge\"></div>");
        builder.CloseElement();
        builder.CloseElement();
    }

    /// <summary>
    /// Si iscrive alle notifiche di cambio stato dello scanner.
    /// </summary>
    protected override void OnInitialized()
    {
        // Paired with the unsubscription in Dispose.
        MiningOcr.StatoCambiato += OnMiningStatoCambiato;
    }

    /// <summary>
    /// Scatena il ridisegno quando il backend segnala una variazione dello stato.
    /// </summary>
    private void OnMiningStatoCambiato()
    {
        // The service raises the event from its Task.Run reading loop, off the renderer's context;
        // InvokeAsync moves StateHasChanged onto that context, where it must run.
        InvokeAsync(StateHasChanged);
    }

    /// <summary>Avvia la procedura di selezione dell'area OCR sul monitor.</summary>
    private async Task SelezionaAreaScannerAsync()
    {
        // Requests a render so the select button shows as disabled while the selection runs.
        _scannerBusy = true;
        StateHasChanged();
        try
        {
            // The returned bool (true only for an accepted area larger than 5 by 5 pixels) is not
            // used; an accepted area already raises StatoCambiato.
            await MiningOcr.SelezionaAreaAsync();
        }
        finally
        {
            // In finally so the button is re-enabled even if the selection throws.
            _scannerBusy = false;
            StateHasChanged();
        }
    }

    /// <summary>
    /// Rimuove il gestore dell'evento per evitare memory leak tra i cicli di vita.
    /// </summary>
    public void Dispose()
    {
        // Without this the service would keep a reference to the component and call back into it
        // after disposal.
        MiningOcr.StatoCambiato -= OnMiningStatoCambiato;
    }
}

/*
 * Renders the overlay's root layout as a hand-written render tree. It installs the MudBlazor theme
 * provider in dark mode with the shared OverlayTheme palette, then the popover, dialog and
 * snackbar providers, and finally OverlayPage. The providers come before the page so that its
 * MudBlazor components find them when they render.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using MudBlazor;
using StarCitizenOverlay;

namespace StarCitizenOverlay.Components
{
    public class OverlayApp : ComponentBase
    {
        protected override void BuildRenderTree(RenderTreeBuilder builder)
        {
            // Sequence numbers 0 to 10 are fixed literals, so Blazor's diffing matches the same
            // frames on every render. IsDarkMode true is what makes the PaletteDark colours of
            // OverlayTheme apply.
            builder.OpenComponent<MudThemeProvider>(0);
            builder.AddComponentParameter(1, nameof(MudThemeProvider.Theme), OverlayTheme.Theme);
            builder.AddComponentParameter(2, nameof(MudThemeProvider.IsDarkMode), true);
            builder.CloseComponent();
            // These markup frames only add whitespace between the providers and carry no content.
            builder.AddMarkupContent(3, "\n");

            builder.OpenComponent<MudPopoverProvider>(4);
            builder.CloseComponent();
            builder.AddMarkupContent(5, "\n");

            builder.OpenComponent<MudDialogProvider>(6);
            builder.CloseComponent();
            builder.AddMarkupContent(7, "\n");

            builder.OpenComponent<MudSnackbarProvider>(8);
            builder.CloseComponent();
            builder.AddMarkupContent(9, "\n\n");

            builder.OpenComponent<OverlayPage>(10);
            builder.CloseComponent();
        }
    }
}

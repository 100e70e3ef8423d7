/*
 * Defines the single shared MudTheme used by the overlay. It sets only the dark palette and a 3px
 * default corner radius. OverlayApp passes this theme with dark mode enabled. Background, surface,
 * appbar and drawer colours are rgba values with alpha below 1, so what lies behind the window
 * stays partly visible.
 */
using MudBlazor;

namespace StarCitizenOverlay
{
    /// <summary>
    /// Tema dell'overlay: verde su sfondo semi-trasparente.
    /// </summary>
    public static class OverlayTheme
    {
        /// <summary>
        /// The get-only auto-property is built once, when the class is first used, and every caller
        /// receives the same instance.
        /// </summary>
        public static MudTheme Theme { get; } = new()
        {
            PaletteDark = new PaletteDark
            {
                Primary = "#33FF6A",
                Secondary = "#145C2A",
                Background = "rgba(4, 16, 8, 0.55)",
                Surface = "rgba(6, 22, 12, 0.62)",
                AppbarBackground = "rgba(6, 22, 12, 0.78)",
                DrawerBackground = "rgba(6, 22, 12, 0.78)",
                TextPrimary = "#CFFFCF",
                TextSecondary = "#5FAE5F",
                ActionDefault = "#5FAE5F",
                Divider = "#13401F",
                LinesDefault = "#13401F",
                TableLines = "#13401F",
                BackgroundGray = "rgba(10, 50, 20, 0.35)"
            },
            LayoutProperties = new LayoutProperties
            {
                DefaultBorderRadius = "3px"
            }
        };
    }
}

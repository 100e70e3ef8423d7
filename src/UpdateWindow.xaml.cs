/*
 * Shows an offer to update from the current version to the manifest's version, with the release
 * notes. Pressing Aggiorna downloads the installer with progress, launches it and shuts the
 * application down. Whether _cts is null decides the second button's role. While a download runs
 * it cancels it; otherwise it closes the window. Cancellation or any failure resets the buttons so
 * the user can retry or close.
 */
using System;
using System.Threading;
using System.Windows;
using StarCitizenOverlay.Services;

namespace StarCitizenOverlay
{
    public partial class UpdateWindow : Window
    {
        private readonly UpdateManifest _manifest;
        /// <summary>
        /// Non-null only while a download is running, from Aggiorna_Click until Reimposta.
        /// </summary>
        private CancellationTokenSource? _cts;

        public UpdateWindow(UpdateManifest manifest)
        {
            InitializeComponent();
            _manifest = manifest;

            VersioneAttuale.Text = "v" + UpdateService.CurrentVersionText;
            VersioneNuova.Text = "v" + manifest.Version;
            // An empty notes list falls back to a single generic line.
            NoteList.ItemsSource = manifest.Notes.Count > 0
                ? manifest.Notes
                : new[] { "Miglioramenti e correzioni." };
        }

        private async void Aggiorna_Click(object sender, RoutedEventArgs e)
        {
            _cts = new CancellationTokenSource();
            AggiornaButton.IsEnabled = false;
            PiuTardiButton.Content = "ANNULLA";
            Progresso.Visibility = Visibility.Visible;
            Progresso.IsIndeterminate = true;
            Stato.Visibility = Visibility.Visible;
            Stato.Text = "Download in corso...";

            try
            {
                // Progress<T> posts each report to the context that created it, here the UI
                // thread, so the controls can be updated directly. A negative value switches to
                // indeterminate mode. Otherwise p is a 0–1 fraction: 0.37 gives a bar value of 37,
                // and P0 formats it as a whole percentage.
                var progress = new Progress<double>(p =>
                {
                    if (p < 0)
                    {
                        Progresso.IsIndeterminate = true;
                    }
                    else
                    {
                        Progresso.IsIndeterminate = false;
                        Progresso.Value = p * 100;
                        Stato.Text = $"Download in corso... {p:P0}";
                    }
                });

                var path = await UpdateService.DownloadAsync(_manifest, progress, _cts.Token);

                Stato.Text = "Avvio dell'installazione: Nexus Eye si riaprirà da solo.";
                // The app shuts down right after launching the installer.
                UpdateService.LaunchInstaller(path);
                System.Windows.Application.Current.Shutdown();
            }
            catch (OperationCanceledException)
            {
                Reimposta("Download annullato.");
            }
            catch (Exception ex)
            {
                Reimposta("Aggiornamento non riuscito: " + ex.Message);
            }
        }

        private void Reimposta(string messaggio)
        {
            Progresso.Visibility = Visibility.Collapsed;
            Stato.Text = messaggio;
            AggiornaButton.IsEnabled = true;
            AggiornaButton.Content = "RIPROVA";
            PiuTardiButton.Content = "CHIUDI";
            // The source is disposed and cleared, so PiuTardi_Click closes the window instead of
            // cancelling.
            _cts?.Dispose();
            _cts = null;
        }

        private void PiuTardi_Click(object sender, RoutedEventArgs e)
        {
            if (_cts is not null)
            {
                // Cancel only signals the token; the window is reset in Aggiorna_Click's catch
                // once the download stops.
                _cts.Cancel();
            }
            else
            {
                Close();
            }
        }
    }
}

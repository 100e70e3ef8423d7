using System;
using System.ComponentModel;
using System.Windows;
using Microsoft.Extensions.DependencyInjection;
using MudBlazor.Services;
using StarCitizenOverlay.Services;

namespace StarCitizenOverlay
{
    /// <summary>
    /// Finestra overlay, sempre in primo piano, che ospita la pagina scanner.
    /// </summary>
    public partial class MainWindow : Window
    {
        private readonly ServiceProvider _servizi;

        public MainWindow()
        {
            InitializeComponent();

            var servizi = new ServiceCollection();
            servizi.AddBlazorWebView();
            servizi.AddMudServices();
            servizi.AddSingleton<MiningOcrService>();
            _servizi = servizi.BuildServiceProvider();
            BlazorView.Services = _servizi;

            var posizione = WindowSettings.Load();
            if (posizione.Configurata)
            {
                WindowStartupLocation = WindowStartupLocation.Manual;
                Left = posizione.Left;
                Top = posizione.Top;
            }

            ContentRendered += OnContentRendered;
            Closing += OnClosing;
            Closed += OnClosed;
        }

        /// <summary>Una volta mostrata, cerca una versione più recente.</summary>
        private async void OnContentRendered(object? sender, EventArgs e)
        {
            ContentRendered -= OnContentRendered;
            var manifest = await UpdateService.CheckAsync();
            if (manifest is not null)
            {
                new UpdateWindow(manifest) { Owner = this }.Show();
            }
        }

        private void OnClosing(object? sender, CancelEventArgs e)
        {
            new WindowSettings { Left = Left, Top = Top, Configurata = true }.Save();
        }

        /// <summary>
        /// Ferma il ciclo di lettura. I servizi di MudBlazor si liberano solo in modo asincrono,
        /// quindi non si chiude l'intero provider.
        /// </summary>
        private void OnClosed(object? sender, EventArgs e)
        {
            _servizi.GetRequiredService<MiningOcrService>().Dispose();
        }
    }
}

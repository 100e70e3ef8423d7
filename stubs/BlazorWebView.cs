// Stand-in for the WPF BlazorWebView control (package Microsoft.AspNetCore.Components.WebView.Wpf),
// which the package registry does not serve. Only the members that MainWindow uses; the work is
// handed on to the served packages: a Microsoft.Web.WebView2 WPF control shows the page, and a
// WebViewManager from Microsoft.AspNetCore.Components.WebView runs the Blazor components in it.
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.Extensions.FileProviders;
using Microsoft.Web.WebView2.Core;
using WebView2Control = Microsoft.Web.WebView2.Wpf.WebView2;

namespace Microsoft.AspNetCore.Components.WebView.Wpf;

/// <summary>Componente radice da aggiungere alla pagina nel punto indicato dal selettore CSS.</summary>
public sealed class RootComponent
{
    public string Selector { get; set; } = "";
    public Type ComponentType { get; set; } = default!;
}

/// <summary>Controllo WPF che mostra componenti Blazor in un WebView2.</summary>
public sealed class BlazorWebView : ContentControl
{
    /// <summary>Origine privata: le richieste verso di essa non escono dal programma.</summary>
    private const string AppOrigin = "https://0.0.0.0/";

    /// <summary>Collega l'interfaccia che blazor.webview.js si aspetta ai messaggi di WebView2.</summary>
    private const string PonteMessaggi =
        "window.external = {" +
        " sendMessage: m => window.chrome.webview.postMessage(m)," +
        " receiveMessage: cb => window.chrome.webview.addEventListener('message', e => cb(e.data)) };";

    private readonly WebView2Control _webView = new();

    /// <summary>Pagina ospite, relativa alla cartella del programma.</summary>
    public string HostPage { get; set; } = "";
    public IServiceProvider Services { get; set; } = default!;
    public List<RootComponent> RootComponents { get; } = new();

    public BlazorWebView()
    {
        Content = _webView;
        Loaded += OnLoaded;
    }

    private async void OnLoaded(object sender, RoutedEventArgs e)
    {
        Loaded -= OnLoaded;
        await _webView.EnsureCoreWebView2Async();
        await _webView.CoreWebView2.AddScriptToExecuteOnDocumentCreatedAsync(PonteMessaggi);

        var cartella = Path.Combine(AppContext.BaseDirectory, Path.GetDirectoryName(HostPage) ?? "");
        var manager = new Manager(_webView, Services, new PhysicalFileProvider(cartella), Path.GetFileName(HostPage));
        foreach (var radice in RootComponents)
        {
            await manager.Dispatcher.InvokeAsync(() =>
                manager.AddRootComponentAsync(radice.ComponentType, radice.Selector, ParameterView.Empty));
        }
        manager.Navigate("/");
    }

    private sealed class Manager : WebViewManager
    {
        private readonly WebView2Control _webView;

        public Manager(WebView2Control webView, IServiceProvider services, IFileProvider files, string hostPage)
            : base(services, Components.Dispatcher.CreateDefault(), new Uri(AppOrigin), files,
                new JSComponentConfigurationStore(), hostPage)
        {
            _webView = webView;
            var core = webView.CoreWebView2;
            core.AddWebResourceRequestedFilter(AppOrigin + "*", CoreWebView2WebResourceContext.All);
            core.WebResourceRequested += (_, e) =>
            {
                // Una navigazione verso un percorso che non è un file riceve la pagina ospite.
                var documento = e.ResourceContext == CoreWebView2WebResourceContext.Document;
                if (TryGetResponseContent(e.Request.Uri, documento, out var stato, out var messaggio, out var contenuto, out var intestazioni))
                {
                    var testata = string.Join("\r\n", intestazioni.Select(h => h.Key + ": " + h.Value));
                    e.Response = core.Environment.CreateWebResourceResponse(contenuto, stato, messaggio, testata);
                }
            };
            core.WebMessageReceived += (_, e) => MessageReceived(new Uri(e.Source), e.TryGetWebMessageAsString());
        }

        protected override void NavigateCore(Uri absoluteUri) =>
            _webView.CoreWebView2.Navigate(absoluteUri.AbsoluteUri);

        /// <summary>Il renderer può chiamare da un altro thread: WebView2 vuole quello della finestra.</summary>
        protected override void SendMessage(string message) =>
            _webView.Dispatcher.BeginInvoke(() => _webView.CoreWebView2.PostWebMessageAsString(message));
    }
}

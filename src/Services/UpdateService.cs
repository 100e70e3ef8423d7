/*
 * Finds, downloads and starts an application update. CheckAsync fetches a JSON manifest and
 * returns it only when its version is newer than the running one and its setup URL is absolute
 * HTTPS; otherwise it returns null. The caller passes that manifest to DownloadAsync, which saves
 * the installer to a temp folder, reports progress, checks the SHA-256 when one is given and
 * returns an .exe path. That path then goes to LaunchInstaller. Both network steps share one
 * HttpClient with a 20-second timeout.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Net.Http;
using System.Reflection;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Threading;
using System.Threading.Tasks;

namespace StarCitizenOverlay.Services;

public sealed class UpdateManifest
{
    [JsonPropertyName("version")]  public string Version  { get; set; } = "";
    [JsonPropertyName("setupUrl")] public string SetupUrl { get; set; } = "";
    [JsonPropertyName("notes")]    public List<string> Notes { get; set; } = [];
    [JsonPropertyName("sha256")]   public string? Sha256  { get; set; }
}

public static class UpdateService
{
    private static readonly HttpClient Http = new() { Timeout = TimeSpan.FromSeconds(20) };
    /// <summary>
    /// Taken from the entry assembly and normalized to three parts, falling back to 1.0.0 when no
    /// version is available.
    /// </summary>
    public static Version CurrentVersion { get; } =
        Normalizza(Assembly.GetEntryAssembly()?.GetName().Version ?? new Version(1, 0, 0));

    public const string ManifestUrl = "https://updates.example/download/app-version.json";
    public static string CurrentVersionText => CurrentVersion.ToString();

    // Rende identici "1.0.0.0" (installato) e "1.0.0" (manifest).
    private static Version Normalizza(Version v) =>
        new(v.Major, Math.Max(v.Minor, 0), Math.Max(v.Build, 0));

    public static async Task<UpdateManifest?> CheckAsync()
    {
        // Any exception, such as a timeout, an HTTP error or malformed JSON, also yields null, so
        // callers cannot tell a failure from "no update".
        try
        {
            // This 10-second limit covers only the manifest request and is stricter than the
            // client's 20-second timeout.
            using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(10));
            // The tick count makes every request URL unique, so a cached copy of the manifest is
            // not returned.
            var stamp = DateTime.UtcNow.Ticks.ToString();
            var json = await Http.GetStringAsync(ManifestUrl + "?t=" + stamp, cts.Token);
            var manifest = JsonSerializer.Deserialize<UpdateManifest>(json);
            if (manifest is null || !Version.TryParse(manifest.Version, out var v)) return null;
            if (!Uri.TryCreate(manifest.SetupUrl, UriKind.Absolute, out var url) || url.Scheme != Uri.UriSchemeHttps)
                return null;
            return Normalizza(v) > CurrentVersion ? manifest : null;
        }
        catch { return null; }
    }

    public static async Task<string> DownloadAsync(UpdateManifest manifest, IProgress<double> progress, CancellationToken token)
    {
        var cartella = Path.Combine(Path.GetTempPath(), "ZenmeNexUpdate");
        // Removing the whole folder gives each download a clean start, and a later zip extraction
        // does not collide with files left from an earlier run.
        if (Directory.Exists(cartella)) Directory.Delete(cartella, true);
        Directory.CreateDirectory(cartella);

        var uri = new Uri(manifest.SetupUrl);
        var nomeFile = Path.GetFileName(uri.LocalPath);
        // Used when the URL path has no file name, for example when it ends with a slash.
        if (string.IsNullOrWhiteSpace(nomeFile)) nomeFile = "ZenmeNex-Setup.exe";
        var percorso = Path.Combine(cartella, nomeFile);

        // ResponseHeadersRead lets the body be streamed in chunks for progress. Closing this block
        // disposes the file stream before hashing or extraction.
        using (var risposta = await Http.GetAsync(uri, HttpCompletionOption.ResponseHeadersRead, token))
        {
            risposta.EnsureSuccessStatusCode();
            var totale = risposta.Content.Headers.ContentLength;
            await using var origine = await risposta.Content.ReadAsStreamAsync(token);
            await using var destinazione = File.Create(percorso);
            var buffer = new byte[81920];
            long letti = 0;
            int n;
            while ((n = await origine.ReadAsync(buffer, token)) > 0)
            {
                await destinazione.WriteAsync(buffer.AsMemory(0, n), token);
                letti += n;
                // Reports a fraction from 0 to 1 when Content-Length is known, for example 40960
                // of 81920 bytes gives 0.5. Otherwise it reports -1.
                progress.Report(totale > 0 ? (double)letti / totale.Value : -1);
            }
        }

        // Verifica d'integrità con l'hash pubblicato nel manifest.
        // Se il manifest non contiene hash, si salta.
        if (!string.IsNullOrWhiteSpace(manifest.Sha256))
        {
            var calcolato = await CalcolaSha256Async(percorso, token);
            // ToHexString returns uppercase hex, so the comparison ignores case and trims the
            // manifest value.
            if (!calcolato.Equals(manifest.Sha256.Trim(), StringComparison.OrdinalIgnoreCase))
            {
                File.Delete(percorso);
                throw new InvalidDataException("Il file scaricato non corrisponde al controllo di integrità (SHA-256).");
            }
        }

        // Formato preferito: un solo .exe.
        // Lo zip resta accettato per compatibilità.
        if (percorso.EndsWith(".zip", StringComparison.OrdinalIgnoreCase))
        {
            var estratto = Path.Combine(cartella, "estratto");
            ZipFile.ExtractToDirectory(percorso, estratto);
            var exe = Directory.GetFiles(estratto, "*.exe", SearchOption.AllDirectories);
            if (exe.Length == 0) throw new FileNotFoundException("Lo zip scaricato non contiene nessun installer (.exe).");
            // Returns the first .exe found by the recursive search.
            return exe[0];
        }

        return percorso;
    }

    private static async Task<string> CalcolaSha256Async(string percorso, CancellationToken token)
    {
        await using var stream = File.OpenRead(percorso);
        var hash = await SHA256.HashDataAsync(stream, token);
        return Convert.ToHexString(hash);
    }

    public static void LaunchInstaller(string setupPath)
    {
        // The switches are passed unchanged to the installer, and UseShellExecute lets the shell
        // start the file.
        Process.Start(new ProcessStartInfo
        {
            FileName  = setupPath,
            Arguments = "/SILENT /SUPPRESSMSGBOXES /CLOSEAPPLICATIONS /NORESTART /SP-",
            UseShellExecute = true
        });
    }
}

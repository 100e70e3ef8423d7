/*
 * Tests UpdateService.DownloadAsync against a small HTTP server on the loopback address. The cases
 * are a plain download that reports progress and matches its SHA-256, a wrong hash that must throw
 * and leave no file behind, and a zip package. From the zip the extracted installer's path is
 * returned, or FileNotFoundException is thrown when there is none.
 */
using System.IO.Compression;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using StarCitizenOverlay.Services;

namespace StarCitizenOverlay.Tests;

public class UpdateServiceTests
{
    /// <summary>Serves the same bytes at every path, on a free port of 127.0.0.1.</summary>
    private sealed class Server : IDisposable
    {
        private readonly HttpListener _listener = new();
        public string Indirizzo { get; }

        public Server(byte[] dati)
        {
            // Port 0 lets the system choose a free port. The TcpListener is stopped right away so
            // HttpListener can take that same port.
            var libero = new TcpListener(IPAddress.Loopback, 0);
            libero.Start();
            Indirizzo = $"http://127.0.0.1:{((IPEndPoint)libero.LocalEndpoint).Port}/";
            libero.Stop();
            _listener.Prefixes.Add(Indirizzo);
            _listener.Start();
            // The discarded task answers every request with the whole array, after setting
            // Content-Length to its length. It ignores the path, so any file name in the URL
            // works.
            _ = Task.Run(async () =>
            {
                // When Dispose closes the listener, the pending GetContextAsync throws inside this
                // task, which ends the loop.
                while (_listener.IsListening)
                {
                    var richiesta = await _listener.GetContextAsync();
                    richiesta.Response.ContentLength64 = dati.Length;
                    await richiesta.Response.OutputStream.WriteAsync(dati);
                    richiesta.Response.Close();
                }
            });
        }

        public void Dispose() => _listener.Close();
    }

    /// <summary>
    /// Records every reported value in order, so a test can check the last one.
    /// </summary>
    private sealed class Avanzamento : IProgress<double>
    {
        public List<double> Valori { get; } = [];
        public void Report(double value) => Valori.Add(value);
    }

    /// <summary>
    /// The hash defaults to null, and the zip tests download with that value.
    /// </summary>
    private static Task<string> Scarica(Server server, string file, string? sha256 = null) =>
        UpdateService.DownloadAsync(new UpdateManifest { SetupUrl = server.Indirizzo + file, Sha256 = sha256 },
            new Avanzamento(), CancellationToken.None);

    [Fact]
    public async Task Il_file_arriva_con_l_avanzamento_e_l_hash_giusto()
    {
        // The expected hash is the lowercase hex of the served bytes, 64 characters like the
        // all-zero string used in the mismatch test.
        var dati = RandomNumberGenerator.GetBytes(200_000);
        using var server = new Server(dati);
        var avanzamento = new Avanzamento();
        var manifest = new UpdateManifest
        {
            SetupUrl = server.Indirizzo + "setup.exe",
            Sha256 = Convert.ToHexString(SHA256.HashData(dati)).ToLowerInvariant(),
        };

        var percorso = await UpdateService.DownloadAsync(manifest, avanzamento, CancellationToken.None);

        Assert.Equal(dati, File.ReadAllBytes(percorso));
        Assert.NotEmpty(avanzamento.Valori);
        Assert.Equal(1.0, avanzamento.Valori[^1]);
    }

    [Fact]
    public async Task Un_hash_sbagliato_scarta_il_file()
    {
        using var server = new Server([1, 2, 3]);

        await Assert.ThrowsAsync<InvalidDataException>(() => Scarica(server, "setup.exe", new string('0', 64)));
        // A rejected download must not stay in the update temp folder under the file name taken
        // from the URL.
        Assert.False(File.Exists(Path.Combine(Path.GetTempPath(), "ZenmeNexUpdate", "setup.exe")));
    }

    [Fact]
    public async Task Lo_zip_si_apre_e_restituisce_l_installer()
    {
        using (var conInstaller = new Server(Zip("cartella/setup.exe")))
        {
            // The installer sits in a subfolder of the zip, yet the returned path ends in
            // setup.exe, so the entry is found below the archive root.
            var percorso = await Scarica(conInstaller, "pacchetto.zip");
            Assert.Equal("setup.exe", Path.GetFileName(percorso));
            Assert.True(File.Exists(percorso));
        }

        using var senzaInstaller = new Server(Zip("leggimi.txt"));
        await Assert.ThrowsAsync<FileNotFoundException>(() => Scarica(senzaInstaller, "pacchetto.zip"));
    }

    private static byte[] Zip(string voce)
    {
        using var memoria = new MemoryStream();
        // The archive is disposed before ToArray so its closing records reach the stream. The
        // StreamWriter inside is disposed first, which flushes the entry.
        using (var zip = new ZipArchive(memoria, ZipArchiveMode.Create))
        {
            using var scrittura = new StreamWriter(zip.CreateEntry(voce).Open());
            scrittura.Write("contenuto");
        }
        return memoria.ToArray();
    }
}

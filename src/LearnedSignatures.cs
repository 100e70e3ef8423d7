using System;
using System.Collections.Generic;
using System.IO;
using System.Text.Json;

namespace StarCitizenOverlay
{
    /// <summary>
    /// Firme che la tabella non ha, imparate da un numero letto seguito dal nome del materiale.
    /// </summary>
    public sealed class LearnedSignatures
    {
        /// <summary>Firma imparata → nome del materiale.</summary>
        public Dictionary<int, string> Firme { get; set; } = new();

        private static string FilePath => Path.Combine(Config.SettingsDir, "learned-signatures.json");

        public static LearnedSignatures Load()
        {
            try
            {
                if (File.Exists(FilePath))
                {
                    var json = File.ReadAllText(FilePath);
                    var loaded = JsonSerializer.Deserialize<LearnedSignatures>(json);
                    if (loaded is not null)
                    {
                        return loaded;
                    }
                }
            }
            catch
            {
            }

            return new LearnedSignatures();
        }

        /// <summary>
        /// Registra la coppia (sostituisce un materiale già imparato per la stessa firma) e salva subito.
        /// </summary>
        public void Impara(int firma, string materiale)
        {
            Firme[firma] = materiale;
            Directory.CreateDirectory(Config.SettingsDir);
            File.WriteAllText(FilePath, JsonSerializer.Serialize(this));
        }

        /// <summary>Materiale della firma imparata più vicina, entro la tolleranza; null se nessuna.</summary>
        public string? Cerca(int firma, int tolleranza)
        {
            string? migliore = null;
            int scarto = int.MaxValue;
            foreach (var (appresa, materiale) in Firme)
            {
                var diff = Math.Abs(appresa - firma);
                if (diff <= tolleranza && diff < scarto)
                {
                    scarto = diff;
                    migliore = materiale;
                }
            }
            return migliore;
        }
    }
}

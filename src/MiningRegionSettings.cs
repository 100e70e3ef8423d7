/*
 * Keeps the screen rectangle to read as JSON in the settings folder. Load returns the saved
 * values, or a new instance with zero sides and Configurata false when the file is missing, cannot
 * be read or parsed, or deserializes to null. Save creates the folder first and overwrites the
 * file.
 */
using System.IO;
using System.Text.Json;

namespace StarCitizenOverlay
{
    /// <summary>
    /// Area dello schermo, in pixel, dove il gioco mostra il numero SIGNATURE.
    /// </summary>
    public sealed class MiningRegionSettings
    {
        public int X { get; set; }
        public int Y { get; set; }
        public int W { get; set; }
        public int H { get; set; }
        /// <summary>
        /// Configurata is what tells a chosen area from the default, since Load's fallback leaves
        /// it false.
        /// </summary>
        public bool Configurata { get; set; }

        private static string FilePath => Path.Combine(Config.SettingsDir, "mining-region.json");

        public static MiningRegionSettings Load()
        {
            try
            {
                if (File.Exists(FilePath))
                {
                    var json = File.ReadAllText(FilePath);
                    var loaded = JsonSerializer.Deserialize<MiningRegionSettings>(json);
                    if (loaded is not null)
                    {
                        return loaded;
                    }
                }
            }
            catch
            {
            }

            return new MiningRegionSettings();
        }

        public void Save()
        {
            Directory.CreateDirectory(Config.SettingsDir);
            File.WriteAllText(FilePath, JsonSerializer.Serialize(this));
        }
    }
}

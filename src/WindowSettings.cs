/*
 * Saves the window position and a Configurata flag as JSON under Config.SettingsDir. Load never
 * throws: a missing, unreadable or malformed file, or JSON null, gives a fresh instance at (0,0)
 * with Configurata false. Save creates the directory first and overwrites the file, and lets its
 * exceptions reach the caller.
 */
using System.IO;
using System.Text.Json;

namespace StarCitizenOverlay
{
    public sealed class WindowSettings
    {
        public double Left { get; set; }
        public double Top { get; set; }
        public bool Configurata { get; set; }

        private static string FilePath => Path.Combine(Config.SettingsDir, "window-position.json");

        public static WindowSettings Load()
        {
            try
            {
                if (File.Exists(FilePath))
                {
                    var json = File.ReadAllText(FilePath);
                    // Deserialization matches JSON names to property names, so renaming a property
                    // drops that saved value on the next load.
                    var loaded = JsonSerializer.Deserialize<WindowSettings>(json);
                    if (loaded is not null)
                    {
                        return loaded;
                    }
                }
            }
            catch
            {
            }

            return new WindowSettings();
        }

        public void Save()
        {
            Directory.CreateDirectory(Config.SettingsDir);
            File.WriteAllText(FilePath, JsonSerializer.Serialize(this));
        }
    }
}

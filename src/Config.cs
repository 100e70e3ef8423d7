using System;
using System.IO;

namespace StarCitizenOverlay
{
    public static class Config
    {
        /// <summary>
        /// Cartella delle impostazioni del programma, sotto i dati applicazione dell'utente.
        /// </summary>
        public static string SettingsDir =>
            Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "StarCitizenOverlay");
    }
}

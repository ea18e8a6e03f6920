/*
 * Fixed names and paths shared by the setup form and the uninstall routine. The install folder and
 * the uninstall registry key are both per-user, so that installing and uninstalling never need
 * administrator rights.
 */
using System;
using System.IO;

namespace NorleNia
{
    internal static class Config
    {
        public const string AppName = "BririDex";
        public const string ExeName = "BririDex.exe";
        public const string Publisher = "RalveNor";

        // O updater devolve a lista de arquivos + URL base
        // de onde baixar.
        public const string DefaultUpdaterUrl =
            "https://updates.example/new/briridex/updater.php";

        /// <summary>
        /// Resolves to a folder named after the app inside the current user's local application
        /// data. The form and the uninstall routine both read this property, so they always agree
        /// on the folder to fill or remove.
        /// </summary>
        public static string InstallDir
        {
            get
            {
                return Path.Combine(
                    Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                    AppName);
            }
        }
        public const string UninstallKey =
            @"Software\Microsoft\Windows\CurrentVersion\Uninstall\BririDex";
    }
}

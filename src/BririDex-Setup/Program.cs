/*
 * Starts the setup program. A "/auto" argument starts the install without a click, "/url="
 * replaces the default updater address and "/uninstall" runs the removal routine instead of the
 * form. The removal routine deletes the shortcuts and the uninstall registry key that the
 * installer created. It then leaves deleting the install folder to a delayed command shell,
 * because the uninstaller itself runs from that folder.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Windows.Forms;
using Microsoft.Win32;

namespace NorleNia
{
    internal static class Program
    {
        static void Uninstall()
        {
            if (MessageBox.Show("Remover o BririDex deste computador?\n\n" +
                    "Suas configurações (contas salvas, opções) ficam em " +
                    "%APPDATA%\\otcr\\BririDex.",
                    Config.AppName, MessageBoxButtons.YesNo, MessageBoxIcon.Question)
                != DialogResult.Yes) return;
            // Removal stops here if the client is running, before anything has been deleted.
            if (Process.GetProcessesByName(Path.GetFileNameWithoutExtension(Config.ExeName)).Length > 0)
            { MessageBox.Show("Feche o BririDex antes de desinstalar.", Config.AppName,
                MessageBoxButtons.OK, MessageBoxIcon.Warning); return; }

            Environment.SpecialFolder[] links = {
                Environment.SpecialFolder.Programs, Environment.SpecialFolder.DesktopDirectory };
            foreach (Environment.SpecialFolder f in links)
            {
                string lnk = Path.Combine(Environment.GetFolderPath(f), Config.AppName + ".lnk");
                if (File.Exists(lnk)) File.Delete(lnk);
            }
            // The false argument makes this a no-op when the key is already gone.
            Registry.CurrentUser.DeleteSubKeyTree(Config.UninstallKey, false);
            MessageBox.Show("BririDex removido.", Config.AppName,
                MessageBoxButtons.OK, MessageBoxIcon.Information);

            // O proprio uninstaller esta na pasta — cmd apaga tudo depois que ele sai.
            Process.Start(new ProcessStartInfo("cmd.exe",
                "/c timeout /t 2 /nobreak >nul & rmdir /s /q \"" + Config.InstallDir + "\"")
            { CreateNoWindow = true, UseShellExecute = false, WorkingDirectory = Path.GetTempPath() });
        }

        [STAThread]
        static void Main(string[] args)
        {
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);

            string updaterUrl = Config.DefaultUpdaterUrl;
            bool auto = false;
            // Arguments are read in order, so "/uninstall" takes effect at once and any later
            // arguments are ignored. "/url=" takes everything after its first five characters.
            foreach (string a in args)
            {
                if (a.Equals("/auto", StringComparison.OrdinalIgnoreCase)) auto = true;
                if (a.Equals("/uninstall", StringComparison.OrdinalIgnoreCase)) { Uninstall(); return; }
                if (a.StartsWith("/url=", StringComparison.OrdinalIgnoreCase)) updaterUrl = a.Substring(5);
            }
            Application.Run(new InstallForm(updaterUrl, auto));
        }
    }
}

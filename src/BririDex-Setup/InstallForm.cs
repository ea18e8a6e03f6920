/*
 * Shows a per-user install dialog and runs the install on a worker thread. The worker posts a
 * platform description to the updater URL and reads back a file map of paths and CRCs, a base URL,
 * an optional extra binary and an optional release. It downloads only the files whose local CRC
 * differs, using eight threads. It then copies this executable into the install folder as the
 * uninstaller, creates shortcuts and writes the per-user uninstall registry entry. Background
 * threads reach the controls only through Ui. The shared cancel flag, together with the
 * FormClosing handler, keeps the window open until the worker has finished.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Net;
using System.Threading;
using System.Windows.Forms;
using Microsoft.Win32;
using System.Web.Script.Serialization;

namespace NorleNia
{
    internal class InstallForm : Form
    {
        readonly string updaterUrl;
 
        readonly Label status = new Label();
        readonly Label detail = new Label();
        readonly ProgressBar progress = new ProgressBar();
        readonly CheckBox desktopShortcut = new CheckBox();
        readonly CheckBox launchAfter = new CheckBox();
        readonly Button installButton = new Button();
        readonly Button cancelButton = new Button();

        /// <summary>
        /// Set by the Cancel button or by a close attempt, and read by the installer and download
        /// threads. Those threads check it between files and before retrying a download.
        /// </summary>
        volatile bool cancel;
        /// <summary>
        /// Non-null from Start until the worker's final UI callback runs. While it is non-null,
        /// Cancel only raises the flag and does not close the window.
        /// </summary>
        Thread worker;

        public InstallForm(string updaterUrl, bool auto)
        {
            this.updaterUrl = updaterUrl;
            // In automatic mode the install starts as soon as the window is shown, and the client
            // is not launched afterwards.
            if (auto) Shown += delegate { launchAfter.Checked = false; Start(); };

            Text = "BririDex - Instalação";
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MaximizeBox = false;
            StartPosition = FormStartPosition.CenterScreen;
            ClientSize = new Size(460, 210);
            Font = new Font("Segoe UI", 9F);
            try { Icon = Icon.ExtractAssociatedIcon(Application.ExecutablePath); } catch {}

            var title = new Label { Text = "BririDex", Font = new Font("Segoe UI", 14F, FontStyle.Bold),
                AutoSize = true, Location = new Point(16, 12) };
            status.SetBounds(16, 52, 428, 20);
            status.Text = "Instala em " + Config.InstallDir;
            detail.SetBounds(16, 74, 428, 20);
            detail.ForeColor = Color.DimGray;
            detail.Text = "Baixa a versão mais nova do cliente. Não precisa de administrador.";
            progress.SetBounds(16, 100, 428, 20);

            desktopShortcut.Text = "Criar atalho na área de trabalho";
            desktopShortcut.Checked = true;
            desktopShortcut.SetBounds(16, 130, 260, 22);
            launchAfter.Text = "Abrir o cliente ao terminar";
            launchAfter.Checked = true;
            launchAfter.SetBounds(16, 152, 260, 22);

            installButton.Text = "Instalar";
            installButton.SetBounds(268, 172, 85, 28);
            installButton.Click += delegate { Start(); };
            cancelButton.Text = "Cancelar";
            cancelButton.SetBounds(359, 172, 85, 28);
            // With no install running, Cancel closes the window at once. Otherwise the worker
            // notices the flag and closes the window itself.
            cancelButton.Click += delegate { cancel = true; if (worker == null) Close(); };
            AcceptButton = installButton;

            Controls.AddRange(new Control[] { title, status, detail, progress,
                desktopShortcut, launchAfter, installButton, cancelButton });
            // Blocks closing while the worker is alive and turns the close into a cancel request.
            // The worker's final callback clears worker before calling Close, so that second close
            // is allowed through.
            FormClosing += delegate(object s, FormClosingEventArgs e)
            {
                if (worker != null && worker.IsAlive) { cancel = true; e.Cancel = true; }
            };
        }

        /// <summary>
        /// Queues the action onto the UI thread without waiting for it. If the window handle does
        /// not exist yet, the update is dropped.
        /// </summary>
        void Ui(Action a) { if (IsHandleCreated) BeginInvoke(a); }
        void SetStatus(string text, string sub)
        {
            Ui(delegate { status.Text = text; if (sub != null) detail.Text = sub; });
        }

        /// <summary>
        /// Locks the options and copies the checkbox values on the UI thread, because the worker
        /// must not read controls directly. Any exception from Install sets exit code 1.
        /// </summary>
        void Start()
        {
            installButton.Enabled = false;
            desktopShortcut.Enabled = false;
            launchAfter.Enabled = false;
            bool wantDesktop = desktopShortcut.Checked;
            bool wantLaunch = launchAfter.Checked;
            worker = new Thread(delegate()
            {
                try
                {
                    Install(wantDesktop);
                    Ui(delegate
                    {
                        if (wantLaunch)
                            Process.Start(new ProcessStartInfo(
                                Path.Combine(Config.InstallDir, Config.ExeName))
                            { WorkingDirectory = Config.InstallDir });
                        // Worker is cleared before Close so that the FormClosing handler lets this
                        // close through.
                        worker = null;
                        Close();
                    });
                }
                catch (Exception ex)
                {
                    Environment.ExitCode = 1;
                    Ui(delegate
                    {
                        worker = null;
                        // A cancel also ends up in this branch, through the "cancelado" exception,
                        // but it shows no error box.
                        if (!cancel)
                            MessageBox.Show(this, "A instalação falhou:\n\n" + ex.Message,
                                Text, MessageBoxButtons.OK, MessageBoxIcon.Error);
                        Close();
                    });
                }
            });
            worker.IsBackground = true;
            worker.Start();
        }

        // Cada caminho da lista codificado segmento a segmento.
        static string EncodePath(string rel)
        {
            // Escapes each segment on its own so that the slashes are kept. For example, "/data/a
            // b.dll" becomes "data/a%20b.dll".
            var parts = rel.TrimStart('/').Split('/');
            for (int i = 0; i < parts.Length; i++)
                parts[i] = Uri.EscapeDataString(parts[i]);
            return string.Join("/", parts);
        }

        void Install(bool wantDesktop)
        {
            // Matches running processes by the executable name without ".exe". Replacing the
            // client's files while it runs is refused.
            if (Process.GetProcessesByName(
                Path.GetFileNameWithoutExtension(Config.ExeName)).Length > 0)
                throw new Exception("Feche o BririDex antes de instalar.");

            SetStatus("Consultando o servidor...", updaterUrl);
            ServicePointManager.DefaultConnectionLimit = 16;
            // Adds TLS 1.2 to whatever protocols are already enabled rather than replacing them.
            // The connection limit of 16 leaves room for the eight download threads.
            ServicePointManager.SecurityProtocol |= SecurityProtocolType.Tls12;
            string json;
            using (var c = new WebClient())
            {
                c.Headers[HttpRequestHeader.ContentType] = "application/json";
                c.Encoding = System.Text.Encoding.UTF8;
                // The response is expected to be a JSON object. It has either an "error" key, or
                // "url" and "files", plus optional "binary" and "release".
                json = c.UploadString(updaterUrl,
                    "{\"platform\":\"WIN32-WGL\",\"os\":\"windows\",\"build\":\"installer\"}");
            }

            var ser = new JavaScriptSerializer { MaxJsonLength = int.MaxValue };
            var root = ser.Deserialize<Dictionary<string, object>>(json);
            if (root.ContainsKey("error"))
                throw new Exception("Servidor: " + root["error"]);

            string baseUrl = ((string)root["url"]).TrimEnd('/');
            var files = new List<KeyValuePair<string, string>>();
            // "files" maps a relative path to its CRC hex. It is copied into a list so that the
            // threads can claim entries by index.
            foreach (DictionaryEntry e in new Hashtable((IDictionary)root["files"]))
                files.Add(new KeyValuePair<string, string>((string)e.Key, (string)e.Value));
            // The extra binary is added to the same list and so goes through the same
            // check-and-download path.
            if (root.ContainsKey("binary"))
            {
                var b = (IDictionary<string, object>)root["binary"];
                files.Add(new KeyValuePair<string, string>(
                    (string)b["file"], (string)b["checksum"]));
            }

            string dir = Config.InstallDir;
            Directory.CreateDirectory(dir);

            // ---------- baixa os arquivos em paralelo ----------
            int total = files.Count, done = 0;
            long bytes = 0;
            Exception failure = null;
            // Starts at -1 because each thread claims a file with Interlocked.Increment, so the
            // first claim gets index 0 and no index is handed out twice.
            int next = -1;
            var threads = new List<Thread>();
            // Eight threads share one WebClient-free queue: each thread owns its WebClient and
            // takes the next index until the list runs out, a failure is recorded or a cancel is
            // requested.
            for (int t = 0; t < 8; t++)
            {
                var th = new Thread(delegate()
                {
                    using (var wc = new WebClient())
                    {
                        int idx;
                        while (failure == null && !cancel &&
                               (idx = Interlocked.Increment(ref next)) < total)
                        {
                            var entry = files[idx];
                            // Server paths use forward slashes and may start with one. Both are
                            // converted so the file lands under the install folder.
                            string dest = Path.Combine(dir,
                                entry.Key.TrimStart('/').Replace('/', '\\'));
                            try
                            {   // so baixa o que nao bate — reinstalacao e rapida
                                // An existing file whose CRC already matches is skipped. It still
                                // counts toward done but not toward bytes.
                                if (!File.Exists(dest) ||
                                    Crc32.Hex(File.ReadAllBytes(dest)) != entry.Value)
                                {
                                    byte[] data = null;
                                    for (int attempt = 1; ; attempt++)
                                    {
                                        try
                                        {
                                            data = wc.DownloadData(
                                                baseUrl + "/" + EncodePath(entry.Key));
                                            if (Crc32.Hex(data) != entry.Value)
                                                throw new Exception("arquivo corrompido (CRC)");
                                            break;
                                        }
                                        catch (Exception) when (attempt < 4 && !cancel)
                                        {
                                            // Up to four attempts per file, with waits of 500,
                                            // 1000 and 1500 ms between them. A CRC mismatch also
                                            // triggers a retry. The fourth failure, or any failure
                                            // after a cancel, falls through to the outer catch.
                                            Thread.Sleep(500 * attempt);
                                        }
                                    }
                                    Directory.CreateDirectory(Path.GetDirectoryName(dest));
                                    File.WriteAllBytes(dest, data);
                                    Interlocked.Add(ref bytes, data.Length);
                                }
                            }
                            catch (Exception ex)
                            {
                                // Records the failing path. The other threads see failure at their
                                // next loop check and stop taking new files.
                                failure = new Exception(entry.Key + ": " + ex.Message, ex);
                                break;
                            }
                            int n = Interlocked.Increment(ref done);
                            // The UI is refreshed every 25 files and on the last one. For example,
                            // n = 50 of total = 200 sets the bar to 25.
                            if (n % 25 == 0 || n == total)
                                Ui(delegate
                                {
                                    progress.Value = (int)(100L * n / total);
                                    status.Text = string.Format("Baixando arquivos: {0} de {1}", n, total);
                                    detail.Text = string.Format("{0:0.0} MB baixados",
                                        Interlocked.Read(ref bytes) / 1048576.0);
                                });
                        }
                    }
                });
                th.IsBackground = true;
                th.Start();
                threads.Add(th);
            }
            // Waits for every download thread before deciding the outcome. A cancel is reported
            // before any download failure.
            foreach (Thread th in threads) th.Join();
            if (cancel) throw new Exception("cancelado");
            if (failure != null) throw failure;

            // ---------- atalhos e registro ----------
            SetStatus("Criando atalhos...", null);
            string exe = Path.Combine(dir, Config.ExeName);
            string uninstaller = Path.Combine(dir, "Uninstall.exe");
            // Copies this setup executable into the install folder as the uninstaller, unless it
            // is already running from there, since a file cannot be copied onto itself.
            if (!string.Equals(Path.GetFullPath(Application.ExecutablePath), uninstaller,
                    StringComparison.OrdinalIgnoreCase))
                File.Copy(Application.ExecutablePath, uninstaller, true);

            string programs = Environment.GetFolderPath(Environment.SpecialFolder.Programs);
            Shortcuts.Create(Path.Combine(programs, Config.AppName + ".lnk"), exe, dir);
            if (wantDesktop)
                Shortcuts.Create(Path.Combine(
                    Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory),
                    Config.AppName + ".lnk"), exe, dir);

            // Written under HKEY_CURRENT_USER, which needs no elevation. The /uninstall argument
            // in UninstallString sends Program straight to its removal routine.
            using (var key = Registry.CurrentUser.CreateSubKey(Config.UninstallKey))
            {
                key.SetValue("DisplayName", Config.AppName);
                key.SetValue("DisplayIcon", exe);
                key.SetValue("Publisher", Config.Publisher);
                key.SetValue("InstallLocation", dir);
                key.SetValue("UninstallString", "\"" + uninstaller + "\" /uninstall");
                key.SetValue("NoModify", 1, RegistryValueKind.DWord);
                key.SetValue("NoRepair", 1, RegistryValueKind.DWord);
                // The size value is in kilobytes. For example, 52,428,800 bytes gives 51200.
                key.SetValue("EstimatedSize", (int)(DirSize(dir) / 1024), RegistryValueKind.DWord);
                // Convert.ToString accepts the release whether the JSON gave it as a string or as
                // a number.
                if (root.ContainsKey("release"))
                    key.SetValue("DisplayVersion",
                        Convert.ToString(root["release"]));
            }

            Ui(delegate { progress.Value = 100; });
        }

        /// <summary>
        /// Sums the lengths of all files under the folder, including subfolders, and counts only
        /// the files this installer left there.
        /// </summary>
        static long DirSize(string dir)
        {
            long size = 0;
            foreach (string f in Directory.GetFiles(dir, "*", SearchOption.AllDirectories))
                size += new FileInfo(f).Length;
            return size;
        }
    }
}

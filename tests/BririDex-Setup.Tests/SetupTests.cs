/*
 * Runs the installer's real Main in this process and plays the user: background threads poll
 * Application.OpenForms, click InstallForm buttons and answer message boxes, recording each box's
 * text. A python updater stub serves a client folder built per test under a fresh temp path and
 * port. The tests share the user's install folder, HKCU uninstall key and shortcuts, so Clean runs
 * on construction and disposal and parallel runs are disabled. Watchers must be armed before Run,
 * because Run blocks until Main returns; results are checked through the exit code, files,
 * registry and the collected messages.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using Microsoft.Win32;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace NorleNia.Tests
{
    // Roda o Program de verdade (Main) sob Xvfb, contra stubs/updater.py, e responde
    // as janelas como o usuario. Usa as pastas do usuario (InstallDir, HKCU, Desktop).
    public class SetupTests : IDisposable
    {
        /// <summary>
        /// Found by walking up the parent folders from the test binaries until one holds a "stubs"
        /// folder.
        /// </summary>
        static readonly string Repo = FindRepo(AppDomain.CurrentDomain.BaseDirectory);
        /// <summary>
        /// The "N" format gives 32 hex digits without hyphens, so each test instance gets its own
        /// client folder.
        /// </summary>
        readonly string client = Path.Combine(Path.GetTempPath(), "briridex-" + Guid.NewGuid().ToString("N"));
        readonly string win, url;
        readonly Process updater;
        /// <summary>
        /// Filled on the UI thread by Answer, in the order the boxes were answered; read only after
        /// Run returns.
        /// </summary>
        readonly List<string> messages = new List<string>();
        /// <summary>
        /// Volatile so that the polling threads started by On see the change and stop once the test
        /// is disposed.
        /// </summary>
        volatile bool disposed;
        static string Dir => Config.InstallDir;
        /// <summary>
        /// The two shortcut paths, in Programs and on the Desktop, made absolute so they compare
        /// with the paths that Shortcut.Save writes.
        /// </summary>
        static readonly string[] Links = new[] { Environment.SpecialFolder.Programs, Environment.SpecialFolder.DesktopDirectory }
            .Select(f => Path.GetFullPath(Path.Combine(Environment.GetFolderPath(f), Config.AppName + ".lnk"))).ToArray();

        public SetupTests()
        {
            // Clears leftovers from an earlier aborted run before the new one starts.
            Clean();
            win = Path.Combine(client, "WIN32-WGL");
            Directory.CreateDirectory(Path.Combine(win, "data"));
            File.WriteAllText(Path.Combine(win, "a.txt"), "alfa");
            // A name with non-ASCII letters and a space checks that paths survive the round trip
            // through the server.
            File.WriteAllText(Path.Combine(win, "data", "ação x.txt"), "beta");
            // o "cliente" e uma copia do instalador: um exe gerenciado que fica aberto
            File.Copy(typeof(InstallForm).Assembly.Location, Path.Combine(win, Config.ExeName));
            int port = FreePort();
            url = "http://127.0.0.1:" + port + "/updater.php";
            // The stub gets the client folder, the port and version "3.1", which the first test
            // expects as DisplayVersion.
            updater = Process.Start(new ProcessStartInfo("python3",
                $"\"{Repo}/stubs/updater.py\" \"{client}\" {port} 3.1") { UseShellExecute = false });
            // Tries to connect up to 100 times, sleeping 100 ms only after a failed attempt, so
            // the wait lasts about 10 s at most; break ends it on the first connection.
            for (int i = 0; i < 100; i++, Thread.Sleep(100))
                try { new TcpClient("127.0.0.1", port).Close(); break; } catch (SocketException) {}
        }

        public void Dispose()
        {
            // Set first, so the watcher threads stop before their forms and folders disappear.
            disposed = true;
            updater.Kill();
            Clean();
            Directory.Delete(client, true);
        }

        static void Clean()
        {
            // Clients are killed and awaited first, so that no running client holds files in the
            // install folder during deletion.
            foreach (var p in Clients()) { p.Kill(); p.WaitForExit(); }
            if (Directory.Exists(Dir)) Directory.Delete(Dir, true);
            // With false, a missing key does not throw; File.Delete also accepts shortcuts that do
            // not exist.
            Registry.CurrentUser.DeleteSubKeyTree(Config.UninstallKey, false);
            foreach (string l in Links) File.Delete(l);
        }

        /// <summary>
        /// TrimEnd is needed because BaseDirectory ends in a separator: "/r/tests/bin/" becomes
        /// "/r/tests/bin", and its parent is "/r/tests".
        /// </summary>
        static string FindRepo(string d) => Directory.Exists(Path.Combine(d, "stubs")) ? d : FindRepo(Path.GetDirectoryName(d.TrimEnd('/')));

        static int FreePort()
        {
            // Port 0 makes the system choose a free port, which is read back and released for the
            // caller to use.
            var l = new TcpListener(IPAddress.Loopback, 0);
            l.Start();
            int port = ((IPEndPoint)l.LocalEndpoint).Port;
            l.Stop();
            return port;
        }

        // Main do instalador, como o sistema o chama; devolve o codigo de saida.
        static int Run(params string[] args)
        {
            typeof(InstallForm).Assembly.GetType("NorleNia.Program")
                .GetMethod("Main", BindingFlags.NonPublic | BindingFlags.Static).Invoke(null, new object[] { args });
            // Main reports failure only through Environment.ExitCode; it is reset so the next Run
            // in the same test starts from 0.
            int code = Environment.ExitCode;
            Environment.ExitCode = 0;
            return code;
        }

        // O cliente roda como "mono BririDex.exe", que o Mono chama de mono-sgen: acha pela linha de comando.
        static Process[] Clients() => Process.GetProcesses().Where(p =>
        {
            // cmdline holds the process arguments, so a process matches when any of them contains
            // the installed exe path; an IOException while reading counts as no match.
            try { return File.ReadAllText("/proc/" + p.Id + "/cmdline").Contains(Path.Combine(Dir, Config.ExeName)); }
            catch (IOException) { return false; }
        }).ToArray();

        // Espera uma janela que ainda nao foi tratada e age nela na thread da UI.
        void On(Func<Form, bool> which, Action<Form> act, HashSet<Form> seen = null)
        {
            // Each call starts its own background thread, which checks every 100 ms until a
            // matching form is found or the test is disposed.
            new Thread(() =>
            {
                Form f = null;
                while (f == null && !disposed)
                {
                    Thread.Sleep(100);
                    // Add runs only for a visible form that passed which, and returns false for a
                    // form already claimed, so calls sharing one set each take a different window.
                    try { f = Application.OpenForms.Cast<Form>().FirstOrDefault(x => x.Visible && which(x) && (seen == null || seen.Add(x))); }
                    catch (InvalidOperationException) {}   // a lista mudou enquanto era lida
                }
                // The action runs on the UI thread that owns the form; after disposal f stays null
                // and nothing runs.
                f?.BeginInvoke(act, f);
            }) { IsBackground = true }.Start();
        }

        /// <summary>
        /// Single requires exactly one button with that text. then is set after the click, which
        /// lets a held download go on only once Cancel has been pressed.
        /// </summary>
        void Click(string button, EventWaitHandle then = null) => On(f => f is InstallForm, f =>
        {
            f.Controls.OfType<Button>().Single(b => b.Text == button).PerformClick();
            then?.Set();
        });

        /// <summary>
        /// The message box is a Form whose text is read from its non-public field msgbox_text.
        /// </summary>
        static string Text(Form box) => (string)box.GetType().GetField("msgbox_text", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(box);

        // Responde, em ordem, as MessageBoxes que aparecerem, guardando o texto de cada uma.
        void Answer(params DialogResult[] answers)
        {
            // Each watcher is armed only after the previous box has been answered, so with (OK,
            // Yes, OK) the first box gets OK, the second Yes and the third OK.
            var seen = new HashSet<Form>();
            Action<int> next = null;
            next = i =>
            {
                if (i < answers.Length) On(f => !(f is InstallForm), f =>
                {
                    messages.Add(Text(f));
                    f.DialogResult = answers[i];
                    next(i + 1);
                }, seen);
            };
            next(0);
        }

        static void WaitFor(Func<bool> cond)
        {
            // Polls for about 10 s, then asserts once more, so a condition that turns true at the
            // last moment still passes.
            for (int i = 0; i < 100 && !cond(); i++) Thread.Sleep(100);
            Assert.True(cond());
        }

        [Fact]
        public void Instalar_pela_janela_baixa_cria_atalhos_registra_e_abre_o_cliente()
        {
            // Armed before Run, because Run blocks inside the form's message loop until the window
            // closes.
            Click("Instalar");
            Assert.Equal(0, Run("/url=" + url));

            foreach (string rel in new[] { "a.txt", "data/ação x.txt", Config.ExeName })
                Assert.Equal(File.ReadAllBytes(Path.Combine(win, rel)), File.ReadAllBytes(Path.Combine(Dir, rel)));
            Assert.True(File.Exists(Path.Combine(Dir, "Uninstall.exe")));
            Assert.All(Links, l => Assert.Contains(Path.Combine(Dir, Config.ExeName), File.ReadAllText(l)));
            using (var key = Registry.CurrentUser.OpenSubKey(Config.UninstallKey))
            {
                Assert.Equal("3.1", key.GetValue("DisplayVersion"));
                Assert.Equal(Dir, key.GetValue("InstallLocation"));
                Assert.Equal("\"" + Path.Combine(Dir, "Uninstall.exe") + "\" /uninstall", key.GetValue("UninstallString"));
            }
            // The window install opens the client, and exactly one such process must appear within
            // about 10 s.
            WaitFor(() => Clients().Length == 1);
        }

        [Fact]
        public void Auto_nao_abre_o_cliente_e_so_baixa_de_novo_o_que_mudou()
        {
            Assert.Equal(0, Run("/auto", "/url=" + url));
            string same = Path.Combine(Dir, "data", "ação x.txt"), changed = Path.Combine(Dir, "a.txt");
            var old = new DateTime(2001, 1, 1);
            // An old timestamp on the unchanged file, together with new content in the other,
            // shows what the second run downloads again: the timestamp must stay and the content
            // must be restored.
            File.SetLastWriteTime(same, old);
            File.WriteAllText(changed, "mudou");

            Assert.Equal(0, Run("/auto", "/url=" + url));
            Assert.Equal(old, File.GetLastWriteTime(same));
            Assert.Equal("alfa", File.ReadAllText(changed));
            // With /auto the client is not started.
            Assert.Empty(Clients());
        }

        [Fact]
        public void Erro_do_servidor_falha_sem_instalar_nada()
        {
            Directory.Move(win, win + "-fora");   // o updater nao tem cliente para WIN32-WGL
            Answer(DialogResult.OK);
            // Failure gives exit code 1 and exactly one box, starting with the server's error.
            Assert.Equal(1, Run("/auto", "/url=" + url));
            Assert.StartsWith("A instalação falhou:\n\nServidor: ", messages.Single());
            Assert.False(Directory.Exists(Dir));
            Assert.Null(Registry.CurrentUser.OpenSubKey(Config.UninstallKey));
        }

        // Um updater feito aqui: a lista promete um CRC que o arquivo servido nao tem.
        // "gate" segura o download ate ser liberado.
        HttpListener BadUpdater(out string badUrl, ManualResetEvent gate, ManualResetEvent downloading)
        {
            // POST answers with a file list whose base URL is prefix + "c" and whose checksum for
            // /ruim.txt does not match; every GET gets "conteudo". Each GET first sets downloading
            // and then waits on gate.
            string prefix = "http://127.0.0.1:" + FreePort() + "/";
            var l = new HttpListener();
            l.Prefixes.Add(prefix);
            l.Start();
            new Thread(() =>
            {
                try
                {
                    // Requests are served one at a time; GetContext throws once the listener is
                    // disposed at the end of the test, which ends the thread.
                    for (var c = l.GetContext(); ; c = l.GetContext())
                    {
                        if (c.Request.HttpMethod == "GET") { downloading.Set(); gate.WaitOne(); }
                        byte[] b = Encoding.UTF8.GetBytes(c.Request.HttpMethod == "POST"
                            ? "{\"url\":\"" + prefix + "c\",\"files\":{\"/ruim.txt\":\"1234\"}}" : "conteudo");
                        c.Response.OutputStream.Write(b, 0, b.Length);
                        c.Response.Close();
                    }
                }
                catch (HttpListenerException) {}   // fechado no fim do teste
            }) { IsBackground = true }.Start();
            badUrl = prefix + "updater.php";
            return l;
        }

        [Fact]
        public void Arquivo_que_nao_bate_com_o_CRC_falha_com_o_nome_dele()
        {
            // The gate starts out set, so downloads are never held in this test.
            using (var open = new ManualResetEvent(true))
            using (var l = BadUpdater(out string bad, open, new ManualResetEvent(false)))
            {
                Answer(DialogResult.OK);
                Assert.Equal(1, Run("/auto", "/url=" + bad));
                Assert.Equal("A instalação falhou:\n\n/ruim.txt: arquivo corrompido (CRC)", messages.Single());
            }
        }

        [Fact]
        public void Cancelar_fecha_antes_e_durante_o_download_sem_mensagem()
        {
            Click("Cancelar");
            // Cancel before any download returns 0 and installs nothing.
            Assert.Equal(0, Run("/url=" + url));
            Assert.False(Directory.Exists(Dir));

            using (var gate = new ManualResetEvent(false))
            using (var downloading = new ManualResetEvent(false))
            using (var l = BadUpdater(out string bad, gate, downloading))
            {
                // clica em Cancelar com o download em curso, e so entao o libera
                new Thread(() => { downloading.WaitOne(); Click("Cancelar", gate); }) { IsBackground = true }.Start();
                // Armed to catch any box, so that the empty messages check below proves that none
                // appeared; cancelling during the download still exits with 1.
                Answer(DialogResult.OK);
                Assert.Equal(1, Run("/auto", "/url=" + bad));
                Assert.Empty(messages);
                Assert.Null(Registry.CurrentUser.OpenSubKey(Config.UninstallKey));
            }
        }

        [Fact]
        public void Com_o_BririDex_aberto_nao_instala_nem_desinstala()
        {
            Assert.Equal(0, Run("/auto", "/url=" + url));
            // um processo com o nome do cliente, como o sistema o ve
            string fake = Path.Combine(client, "BririDex");
            // A copy of sleep named after the client, so the installer sees a running process with
            // that name.
            File.Copy("/bin/sleep", fake);
            var running = Process.Start(fake, "60");
            // OK for the install failure, Yes for the uninstall question and OK for the refusal;
            // messages[1] is the question, which is not checked.
            Answer(DialogResult.OK, DialogResult.Yes, DialogResult.OK);
            Assert.Equal(1, Run("/auto", "/url=" + url));
            Run("/uninstall");
            running.Kill();
            Assert.Equal("A instalação falhou:\n\nFeche o BririDex antes de instalar.", messages[0]);
            Assert.Equal("Feche o BririDex antes de desinstalar.", messages[2]);
            // The failed install and the refused uninstall leave the earlier install in place.
            Assert.True(File.Exists(Links[0]) && Directory.Exists(Dir) && Registry.CurrentUser.OpenSubKey(Config.UninstallKey) != null);
        }

        [Fact]
        public void Desinstalar_pergunta_e_so_remove_com_Sim()
        {
            Assert.Equal(0, Run("/auto", "/url=" + url));
            // Answering No leaves the shortcuts and the registry key.
            Answer(DialogResult.No);
            Run("/uninstall");
            Assert.All(Links, l => Assert.True(File.Exists(l)));
            Assert.NotNull(Registry.CurrentUser.OpenSubKey(Config.UninstallKey));

            // o cmd.exe de stubs/ apaga a pasta depois que o desinstalador sai
            Environment.SetEnvironmentVariable("PATH", Path.Combine(Repo, "stubs") + ":" + Environment.GetEnvironmentVariable("PATH"));
            // e nao antes: a pasta segue la com a ultima mensagem aberta por 3 s
            bool kept = false;
            Answer(DialogResult.Yes);
            // Holds the final box for 3 s and records whether the folder still exists, so that
            // kept shows deletion waits until the uninstaller exits.
            On(f => !(f is InstallForm) && Text(f) == "BririDex removido.",
                f => { Thread.Sleep(3000); kept = Directory.Exists(Dir); f.DialogResult = DialogResult.OK; });
            Run("/uninstall");
            Assert.True(kept);
            Assert.All(Links, l => Assert.False(File.Exists(l)));
            Assert.Null(Registry.CurrentUser.OpenSubKey(Config.UninstallKey));
            // Run has returned, but the folder is deleted only afterwards, within the roughly 10 s
            // that WaitFor allows.
            Assert.True(Directory.Exists(Dir));
            WaitFor(() => !Directory.Exists(Dir));
        }
    }
}

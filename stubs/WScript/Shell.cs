// Substituto do WScript.Shell (COM do Windows Script Host) para o Mono, que nao ativa COM.
// So o que Shortcuts.Create usa: CreateShortcut e o atalho com TargetPath,
// WorkingDirectory, IconLocation e Save(), que grava um texto simples no lugar do .lnk.
using System.IO;

namespace WScript
{
    public class Shell
    {
        public Shortcut CreateShortcut(string path) { return new Shortcut { FullName = path }; }
    }

    public class Shortcut
    {
        public string FullName { get; set; }
        public string TargetPath { get; set; }
        public string WorkingDirectory { get; set; }
        public string IconLocation { get; set; }

        public void Save()
        {
            string full = Path.GetFullPath(FullName);
            Directory.CreateDirectory(Path.GetDirectoryName(full));
            File.WriteAllText(full, "TargetPath=" + TargetPath + "\nWorkingDirectory=" +
                WorkingDirectory + "\nIconLocation=" + IconLocation + "\n");
        }
    }
}

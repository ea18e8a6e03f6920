using System;
using System.Reflection;

namespace NorleNia
{
    internal static class Shortcuts
    {
        // Atalho via WScript.Shell (COM do Windows Script Host):
        // evita dependencia de assembly externo.
        public static void Create(string lnk, string target, string workDir)
        {
            // Sets target, working folder and icon, then Save writes the .lnk; every call is
            // late-bound through reflection.
            Type t;
            try { t = Type.GetTypeFromProgID("WScript.Shell"); }
            // Mono nao ativa COM: usa o substituto de stubs/ (assembly WScript).
            catch (NotImplementedException) { t = Type.GetType("WScript.Shell, WScript", true); }
            object shell = Activator.CreateInstance(t);
            object link = t.InvokeMember("CreateShortcut", BindingFlags.InvokeMethod, null, shell, new object[] { lnk });
            Type lt = link.GetType();
            lt.InvokeMember("TargetPath", BindingFlags.SetProperty, null, link, new object[] { target });
            lt.InvokeMember("WorkingDirectory", BindingFlags.SetProperty, null, link, new object[] { workDir });
            // ",0" picks the first icon inside the target executable.
            lt.InvokeMember("IconLocation", BindingFlags.SetProperty, null, link, new object[] { target + ",0" });
            lt.InvokeMember("Save", BindingFlags.InvokeMethod, null, link, null);
        }
    }
}

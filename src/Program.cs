/*
 * The start of both builds. Setup carries payload.zip and installs; the uninstaller is the same
 * program built without it. A machine-wide product restarts itself elevated first. The
 * uninstaller runs from a temporary copy, so that its own file and folder can be deleted, and
 * with --silent removes the product without a window. --render saves the window's pages as PNGs.
 */
using System;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Security.Principal;
using System.Windows;

namespace Versus.Setup
{
    internal static class Program
    {
        [STAThread]
        private static int Main(string[] args)
        {
            Product product = Product.Load();
            bool installing = Res.Has("payload.zip");
            string self = Environment.ProcessPath;
            if (product.Machine && !new WindowsPrincipal(WindowsIdentity.GetCurrent()).IsInRole(WindowsBuiltInRole.Administrator))
            {
                // Declining the elevation prompt throws, and then nothing runs.
                try { Start(new ProcessStartInfo(self) { UseShellExecute = true, Verb = "runas" }, args); }
                catch (Win32Exception) { return 1; }
                return 0;
            }
            string dir = product.InstalledDir() ?? product.DefaultDir;
            if (!installing)
            {
                // The copy in the temporary folder is told, after --dir, which folder to remove.
                int at = Array.IndexOf(args, "--dir");
                if (at < 0 || at + 1 >= args.Length)
                {
                    string copy = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N").Substring(0, 8) + " " + product.UninstallerName);
                    File.Copy(self, copy);
                    Start(new ProcessStartInfo(copy), args.Concat(new[] { "--dir", Path.GetDirectoryName(self) }));
                    return 0;
                }
                dir = args[at + 1];
                if (args.Contains("--silent"))
                {
                    Engine engine = new Engine(product);
                    try { engine.Uninstall(dir, false, (fraction, status) => { }); }
                    catch (Exception e)
                    {
                        engine.Log("Uninstall failed: " + e.Message);
                        return 1;
                    }
                    return 0;
                }
            }
            int render = Array.IndexOf(args, "--render");
            if (render >= 0 && render + 1 < args.Length)
            {
                new SetupWindow(product, installing, dir).RenderAll(args[render + 1]);
                return 0;
            }
            return new Application().Run(new SetupWindow(product, installing, dir));
        }

        /// <summary>Starts a program with the given arguments, each passed on as it is.</summary>
        private static void Start(ProcessStartInfo psi, System.Collections.Generic.IEnumerable<string> args)
        {
            foreach (string a in args) psi.ArgumentList.Add(a);
            Process.Start(psi)?.Dispose();
        }
    }
}

/*
 * One test for each job of the engine, run under Wine: the embedded example product and payload,
 * with other settings added through Product.Parse. Each test removes what it made.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using Microsoft.Win32;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Versus.Setup.Tests;

public class JobTests
{
    private static readonly Action<double, string> NoProgress = (fraction, status) => { };

    // The embedded setup.ini with more lines after it.
    internal static Product Example(string extra = "")
    {
        using var r = new StreamReader(Res.Open("setup.ini"));
        return Product.Parse(new StringReader(r.ReadToEnd() + "\n" + extra));
    }

    internal static string NewDir(bool create = true)
    {
        string dir = Path.Combine(Path.GetTempPath(), "VersusTest" + Guid.NewGuid().ToString("N").Substring(0, 8));
        if (create) Directory.CreateDirectory(dir);
        return dir;
    }

    private static string Link(Environment.SpecialFolder folder, Product product) =>
        Path.Combine(Environment.GetFolderPath(folder), product.Name + ".lnk");

    // Removes folders, the uninstall keys, the links of both scopes and the given HKCU keys.
    private static void Clean(Product product, string[] dirs, params string[] keys)
    {
        // Wine's console host of a program that ran in a folder may hold it a moment longer.
        foreach (string dir in dirs)
        {
            for (int i = 0; Directory.Exists(dir); i++)
            {
                try { Directory.Delete(dir, true); }
                catch (IOException) when (i < 20) { Thread.Sleep(250); }
            }
        }
        Registry.CurrentUser.DeleteSubKeyTree(product.UninstallKey, false);
        Registry.LocalMachine.DeleteSubKeyTree(product.UninstallKey, false);
        foreach (string key in keys) Registry.CurrentUser.DeleteSubKeyTree(key, false);
        foreach (var f in new[] { Environment.SpecialFolder.Programs, Environment.SpecialFolder.DesktopDirectory,
            Environment.SpecialFolder.CommonPrograms, Environment.SpecialFolder.CommonDesktopDirectory })
        {
            File.Delete(Link(f, product));
        }
    }

    // A copy of Windows' ping, started from folder under the given name; it runs for 30 seconds.
    private static Process StartPing(string folder, string name)
    {
        string exe = Path.Combine(folder, name);
        File.Copy(Path.Combine(Environment.SystemDirectory, "ping.exe"), exe);
        return Process.Start(new ProcessStartInfo(exe, "-n 30 127.0.0.1") { UseShellExecute = false, CreateNoWindow = true });
    }

    [Fact]
    public void InstallThenSilentUninstallerRemovesEverything()
    {
        Product product = Product.Load();
        string dir = NewDir(false);
        try
        {
            new Engine(product).Install(dir, true, true, NoProgress);
            string uninstaller = Path.Combine(dir, product.UninstallerName);
            Assert.True(File.Exists(Path.Combine(dir, product.MainExe)));
            Assert.True(File.Exists(Path.Combine(dir, "docs", "notes.txt")));
            Assert.True(File.Exists(uninstaller));
            Assert.Equal(new[] { "Example App.bat", product.UninstallerName, "docs\\notes.txt", "readme.txt" },
                File.ReadAllLines(Path.Combine(dir, Engine.FileList)).OrderBy(l => l, StringComparer.Ordinal));
            Assert.True(File.Exists(Link(Environment.SpecialFolder.Programs, product)));
            Assert.True(File.Exists(Link(Environment.SpecialFolder.DesktopDirectory, product)));
            using (RegistryKey key = Registry.CurrentUser.OpenSubKey(product.UninstallKey))
            {
                Assert.Equal("Example App", key.GetValue("DisplayName"));
                Assert.Equal("1.0.0", key.GetValue("DisplayVersion"));
                Assert.Equal(dir, key.GetValue("InstallLocation"));
                Assert.Equal("\"" + uninstaller + "\" --silent", key.GetValue("QuietUninstallString"));
            }

            // As Windows runs the QuietUninstallString; the uninstaller goes on from a copy.
            using (Process p = Process.Start(uninstaller, "--silent")) p.WaitForExit();
            for (int i = 0; i < 240 && Directory.Exists(dir); i++) Thread.Sleep(250);
            Assert.False(Directory.Exists(dir));
            Assert.Null(Registry.CurrentUser.OpenSubKey(product.UninstallKey));
            Assert.False(File.Exists(Link(Environment.SpecialFolder.Programs, product)));
            Assert.False(File.Exists(Link(Environment.SpecialFolder.DesktopDirectory, product)));
        }
        finally { Clean(product, new[] { dir }); }
    }

    [Fact]
    public void UpdateDropsOldFilesKeepsEditedSeedAndDesktopLinkGoes()
    {
        Product product = Example("Seed = settings.ini>first");
        string dir = NewDir(false);
        try
        {
            Engine engine = new Engine(product);
            engine.Install(dir, true, false, NoProgress);
            string seed = Path.Combine(dir, "settings.ini");
            Assert.Equal("first", File.ReadAllText(seed));
            File.WriteAllText(seed, "edited");
            // A file that the earlier version installed and this payload no longer holds.
            File.WriteAllText(Path.Combine(dir, "old.txt"), "old");
            File.AppendAllText(Path.Combine(dir, Engine.FileList), "old.txt\r\n");

            engine.Install(dir, false, false, NoProgress);
            Assert.False(File.Exists(Path.Combine(dir, "old.txt")));
            Assert.Equal("edited", File.ReadAllText(seed));
            Assert.True(File.Exists(Link(Environment.SpecialFolder.Programs, product)));
            Assert.False(File.Exists(Link(Environment.SpecialFolder.DesktopDirectory, product)));
        }
        finally { Clean(product, new[] { dir }); }
    }

    [Fact]
    public void InstallClosesTheRunningAppAndCloseFirstGoesFirst()
    {
        Product product = Example("CloseFirst = first.exe");
        string dir = NewDir();
        Process first = StartPing(dir, "first.exe");
        Process other = StartPing(dir, "other.exe");
        try
        {
            Engine engine = new Engine(product) { CloseWaitMs = 2000 };
            Assert.Equal(2, engine.Running(dir, true).Count);
            engine.Install(dir, false, false, NoProgress);
            Assert.True(first.HasExited && other.HasExited);
            // The rest is closed only after CloseFirst's programs were given their wait.
            Assert.True(other.ExitTime - first.ExitTime > TimeSpan.FromSeconds(1));
        }
        finally
        {
            foreach (Process p in new[] { first, other }) { try { p.Kill(); p.WaitForExit(); } catch { } }
            Clean(product, new[] { dir });
        }
    }

    [Fact]
    public void RunningLeavesOutSetupAndTheUninstaller()
    {
        Product product = Product.Load();
        string dir = NewDir();
        Process app = StartPing(dir, "app.exe");
        Process uninstaller = StartPing(dir, product.UninstallerName);
        try
        {
            Engine engine = new Engine(product);
            Assert.Equal(new[] { app.Id }, engine.Running(dir, true).Select(p => p.Id));
            // This test program plays Setup, running from its own folder.
            Assert.DoesNotContain(Environment.ProcessId, engine.Running(AppContext.BaseDirectory).Select(p => p.Id));
        }
        finally
        {
            foreach (Process p in new[] { app, uninstaller }) { p.Kill(); p.WaitForExit(); }
            Clean(product, new[] { dir });
        }
    }

    [Fact]
    public void UninstallRemovesDataAndPurgeRemovesUserData()
    {
        string top = @"Software\VersusTest" + Guid.NewGuid().ToString("N").Substring(0, 8);
        string data = NewDir();
        Product product = Example("Cleanup = " + top + @"\Whole; " + top + @"\Part>Gone" + "\n"
            + "CleanupFiles = " + data + @"\cache" + "\n"
            + "UserData = " + data + @"\user" + "\n"
            + "UserKeys = " + top + @"\User" + "\n"
            + "EmptyKeys = " + top + @"\Empty;" + top + @"\Full");
        string dir = NewDir();
        try
        {
            for (int round = 0; round < 2; round++)
            {
                bool purge = round == 1;
                Registry.CurrentUser.CreateSubKey(top + @"\Whole\Sub").SetValue("A", 1);
                using (RegistryKey part = Registry.CurrentUser.CreateSubKey(top + @"\Part"))
                {
                    part.SetValue("Gone", 1);
                    part.SetValue("Stay", 1);
                }
                Registry.CurrentUser.CreateSubKey(top + @"\User").SetValue("A", 1);
                Registry.CurrentUser.CreateSubKey(top + @"\Empty\Sub").Dispose();
                Registry.CurrentUser.CreateSubKey(top + @"\Full").SetValue("A", 1);
                Directory.CreateDirectory(data + @"\cache\sub");
                Directory.CreateDirectory(data + @"\user");
                File.WriteAllText(data + @"\user\a.txt", "a");

                new Engine(product).Uninstall(dir, purge, NoProgress);
                Assert.Null(Registry.CurrentUser.OpenSubKey(top + @"\Whole"));
                using (RegistryKey part = Registry.CurrentUser.OpenSubKey(top + @"\Part"))
                {
                    Assert.Equal(new[] { "Stay" }, part.GetValueNames());
                }
                Assert.False(Directory.Exists(data + @"\cache"));
                Assert.Null(Registry.CurrentUser.OpenSubKey(top + @"\Empty"));
                Assert.NotNull(Registry.CurrentUser.OpenSubKey(top + @"\Full"));
                Assert.Equal(!purge, File.Exists(data + @"\user\a.txt"));
                Assert.Equal(!purge, Registry.CurrentUser.OpenSubKey(top + @"\User") != null);
            }
        }
        finally { Clean(product, new[] { dir, data }, top); }
    }

    // A product whose cleanup program is a copy of cmd.exe in the install folder.
    private static (Product, string, string) HookProduct(string hookArgs, string extra = "")
    {
        string dir = NewDir();
        string data = NewDir();
        File.Copy(Path.Combine(Environment.SystemDirectory, "cmd.exe"), Path.Combine(dir, "hook.exe"));
        Directory.CreateDirectory(data + @"\user");
        File.WriteAllText(data + @"\user\keep.txt", "kept");
        File.WriteAllText(data + @"\user\other.txt", "other");
        Product product = Example("UninstallHook = hook.exe " + hookArgs + "\n"
            + "UninstallHookKeep = " + data + @"\user\keep.txt" + "\n"
            + "UserData = " + data + @"\user" + "\n" + extra);
        return (product, dir, data);
    }

    [Fact]
    public void HookThatSucceedsLetsKeptPathsGo()
    {
        var (product, dir, data) = HookProduct("/c exit 0");
        try
        {
            Engine engine = new Engine(product);
            engine.Uninstall(dir, true, NoProgress);
            Assert.Equal(HookResult.Ok, engine.Hook);
            Assert.False(Directory.Exists(data + @"\user"));
        }
        finally { Clean(product, new[] { dir, data }); }
    }

    [Fact]
    public void HookThatFailsKeepsPathsAndLogsTheNotice()
    {
        var (product, dir, data) = HookProduct("/c exit 3");
        try
        {
            Engine engine = new Engine(product) { LogPath = Path.Combine(dir, "log.txt") };
            engine.Uninstall(dir, true, NoProgress);
            Assert.Equal(HookResult.Failed, engine.Hook);
            Assert.True(File.Exists(data + @"\user\keep.txt"));
            Assert.False(File.Exists(data + @"\user\other.txt"));
            Assert.Contains(engine.HookNotice, File.ReadAllText(engine.LogPath));
        }
        finally { Clean(product, new[] { dir, data }); }
    }

    [Fact]
    public void HookThatCannotBeFoundOrRunsTooLong()
    {
        string outside = NewDir();
        var (product, dir, data) = HookProduct("/c \"" + outside + "\\child.exe\" -n 30 127.0.0.1");
        try
        {
            File.Copy(Path.Combine(Environment.SystemDirectory, "ping.exe"), Path.Combine(outside, "child.exe"));
            Engine engine = new Engine(product) { HookTimeoutMs = 3000 };
            Assert.Equal(HookResult.TimedOut, engine.RunHook(dir));
            // What the cleanup program started goes with it, wherever it runs from.
            Thread.Sleep(500);
            Assert.Empty(engine.Running(outside));
            Assert.Empty(engine.Running(dir));

            Assert.Equal(HookResult.Missing, new Engine(Example("UninstallHook = missing.exe")).RunHook(dir));
        }
        finally { Clean(product, new[] { dir, data, outside }); }
    }

    [Fact]
    public void MachineInstallRemovesThePerUserCopy()
    {
        Product user = Product.Load();
        Product machine = Example("Scope = machine\nRestorePoint = 1");
        string userDir = NewDir(false);
        string machineDir = NewDir(false);
        try
        {
            new Engine(user).Install(userDir, true, false, NoProgress);
            File.WriteAllText(Path.Combine(userDir, "notes.txt"), "mine");

            // The restore point is asked for too; without System Restore the install goes on.
            new Engine(machine).Install(machineDir, true, true, NoProgress);
            Assert.True(File.Exists(Path.Combine(machineDir, machine.MainExe)));
            Assert.NotNull(Registry.LocalMachine.OpenSubKey(machine.UninstallKey));
            Assert.Equal(new[] { Path.Combine(userDir, "notes.txt") }, Directory.GetFileSystemEntries(userDir));
            Assert.Null(Registry.CurrentUser.OpenSubKey(user.UninstallKey));
            Assert.False(File.Exists(Link(Environment.SpecialFolder.Programs, user)));
            Assert.False(File.Exists(Link(Environment.SpecialFolder.DesktopDirectory, user)));
            Assert.True(File.Exists(Link(Environment.SpecialFolder.CommonPrograms, machine)));
        }
        finally { Clean(machine, new[] { userDir, machineDir }); }
    }

    [Fact]
    public void ServiceInstallToolThatFailsStopsSetup()
    {
        Product product = Example("Scope = machine\nService = VersusTestService\nServiceLabel = test service\n"
            + "ServiceInstall = tool.exe /c exit 5");
        string dir = NewDir();
        try
        {
            File.Copy(Path.Combine(Environment.SystemDirectory, "cmd.exe"), Path.Combine(dir, "tool.exe"));
            SetupError e = Assert.Throws<SetupError>(() => new Engine(product).Install(dir, false, false, NoProgress));
            Assert.StartsWith("The test service could not start.", e.Message);
        }
        finally { Clean(product, new[] { dir }); }
    }

    [Fact]
    public void LogAppendsUnderTheIdAndMovesPastOneMegabyte()
    {
        string id = "Log:" + Guid.NewGuid().ToString("N").Substring(0, 8);
        Engine engine = new Engine(Product.Parse(new StringReader("Id = " + id)));
        string file = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "Versus", "Setup", "logs", id.Replace(':', '_') + ".log");
        string old = Path.ChangeExtension(file, ".old.log");
        try
        {
            engine.Log("one");
            engine.Log("two");
            Assert.Equal(new[] { "one", "two" }, File.ReadAllLines(file).Select(l => l.Substring(21)));
            File.AppendAllText(file, new string('x', 1 << 20));
            engine.Log("three");
            Assert.True(new FileInfo(old).Length > 1 << 20);
            Assert.EndsWith("  three", File.ReadAllLines(file).Single());
        }
        finally
        {
            File.Delete(file);
            File.Delete(old);
        }
    }
}

using System;
using System.Diagnostics;
using System.IO;
using System.Threading;
using Microsoft.Win32;
using Versus.Setup;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

public class InstallTests
{
    [Fact]
    public void InstallThenSilentUninstallerRemovesEverything()
    {
        Product product = Product.Load();
        string dir = Path.Combine(Path.GetTempPath(), "setup-test-" + Guid.NewGuid().ToString("N"));
        new Engine(product).Install(dir, true, true, (f, s) => { });
        string startMenu = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Programs), product.Name + ".lnk");
        string desktop = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory), product.Name + ".lnk");
        string uninstaller = Path.Combine(dir, product.UninstallerName);
        Assert.True(File.Exists(Path.Combine(dir, product.MainExe)));
        Assert.True(File.Exists(Path.Combine(dir, "docs", "notes.txt")));
        Assert.True(File.Exists(uninstaller));
        Assert.True(File.Exists(startMenu));
        Assert.True(File.Exists(desktop));
        using (RegistryKey key = Registry.CurrentUser.OpenSubKey(product.UninstallKey))
        {
            Assert.Equal(dir, key.GetValue("InstallLocation"));
            Assert.Equal("\"" + uninstaller + "\" --silent", key.GetValue("QuietUninstallString"));
        }
        using (Process p = Process.Start(uninstaller, "--silent")) p.WaitForExit();
        for (int i = 0; i < 240 && Directory.Exists(dir); i++) Thread.Sleep(250);
        Assert.False(Directory.Exists(dir));
        Assert.Null(Registry.CurrentUser.OpenSubKey(product.UninstallKey));
        Assert.False(File.Exists(startMenu));
        Assert.False(File.Exists(desktop));
    }
}

/*
 * Holds the key/value settings read from the embedded setup.ini and derives the product's names,
 * registry key and scope from them. Load opens the resource and hands it to Parse, which fills
 * Values. Every property then reads through the indexer, so a missing key gives an empty string
 * rather than an exception. The registry lookups open the product's Uninstall subkey under the
 * root that Scope picks, and return null when the key or value is absent.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Microsoft.Win32;

namespace Versus.Setup;

// setup.ini: "key = value" lines; blank lines and lines starting with '#' are skipped.
//   Scope         "machine" (HKLM) or anything else for the current user only.
//   RestorePoint  "1" to create a System Restore point before a machine-wide
//                 install. Off by default. Ignored for per-user installs.
internal sealed class Product
{
    internal static Product Load()
    {
        using var s = Res.Open("setup.ini");
        using var r = new StreamReader(s, System.Text.Encoding.UTF8);
        return Parse(r);
    }

    internal static Product Parse(TextReader r)
    {
        var p = new Product();
        string? line;
        while ((line = r.ReadLine()) != null)
        {
            line = line.Trim();
            if (line.Length == 0 || line[0] == '#') continue;
            int i = line.IndexOf('=');
            // Only the first '=' splits, so "A = b=c" stores "b=c" under "A". A line with no '=',
            // or one that starts with '=', is dropped. A repeated key keeps its last value,
            // matched case-insensitively.
            if (i > 0) p.Values[line.Substring(0, i).Trim()] = line.Substring(i + 1).Trim();
        }
        return p;
    }

    internal readonly Dictionary<string, string> Values = new(StringComparer.OrdinalIgnoreCase);

    internal string this[string key] => Values.TryGetValue(key, out var v) ? v : "";
    internal string Name => this["Name"];
    internal string Id => this["Id"];
    internal string Version => this["Version"];
    internal string MainExe => this["MainExe"];
    /// <summary>
    /// With Name "Foo" this gives "Uninstall Foo.exe".
    /// </summary>
    internal string UninstallerName => "Uninstall " + Name + ".exe";
    internal string UninstallKey => @"Software\Microsoft\Windows\CurrentVersion\Uninstall\" + Id;
    internal string DefaultDir => Environment.ExpandEnvironmentVariables(this["InstallDir"]);
    /// <summary>
    /// An empty or missing Scope also means a per-user install.
    /// </summary>
    internal bool Machine => this["Scope"].Equals("machine", StringComparison.OrdinalIgnoreCase);
    internal RegistryKey Root => Machine ? Registry.LocalMachine : Registry.CurrentUser;
    internal bool RestorePoint => Machine && this["RestorePoint"] == "1";

    // Where is this already installed, for this product's scope?
    internal string? InstalledDir()
    {
        using var k = Root.OpenSubKey(UninstallKey);
        string? d = k?.GetValue("InstallLocation") as string;
        // An empty InstallLocation counts as not installed.
        return string.IsNullOrEmpty(d) ? null : d;
    }

    internal string? InstalledVersion()
    {
        using var k = Root.OpenSubKey(UninstallKey);
        return k?.GetValue("DisplayVersion") as string;
    }

    // A per-user copy of the same product, looked up only when this is a machine install.
    internal string? PerUserDir()
    {
        if (!Machine) return null;
        using var k = Registry.CurrentUser.OpenSubKey(UninstallKey);
        string? d = k?.GetValue("InstallLocation") as string;
        // The path is made absolute and loses any trailing backslash, so "C:\App\" becomes
        // "C:\App".
        return string.IsNullOrEmpty(d) ? null : Path.GetFullPath(d).TrimEnd('\\');
    }

    // ';'-separated list, trimmed, empties dropped.
    internal IEnumerable<string> List(string key) =>
        this[key].Split(new[] { ';' }, StringSplitOptions.RemoveEmptyEntries).Select(s => s.Trim())
            .Where(s => s.Length > 0);
}

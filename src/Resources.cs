/*
 * Reads the running assembly's embedded resources: raw streams, existence checks, frozen WPF
 * images, and bundled fonts copied out to disk. Product.Load relies on Open to read setup.ini.
 */
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Windows.Media.Imaging;

namespace Versus.Setup;

internal static class Res
{
    internal static Stream Open(string name) =>
        Assembly.GetExecutingAssembly().GetManifestResourceStream(name)!;

    internal static bool Has(string name) =>
        Assembly.GetExecutingAssembly().GetManifestResourceInfo(name) != null;

    internal static BitmapImage Image(string name)
    {
        var img = new BitmapImage();
        using (var s = Open(name))
        {
            img.BeginInit();
            // OnLoad reads the whole image during EndInit, so the stream can be disposed right
            // after. Freeze then makes the bitmap read-only and usable from other threads.
            img.CacheOption = BitmapCacheOption.OnLoad;
            img.StreamSource = s;
            img.EndInit();
        }
        img.Freeze();
        return img;
    }

    // Extract the bundled "font.*" resources to a temp folder and return its path, so the
    // fonts can be used even when nothing is installed system-wide. Files already present
    // are left as they are.
    internal static string FontFolder()
    {
        var fonts = Assembly.GetExecutingAssembly().GetManifestResourceNames()
            .Where(n => n.StartsWith("font.", StringComparison.Ordinal)).ToArray();
        // Keyed by this build's module ID rather than the process ID.
        string dir = Path.Combine(Path.GetTempPath(), "versus-setup-fonts-"
            + Assembly.GetExecutingAssembly().ManifestModule.ModuleVersionId.ToString("N").Substring(0, 12));
        Directory.CreateDirectory(dir);
        foreach (var res in fonts)
        {
            // Drops the five-character "font." prefix, so "font.a.ttf" is written as "a.ttf".
            string dst = Path.Combine(dir, res.Substring(5));
            // Runs of the same build share this folder, so a copy made by an earlier run is
            // reused.
            if (File.Exists(dst)) continue;
            using var src = Open(res);
            using var o = File.Create(dst);
            src.CopyTo(o);
        }
        return dir;
    }
}

internal sealed class SetupError : Exception
{
    internal SetupError(string message) : base(message) { }
}

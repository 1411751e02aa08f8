/*
 * Closes running programs, then installs or removes the product's files, drivers, shortcuts,
 * registry entries and service, all driven by settings read from the Product instance. Install
 * stops the service, closes programs through CloseApp and KillRunning, unpacks the bundled archive
 * with WriteWithRetry, and records every copied path in a list file. Uninstall reads that list
 * back, so it removes only what Install wrote. Deletion of data outside the install folder goes
 * through ExpandPath, Shared, KeepPaths, IsKept and DeleteTree, which refuse shared folders and
 * held-back files. RestartNeeded and Hook carry results back to the caller, and Log records steps
 * without ever throwing.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Runtime.InteropServices;
using System.ServiceProcess;
using System.Text;
using System.Text.RegularExpressions;
using Microsoft.Win32;

namespace Versus.Setup {
  // Installing and uninstalling a product
  internal sealed class Engine {
    /// <summary>
    /// Name of the list file kept in the install folder, one relative path per line. Install writes
    /// it, and Uninstall and RemovePerUserCopy read it to know which files are theirs.
    /// </summary>
    internal const string FileList = ".versus-install.txt";
    /// <summary>
    /// Source of every setting read here, through its indexer, List and properties such as Machine;
    /// set once by the constructor.
    /// </summary>
    private readonly Product product;

    // Set when an install or uninstall cannot finish until Windows restarts
    internal bool RestartNeeded;

    // Result of the last uninstall cleanup program
    internal HookResult Hook;

    internal Engine(Product product) {
      this.product = product;
    }

    #region Process scanning

    /// <summary>
    /// Windows calls used to read the full path of another process's program file. Every handle
    /// from OpenProcess must be closed with CloseHandle.
    /// </summary>
    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern IntPtr OpenProcess(uint access, bool inherit, int pid);

    [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern bool QueryFullProcessImageNameW(IntPtr h, int flags, StringBuilder name,
        ref int size);

    [DllImport("kernel32.dll")]
    private static extern bool CloseHandle(IntPtr h);

    /// <summary>
    /// Returns the full path of a process's program, or null when the process cannot be opened or
    /// queried. The handle is always closed in finally. size goes in as the buffer's capacity and
    /// comes back as the length written, so ToString(0, size) takes just the path.
    /// </summary>
    private static string ImagePath(int pid) {
      IntPtr h = OpenProcess(0x1000 /* query limited information */, false, pid);
      if (h == IntPtr.Zero) return null;
      try {
        StringBuilder name = new StringBuilder(1024);
        int size = name.Capacity;
        return QueryFullProcessImageNameW(h, 0, name, ref size) ? name.ToString(0, size) : null;
      } finally {
        CloseHandle(h);
      }
    }

    // Programs running from a folder.
    // Setup's own process is left out. appOnly leaves out the updater.
    internal List<Process> Running(string dir, bool appOnly = false) {
      List<Process> list = new List<Process>();
      if (string.IsNullOrEmpty(dir) || !Directory.Exists(dir)) return list;
      // Full path with exactly one trailing backslash, so a folder C:\App does not match
      // C:\AppData\x.exe by prefix.
      string prefix = Path.GetFullPath(dir).TrimEnd('\\') + "\\";
      int self = Process.GetCurrentProcess().Id;
      string uninstaller = prefix + product.UninstallerName;
      // With appOnly on a machine-wide install that names a service, the service's program is
      // looked up so it is left out of the list. Otherwise updater stays null and nothing extra is
      // skipped.
      string updater = appOnly && product.Machine && product["Service"].Length > 0
          ? ServiceImage(product["Service"]) : null;
      foreach (Process p in Process.GetProcesses()) {
        // Setup itself is skipped, and so are ids 4 and below, which are the idle and System
        // processes on Windows.
        if (p.Id == self || p.Id <= 4) continue;
        string image = ImagePath(p.Id);
        // A process is returned when its program lies under the folder and is neither this
        // install's uninstaller nor the skipped service program. Every process not returned is
        // disposed here; the caller must dispose the ones returned.
        if (image != null && image.StartsWith(prefix, StringComparison.OrdinalIgnoreCase)
            && !image.Equals(uninstaller, StringComparison.OrdinalIgnoreCase)
            && (updater == null || !image.Equals(updater, StringComparison.OrdinalIgnoreCase))) {
          list.Add(p);
        } else {
          p.Dispose();
        }
      }
      return list;
    }

    // Closes the listed programs first, then everything else running from the folder.
    internal void CloseApp(string dir) {
      // CloseFirst entries are resolved against the folder to full paths. An entry that makes a
      // bad path is skipped by the empty catch.
      HashSet<string> targets = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
      if (!string.IsNullOrEmpty(dir)) {
        foreach (string exe in product.List("CloseFirst")) {
          try { targets.Add(Path.GetFullPath(Path.Combine(dir, exe))); } catch { }
        }
      }
      if (targets.Count > 0) {
        // sent records whether any kill went out, so the wait below runs only when something was
        // asked to close.
        bool sent = false;
        foreach (Process p in Running(dir, true)) {
          string image = ImagePath(p.Id);
          if (image != null && targets.Contains(image)) {
            try { p.Kill(); sent = true; } catch { }
          }
          p.Dispose();
        }
        // Polls every 250 ms until no app process is left or CloseWaitMs passes. With the default
        // 20000 that is at most about 80 polls, and each poll's list is disposed before the next
        // one.
        Stopwatch watch = Stopwatch.StartNew();
        while (sent && watch.ElapsedMilliseconds < CloseWaitMs) {
          List<Process> left = Running(dir, true);
          int count = left.Count;
          foreach (Process p in left) p.Dispose();
          if (count == 0) break;
          System.Threading.Thread.Sleep(250);
        }
      }
      // Whatever is still running, including programs not listed in CloseFirst and the service's
      // program, is killed by KillRunning. A failure there stops setup with SetupError.
      if (!KillRunning(dir)) {
        throw new SetupError(product.Name + " could not be closed. "
            + "Close it or restart your PC, then try again.");
      }
    }

    /// <summary>
    /// Longest wait in milliseconds for the CloseFirst programs to exit.
    /// </summary>
    internal int CloseWaitMs = 20000;

    /// <summary>
    /// Milliseconds RunHook waits for the cleanup program before KillTree closes it.
    /// </summary>
    internal int HookTimeoutMs = 45000;

    // True when every program from the folder was closed
    internal bool KillRunning(string dir) {
      // Up to three rounds of kill and wait, each waiting up to 5 seconds per process, then one
      // last check. Running is called without appOnly, so the service's program is killed here
      // too.
      for (int attempt = 0; attempt < 3; attempt++) {
        List<Process> list = Running(dir);
        if (list.Count == 0) return true;
        foreach (Process p in list) {
          try { p.Kill(); } catch { }
        }
        foreach (Process p in list) {
          try { p.WaitForExit(5000); } catch { }
          p.Dispose();
        }
      }
      List<Process> left = Running(dir);
      int count = left.Count;
      foreach (Process p in left) p.Dispose();
      return count == 0;
    }

    /// <summary>
    /// Layout of the Toolhelp process entry. Size must be set to the struct's size before the first
    /// call, and ExeFile is a fixed 260-character buffer.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct PROCESSENTRY32W {
      public int Size;
      public int Usage;
      public int ProcessId;
      public IntPtr DefaultHeapId;
      public int ModuleId;
      public int Threads;
      public int ParentProcessId;
      public int PriorityBase;
      public int Flags;
      [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 260)] public string ExeFile;
    }

    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern IntPtr CreateToolhelp32Snapshot(uint flags, int pid);

    [DllImport("kernel32.dll", CharSet = CharSet.Unicode)]
    private static extern bool Process32FirstW(IntPtr snapshot, ref PROCESSENTRY32W entry);

    [DllImport("kernel32.dll", CharSet = CharSet.Unicode)]
    private static extern bool Process32NextW(IntPtr snapshot, ref PROCESSENTRY32W entry);

    // Parent of every process. One snapshot, not one query per process.
    private static List<KeyValuePair<int, int>> ProcessParents() {
      List<KeyValuePair<int, int>> list = new List<KeyValuePair<int, int>>();
      IntPtr snap = CreateToolhelp32Snapshot(0x2 /* TH32CS_SNAPPROCESS */, 0);
      // Both zero and -1 are treated as a failed snapshot and give an empty list, so callers then
      // find no children.
      if (snap == IntPtr.Zero || snap == new IntPtr(-1)) return list;
      try {
        PROCESSENTRY32W entry = new PROCESSENTRY32W();
        entry.Size = Marshal.SizeOf(typeof(PROCESSENTRY32W));
        for (bool more = Process32FirstW(snap, ref entry); more;
            more = Process32NextW(snap, ref entry)) {
          list.Add(new KeyValuePair<int, int>(entry.ProcessId, entry.ParentProcessId));
        }
      } finally {
        CloseHandle(snap);
      }
      return list;
    }

    // Closes a process and every process it started. The cleanup programs run
    // through a launcher, so the one Setup waited for is the launcher, not the
    // program changing the settings. Closing only that left the real one
    // running mid-change. Every process starts with its parent, so a child's
    // creation time is later than its parent's, which makes matching it to
    // this tree safe against process ids being reused.
    internal static void KillTree(Process root) {
      Dictionary<int, DateTime> known = new Dictionary<int, DateTime>();
      List<Process> opened = new List<Process>();
      try {
        // The root's start time seeds the known map. If it cannot be read the map stays empty and
        // the loop below never runs, so only the root is killed.
        try { known[root.Id] = root.StartTime; } catch { }
        try { root.Kill(); } catch { }
        int self = Process.GetCurrentProcess().Id;
        bool found = known.Count > 0;
        // Setup's own process is never taken into the tree
        for (int pass = 0; found && pass < 32; pass++) {
          found = false;
          foreach (KeyValuePair<int, int> row in ProcessParents()) {
            DateTime parent;
            // Skipped: Setup itself, ids 4 and below, processes already in the tree, and processes
            // whose parent is not in it.
            if (row.Key == self || row.Key <= 4 || known.ContainsKey(row.Key)
                || !known.TryGetValue(row.Value, out parent)) continue;
            Process p = null;
            try {
              p = Process.GetProcessById(row.Key);
              // Reading Handle throws when the process cannot be opened, which the empty catch
              // turns into a skip. A child that started before its recorded parent has a reused id
              // and is left alone.
              IntPtr handle = p.Handle;
              DateTime start = p.StartTime;
              if (handle == IntPtr.Zero || start < parent) continue;
              known[row.Key] = start;
              opened.Add(p);
              // Setting p to null hands ownership to opened, so the finally below does not dispose
              // it. opened is disposed once, at the very end.
              p = null;
              found = true;
            } catch {
            } finally {
              if (p != null) p.Dispose();
            }
          }
          // Every opened process is killed after each pass; HasExited skips those already gone.
          foreach (Process p in opened) {
            try { if (!p.HasExited) p.Kill(); } catch { }
          }
        }
      } finally {
        foreach (Process p in opened) p.Dispose();
      }
    }

    #endregion

    #region Install

    /// <summary>
    /// Steps run in a fixed order: stop the service, close the app here and in any per-user copy,
    /// optional restore point, copy files, drop old files, seed files, drivers, web runtime,
    /// uninstaller and file list, shortcuts, uninstall entry, service start, and last the removal
    /// of the per-user copy. progress takes a fraction from 0 to 1 and a message.
    /// </summary>
    internal void Install(string dir, bool desktop, bool restorePoint,
        Action<double, string> progress) {
      // Normalised without a trailing backslash; every later prefix check adds one back.
      dir = Path.GetFullPath(dir).TrimEnd('\\');
      RestartNeeded = false;
      progress(0, "Getting ready");
      string service = product["Service"];
      // The service is stopped first so its files can be replaced. This happens only for
      // machine-wide installs that name a service which exists.
      if (product.Machine && service.Length > 0 && ServiceExists(service)) StopService(service);
      CloseApp(dir);

      // PerUserDir gives an earlier per-user install folder, if any. When it differs from dir, its
      // programs are closed now and the copy is removed at the very end.
      string prior = product.PerUserDir();
      if (prior != null && !prior.Equals(dir, StringComparison.OrdinalIgnoreCase)) CloseApp(prior);
      if (restorePoint && product.RestorePoint) {
        progress(0.01, "Creating a restore point");
        RestorePoint.Create("Before installing " + product.Name + " " + product.Version);
      }

      Directory.CreateDirectory(dir);
      List<string> old = ReadFileList(dir);
      List<string> files = new List<string>();
      // The entries are walked twice: once to total their lengths for progress, then to copy.
      // Copying fills 0 to 0.86 of the progress bar; for example, with 50 MB in total and 25 MB
      // done, progress is 0.43.
      using (ZipArchive zip = new ZipArchive(Res.Open("payload.zip"), ZipArchiveMode.Read)) {
        long total = 0;
        foreach (ZipArchiveEntry e in zip.Entries) total += e.Length;
        byte[] buffer = new byte[64 * 1024];
        long done = 0;
        foreach (ZipArchiveEntry entry in zip.Entries) {
          // Folder entries end with a slash and are skipped. Folders are made from each file's own
          // path instead.
          if (entry.FullName.EndsWith("/", StringComparison.Ordinal)) continue;
          string rel = entry.FullName.Replace('/', '\\');
          // Each target is resolved and must stay under dir plus a backslash. An entry whose name
          // escapes the folder, through .. or a rooted path, stops setup as a damaged download.
          string dest = Path.GetFullPath(Path.Combine(dir, rel));
          if (!dest.StartsWith(dir + "\\", StringComparison.OrdinalIgnoreCase)) {
            throw new SetupError("The setup file is damaged. "
                + "Download it again from products.example.");
          }
          Directory.CreateDirectory(Path.GetDirectoryName(dest));
          // The one 64 KB buffer is reused for every entry, and each file is written through
          // WriteWithRetry.
          WriteWithRetry(dest, (output) => {
            using (Stream input = entry.Open()) {
              int n;
              while ((n = input.Read(buffer, 0, buffer.Length)) > 0) {
                output.Write(buffer, 0, n);
                done += n;
                progress(0.86 * done / Math.Max(1L, total), "Copying files");
              }
            }
          });
          // rel keeps backslashes, matching how the list file and ReadFileList store paths.
          files.Add(rel);
        }
      }
      // Files the earlier install listed but this archive no longer holds are deleted. The
      // comparison ignores case.
      HashSet<string> mine = new HashSet<string>(files, StringComparer.OrdinalIgnoreCase);
      foreach (string rel in old) if (!mine.Contains(rel)) TryDelete(Path.Combine(dir, rel));

      // Seed entries have the form name>content. The file is written once with the content, in
      // UTF-8 without a byte order mark, and never overwritten, so later edits survive upgrades.
      // Entries without >, or starting with it, are ignored.
      foreach (string seed in product.List("Seed")) {
        int cut = seed.IndexOf('>');
        if (cut > 0) {
          string target = Path.Combine(dir, seed.Substring(0, cut).Trim());
          if (!File.Exists(target)) {
            Directory.CreateDirectory(Path.GetDirectoryName(target));
            File.WriteAllText(target, seed.Substring(cut + 1).Trim(), new UTF8Encoding(false));
          }
        }
      }

      // Drivers and runtimes the app needs yet does not install for itself
      foreach (string n in new[] { "", "2" }) {
        // Two driver slots are read, Driver and Driver2, each with its own Name and Args settings
        // and a bundled driver.exe or driver2.exe. A slot runs only when its service name is set,
        // its installer is bundled and the service does not exist yet.
        string svc = product["Driver" + n];
        string exe = "driver" + n + ".exe";
        if (svc.Length != 0 && Res.Has(exe) && !ServiceExists(svc)) {
          progress(0.87, "Installing the " + product["Driver" + n + "Name"]);
          // The installer is copied to a randomly named temp file, which is deleted in finally
          // whatever the outcome.
          string tmp = Path.Combine(Path.GetTempPath(),
              "VersusDriverSetup-" + Guid.NewGuid().ToString("N").Substring(0, 8) + ".exe");
          using (Stream input = Res.Open(exe)) using (FileStream output = File.Create(tmp)) input.CopyTo(output);
          try {
            ProcessStartInfo psi = new ProcessStartInfo(tmp, product["Driver" + n + "Args"]);
            psi.UseShellExecute = false; psi.CreateNoWindow = true;
            using (Process p = Process.Start(psi)) {
              // Exit codes 3010 and 1641 set RestartNeeded. A run past ten minutes is not waited
              // for further. Success is judged afterwards by whether the service now exists, not
              // by the exit code.
              if (p.WaitForExit(10 * 60 * 1000) && (p.ExitCode == 3010 || p.ExitCode == 1641))
                RestartNeeded = true;
            }
          } finally { TryDelete(tmp); }
          if (!ServiceExists(svc))
            throw new SetupError("The " + product["Driver" + n + "Name"] + " could not be installed. "
                + "Restart your PC, then run setup again.");
        }
      }
      // The web runtime is installed only when it is bundled and WebViewInstalled does not find
      // it. Its exit code is ignored, and the registry check afterwards decides.
      if (Res.Has("webview2.exe") && !WebViewInstalled()) {
        progress(0.88, "Installing Microsoft Edge WebView2");
        string tmp = Path.Combine(Path.GetTempPath(),
            "MicrosoftEdgeWebview2Setup-" + Guid.NewGuid().ToString("N").Substring(0, 8) + ".exe");
        using (Stream input = Res.Open("webview2.exe")) using (FileStream output = File.Create(tmp)) input.CopyTo(output);
        try {
          ProcessStartInfo psi = new ProcessStartInfo(tmp, "/silent /install");
          psi.UseShellExecute = false; psi.CreateNoWindow = true;
          using (Process p = Process.Start(psi)) p.WaitForExit();
        } finally { TryDelete(tmp); }
        if (!WebViewInstalled())
          throw new SetupError("Microsoft Edge WebView2 could not be installed. "
              + "Check your internet connection, then try again.");
      }

      progress(0.93, "Adding shortcuts");
      // The uninstaller is written after the payload and added to the list, so that Uninstall and
      // a later upgrade both know it.
      string uninstaller = Path.Combine(dir, product.UninstallerName);
      using (Stream input = Res.Open("uninstaller.exe")) {
        WriteWithRetry(uninstaller, (output) => input.CopyTo(output));
      }
      files.Add(product.UninstallerName);
      // The list is written before the shortcuts and registry entries, so a failure from here on
      // still leaves a list that a later run can clean up from.
      WriteFileList(dir, files);

      string exePath = Path.Combine(dir, product.MainExe);
      Shortcut.Create(StartMenuLink(), exePath, dir, product["Aumid"], product.Name);
      string link = DesktopLink();
      // With desktop off, a desktop shortcut left by an earlier install is removed.
      if (desktop) Shortcut.Create(link, exePath, dir, product["Aumid"], product.Name);
      else TryDelete(link);

      progress(0.97, "Registering " + product.Name);
      // Size sums the listed files, skipping any that cannot be read, and is stored in KB as
      // EstimatedSize. Dividing by 1024 and capping at int.MaxValue keeps it within a DWORD.
      long size = 0;
      foreach (string rel in files) {
        try { size += new FileInfo(Path.Combine(dir, rel)).Length; } catch { }
      }
      // The uninstall entry. QuietUninstallString is the same quoted uninstaller path followed by
      // --silent.
      using (RegistryKey key = product.Root.CreateSubKey(product.UninstallKey)) {
        key.SetValue("DisplayName", product.Name);
        key.SetValue("DisplayVersion", product.Version);
        key.SetValue("Publisher", product["Publisher"]);
        key.SetValue("DisplayIcon", exePath + ",0");
        key.SetValue("InstallLocation", dir);
        key.SetValue("UninstallString", "\"" + uninstaller + "\"");
        key.SetValue("QuietUninstallString", "\"" + uninstaller + "\" --silent");
        key.SetValue("URLInfoAbout", product["Website"]);
        key.SetValue("HelpLink", product["Help"]);
        key.SetValue("InstallDate", DateTime.Now.ToString("yyyyMMdd"));
        key.SetValue("EstimatedSize", (int)Math.Min(int.MaxValue, size / 1024), RegistryValueKind.DWord);
        key.SetValue("NoModify", 1, RegistryValueKind.DWord);
        key.SetValue("NoRepair", 1, RegistryValueKind.DWord);
      }

      // ServiceInstall is a command line run from the install folder by RunTool. A non-zero
      // result, or -1 for a missing tool, fails setup unless a restart is pending and the service
      // is registered.
      if (product.Machine && service.Length > 0 && product["ServiceInstall"].Length > 0) {
        progress(0.98, "Starting the " + product["ServiceLabel"]);
        if (RunTool(dir, product["ServiceInstall"]) != 0) {
          // After a driver or runtime asked for a restart, an installed
          // service that could not start yet is accepted
          if (!RestartNeeded || !ServiceExists(service)) {
            throw new SetupError("The " + product["ServiceLabel"] + " could not start. "
                + "Restart your PC, then run setup again.");
          }
        }
      }

      // The earlier per-user copy is removed only after everything above succeeded, since any
      // failure throws first and leaves it in place.
      if (prior != null && !prior.Equals(dir, StringComparison.OrdinalIgnoreCase)) {
        RemovePerUserCopy(prior);
      }
      progress(1, "Done");
    }

    // The version replaced is removed, but its settings file stays
    private void RemovePerUserCopy(string old) {
      // Deletes the old copy's listed files, its uninstaller and the list itself, then its empty
      // folders; files not on the list stay. Shortcuts are removed from the current user's
      // folders, and the uninstall entry from HKCU.
      foreach (string rel in ReadFileList(old)) TryDelete(Path.Combine(old, rel));
      TryDelete(Path.Combine(old, product.UninstallerName));
      TryDelete(Path.Combine(old, FileList));
      RemoveEmptyFolders(old);
      TryDelete(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Programs),
          product.Name + ".lnk"));
      TryDelete(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory),
          product.Name + ".lnk"));
      try { Registry.CurrentUser.DeleteSubKeyTree(product.UninstallKey, false); } catch { }
    }

    #endregion

    #region Services

    /// <summary>
    /// A service counts as existing when its registry key is present, whether or not it is running.
    /// </summary>
    private static bool ServiceExists(string name) {
      using (RegistryKey key = Registry.LocalMachine.OpenSubKey(
          @"SYSTEM\CurrentControlSet\Services\" + name)) return key != null;
    }

    /// <summary>
    /// Reads the service's ImagePath and keeps just the program: the text inside leading quotes, or
    /// else the text before the first space. For example, "C:\A B\svc.exe" -k gives C:\A B\svc.exe,
    /// and C:\svc.exe -k gives C:\svc.exe. An empty or missing value gives null.
    /// </summary>
    private static string ServiceImage(string name) {
      using (RegistryKey key = Registry.LocalMachine.OpenSubKey(
          @"SYSTEM\CurrentControlSet\Services\" + name)) {
        if (key == null) return null;
        string image = (key.GetValue("ImagePath") as string ?? "").Trim();
        if (image.StartsWith("\"")) image = image.Substring(1, Math.Max(0, image.IndexOf('"', 1) - 1));
        else if (image.Contains(" ")) image = image.Substring(0, image.IndexOf(' '));
        return image.Length == 0 ? null : image;
      }
    }

    /// <summary>
    /// True when the service's program sits directly in dir. Any path error counts as false.
    /// </summary>
    private static bool ServiceIn(string name, string dir) {
      string exe = ServiceImage(name);
      try { return exe != null && Path.GetDirectoryName(Path.GetFullPath(exe)).Equals(dir, StringComparison.OrdinalIgnoreCase); }
      catch { return false; }
    }

    /// <summary>
    /// Asks the service to stop and waits up to 20 seconds. Errors and timeouts are swallowed, so
    /// callers go on even if it is still running.
    /// </summary>
    private static void StopService(string name) {
      try {
        using (ServiceController s = new ServiceController(name)) {
          if (s.Status != ServiceControllerStatus.Stopped) s.Stop();
          s.WaitForStatus(ServiceControllerStatus.Stopped, TimeSpan.FromSeconds(20));
        }
      } catch { }
    }

    // Runs one of the install's own tools hidden, and waits.
    // The command line opens with the file's name, relative to the folder
    private static int RunTool(string dir, string command) {
      // For example, svc.exe --install runs dir\svc.exe with --install; the program name cannot
      // hold spaces, since the first space ends it. A missing file gives -1, and so does a run
      // past two minutes, after the process is killed.
      int gap = command.IndexOf(' ');
      string exe = Path.Combine(dir, gap < 0 ? command : command.Substring(0, gap));
      string args = gap < 0 ? "" : command.Substring(gap + 1);
      if (!File.Exists(exe)) return -1;
      ProcessStartInfo psi = new ProcessStartInfo(exe, args);
      psi.UseShellExecute = false; psi.CreateNoWindow = true; psi.WorkingDirectory = dir;
      using (Process p = Process.Start(psi)) {
        if (p.WaitForExit(120000)) return p.ExitCode;
        try { p.Kill(); } catch { }
        return -1;
      }
    }

    #endregion

    #region Files and shortcuts

    // Retries briefly while something is still letting go of the file
    private static void WriteWithRetry(string path, Action<Stream> write) {
      // Up to 20 retries, 250 ms apart, for about five seconds in all. After that an IOException
      // becomes a SetupError naming the file, and an access error passes on unchanged. Attributes
      // are reset to Normal so a read-only file can be replaced.
      for (int attempt = 0; ; attempt++) {
        try {
          if (File.Exists(path)) File.SetAttributes(path, FileAttributes.Normal);
          using (FileStream output = new FileStream(
              path, FileMode.Create, FileAccess.Write, FileShare.None, 64 * 1024)) {
            // FileShare.None makes the open fail while another handle is open, which is what leads
            // to a retry.
            write(output);
          }
          return;
        } catch (IOException) when (attempt < 20) {
          System.Threading.Thread.Sleep(250);
        } catch (UnauthorizedAccessException) when (attempt < 20) {
          System.Threading.Thread.Sleep(250);
        } catch (IOException) {
          throw new SetupError("Setup could not replace " + Path.GetFileName(path) + ". "
              + "Restart your PC, then run setup again.");
        }
      }
    }

    // True when Edge Update reports an installed WebView2 runtime version
    private static bool WebViewInstalled() {
      foreach (RegistryKey root in new[] { Registry.LocalMachine, Registry.CurrentUser }) {
        foreach (string key in new[] {
            @"SOFTWARE\WOW6432Node\Microsoft\EdgeUpdate\Clients\{F3017226-FE2A-4295-8BDF-00C3A9A7E4C5}",
            @"SOFTWARE\Microsoft\EdgeUpdate\Clients\{F3017226-FE2A-4295-8BDF-00C3A9A7E4C5}" }) {
          using (RegistryKey k = root.OpenSubKey(key)) {
            string pv = k == null ? null : k.GetValue("pv") as string;
            if (!string.IsNullOrEmpty(pv) && pv != "0.0.0.0") return true;
          }
        }
      }
      return false;
    }

    /// <summary>
    /// Machine-wide installs use the all-users folders and per-user installs use the current
    /// user's. Install and Uninstall both call these, so they agree on the paths.
    /// </summary>
    private string StartMenuLink() {
      return Path.Combine(Environment.GetFolderPath(product.Machine
          ? Environment.SpecialFolder.CommonPrograms
          : Environment.SpecialFolder.Programs), product.Name + ".lnk");
    }

    private string DesktopLink() {
      return Path.Combine(Environment.GetFolderPath(product.Machine
          ? Environment.SpecialFolder.CommonDesktopDirectory
          : Environment.SpecialFolder.DesktopDirectory), product.Name + ".lnk");
    }

    /// <summary>
    /// Returns the listed relative paths, trimmed, dropping blank lines and any line that is rooted
    /// or contains .., so the list cannot point deletion outside the folder. A missing list gives
    /// an empty list.
    /// </summary>
    private static List<string> ReadFileList(string dir) {
      string file = Path.Combine(dir, FileList);
      if (!File.Exists(file)) return new List<string>();
      return File.ReadAllLines(file)
          .Select((l) => l.Trim())
          .Where((l) => l.Length > 0 && !l.Contains("..") && !Path.IsPathRooted(l))
          .ToList();
    }

    /// <summary>
    /// UTF-8 without a byte order mark, one path per line, replacing any earlier list.
    /// </summary>
    private static void WriteFileList(string dir, List<string> files) {
      File.WriteAllLines(Path.Combine(dir, FileList), files, new UTF8Encoding(false));
    }

    /// <summary>
    /// Clears the file's attributes so read-only files are deleted too. Any failure, such as a
    /// locked file, is ignored and the file stays.
    /// </summary>
    private static void TryDelete(string path) {
      try { if (File.Exists(path)) { File.SetAttributes(path, FileAttributes.Normal); File.Delete(path); } }
      catch { }
    }

    #endregion

    #region Uninstall

    /// <summary>
    /// Order matters. The service and programs are stopped and the cleanup program runs while the
    /// files still exist. Then files, shortcuts, the uninstall entry and listed registry values go,
    /// then data outside the folder subject to KeepPaths, and last empty keys and folders.
    /// </summary>
    internal void Uninstall(string dir, bool purge, Action<double, string> progress) {
      dir = Path.GetFullPath(dir).TrimEnd('\\');
      Log("Uninstalling " + product.Name + " " + product.Version + " from "
          + dir + (purge ? ", with saved settings" : ""));
      progress(0.05, "Closing " + product.Name);
      string service = product["Service"];
      // On machine-wide installs the service's own uninstall command runs only when the service's
      // program is in this folder, so another install's service is left alone.
      if (product.Machine && service.Length > 0 && product["ServiceUninstall"].Length > 0
          && ServiceIn(service, dir)) {
        StopService(service);
        RunTool(dir, product["ServiceUninstall"]);
      }
      CloseApp(dir);
      // Hook is reset so HookFailed reflects only this run.
      Hook = HookResult.None;
      if (product["UninstallHook"].Length > 0) {
        progress(0.10, "Restoring your Windows settings");
        Hook = RunHook(dir);
        // Programs the cleanup left running from the folder are killed before files are deleted.
        KillRunning(dir);
      }
      string removeService = product["ServiceRemover"];
      // For per-user installs, the service remover runs behind an elevation prompt and is waited
      // for up to a minute. It runs only when ServiceServes confirms the service belongs to this
      // folder.
      if (!product.Machine && service.Length > 0 && removeService.Length > 0 && ServiceServes(service, dir)) {
        progress(0.15, "Removing the background service");
        int gap = removeService.IndexOf(' ');
        string exe = Path.Combine(dir, gap < 0 ? removeService : removeService.Substring(0, gap));
        string args = gap < 0 ? "" : removeService.Substring(gap + 1);
        if (File.Exists(exe)) {
          try {
            ProcessStartInfo psi = new ProcessStartInfo(exe, args);
            psi.UseShellExecute = true; psi.Verb = "runas"; psi.WindowStyle = ProcessWindowStyle.Hidden;
            using (Process p = Process.Start(psi)) p.WaitForExit(60000);
          } catch (System.ComponentModel.Win32Exception) {
            // A service the user declined to remove with administrator rights stays installed
          }
        }
      }
      progress(0.35, "Removing files");
      // Files go in list order with progress from 0.35 to 0.8, updated every 20th file. The
      // uninstaller is skipped here and removed after the loop. Example: with 100 files, at i = 40
      // progress is 0.35 + 0.45 * 40 / 100 = 0.53.
      List<string> files = ReadFileList(dir);
      for (int i = 0; i < files.Count; i++) {
        if (!files[i].Equals(product.UninstallerName, StringComparison.OrdinalIgnoreCase)) {
          TryDelete(Path.Combine(dir, files[i]));
        }
        if (i % 20 == 0) progress(0.35 + 0.45 * i / Math.Max(1, files.Count), "Removing files");
      }
      TryDelete(Path.Combine(dir, product.UninstallerName));
      TryDelete(Path.Combine(dir, FileList));

      progress(0.85, "Removing shortcuts");
      TryDelete(StartMenuLink());
      TryDelete(DesktopLink());
      // The false argument means a missing key is not an error.
      product.Root.DeleteSubKeyTree(product.UninstallKey, false);
      // Cleanup entries name HKCU keys. A plain key path deletes the whole key tree, and key>value
      // deletes one value; errors are ignored entry by entry.
      foreach (string entry in product.List("Cleanup")) {
        int cut = entry.IndexOf('>');
        try {
          if (cut < 0) {
            Registry.CurrentUser.DeleteSubKeyTree(entry, false);
          } else {
            using (RegistryKey key = Registry.CurrentUser.OpenSubKey(entry.Substring(0, cut), true))
              if (key != null) key.DeleteValue(entry.Substring(cut + 1), false);
          }
        } catch { }
      }
      // The keep list is empty when the cleanup succeeded, and null when an UninstallHookKeep
      // entry cannot be expanded. With null, RemoveData removes nothing at all.
      List<string> keep = KeepPaths(product.List("UninstallHookKeep"), dir, Hook == HookResult.Ok);
      if (keep == null) {
        Log("A saved settings entry could not be read, so no saved files were removed.");
      } else if (keep.Count > 0) {
        Log("Kept: " + string.Join("; ", keep));
      }
      // CleanupFiles always go; UserData and UserKeys go only with purge. All file entries are
      // checked against the same keep list.
      foreach (string entry in product.List("CleanupFiles")) RemoveData(entry, dir, keep);
      if (purge) {
        progress(0.92, "Removing saved settings");
        foreach (string entry in product.List("UserData")) RemoveData(entry, dir, keep);
        foreach (string key in product.List("UserKeys")) {
          try { Registry.CurrentUser.DeleteSubKeyTree(key, false); } catch { }
        }
      }
      RemoveEmptyKeys(product.List("EmptyKeys"));
      // Empty folders left under dir, and dir itself if it is empty, are removed last.
      RemoveEmptyFolders(dir);
      if (HookFailed) Log(HookNotice);
      Log("Uninstall finished");
      progress(1, "Done");
    }

    // True when the Windows settings the app changed may not have been put back
    internal bool HookFailed {
      // None means no cleanup was configured, so it is not a failure. Any other result except Ok,
      // such as TimedOut or Missing, counts as failed.
      get { return Hook != HookResult.None && Hook != HookResult.Ok; }
    }

    /// <summary>
    /// Uninstall logs this message at the end when HookFailed is true.
    /// </summary>
    internal string HookNotice {
      get {
        return "Some Windows settings " + product.Name + " changed could not be "
            + "put back. To fix this, install " + product.Name + " again from "
            + "products.example, then uninstall it again.";
      }
    }

    // Runs the program that puts Windows' settings back before its files go.
    // An exit code of 0 counts as success.
    internal HookResult RunHook(string dir) {
      string command = product["UninstallHook"];
      if (command.Length == 0) return HookResult.None;
      string exe; string args;
      // SplitCommand must place the program inside the install folder, and the file must exist.
      // Otherwise Missing is returned and nothing runs.
      if (!SplitCommand(command, dir, out exe, out args) || !File.Exists(exe)) {
        Log("Cleanup program not found: " + command);
        return HookResult.Missing;
      }
      ProcessStartInfo psi = new ProcessStartInfo(exe, args) {
        WorkingDirectory = dir, WindowStyle = ProcessWindowStyle.Hidden,
      };
      // A per-user install asks for administrator rights when the product says
      // the cleanup needs them
      if (!product.Machine && product["UninstallHookAdmin"] == "1") {
        // With shell execute, the runas verb brings up the elevation prompt. Declining it throws,
        // and the catch below logs that as NotStarted.
        psi.UseShellExecute = true;
        psi.Verb = "runas";
      } else {
        psi.UseShellExecute = false;
        psi.CreateNoWindow = true;
      }
      // Timing starts before the process starts, so the logged milliseconds include any elevation
      // prompt.
      Stopwatch watch = Stopwatch.StartNew();
      HookResult result;
      string code = "";
      try {
        using (Process p = Process.Start(psi)) {
          // A null process counts as NotStarted.
          if (p == null) {
            result = HookResult.NotStarted;
          } else if (!p.WaitForExit(HookTimeoutMs)) {
            // A cleanup that does not finish in time is closed together with
            // everything it started, so that setup can go ahead
            KillTree(p);
            result = HookResult.TimedOut;
          } else {
            // Only a run that finished has an exit code to log.
            code = ", exit code " + p.ExitCode;
            result = p.ExitCode == 0 ? HookResult.Ok : HookResult.Failed;
          }
        }
      } catch (Exception e) {
        Log("Cleanup could not start: " + e.Message);
        result = HookResult.NotStarted;
      }
      Log("Cleanup " + Path.GetFileName(exe) + (args.Length > 0 ? " " + args : "")
          + ": " + result + code + ", " + watch.ElapsedMilliseconds + " ms");
      return result;
    }

    // Splits a cleanup command line into a program and its arguments, closed
    // inside the install folder. A quoted path can hold spaces; an unquoted one
    // is cut right after its ".exe".
    internal static bool SplitCommand(string command, string dir,
        out string exe, out string args) {
      exe = null; args = "";
      command = (command ?? "").Trim();
      if (command.Length == 0 || string.IsNullOrEmpty(dir)) return false;
      string path;
      // Quoted form: the path lies between the first pair of quotes and the rest is arguments. An
      // unclosed quote fails.
      if (command[0] == '"') {
        int close = command.IndexOf('"', 1);
        if (close < 0) return false;
        path = command.Substring(1, close - 1);
        args = command.Substring(close + 1).Trim();
      } else {
        int cut = -1;
        // Unquoted form: cut after the first .exe that is followed by a space or by the end. For
        // example, C:\My App\clean.exe /restore gives C:\My App\clean.exe and /restore. Without
        // such an .exe, cut at the first space.
        for (int i = command.IndexOf(".exe", StringComparison.OrdinalIgnoreCase); i >= 0;
            i = command.IndexOf(".exe", i + 4, StringComparison.OrdinalIgnoreCase)) {
          if (i + 4 == command.Length || command[i + 4] == ' ') { cut = i + 4; break; }
        }
        if (cut < 0) {
          int space = command.IndexOf(' ');
          cut = space < 0 ? command.Length : space;
        }
        path = command.Substring(0, cut);
        args = command.Substring(cut).Trim();
      }
      string folder;
      try { folder = Path.GetFullPath(dir).TrimEnd('\\'); } catch { return false; }
      // {app} and environment variables are expanded, and a relative result is taken from the
      // folder. With folder C:\Apps\X, both {app}\bin\clean.exe and bin\clean.exe give
      // C:\Apps\X\bin\clean.exe.
      path = Environment.ExpandEnvironmentVariables(
          path.Replace("{app}", folder)).Trim();
      if (path.Length == 0) return false;
      try {
        path = Path.GetFullPath(Path.IsPathRooted(path) ? path : Path.Combine(folder, path));
      } catch { return false; }
      // The full path must lie strictly under the folder, so .. or an absolute path elsewhere
      // fails.
      if (!path.StartsWith(folder + "\\", StringComparison.OrdinalIgnoreCase)) return false;
      exe = path;
      // {app} in the arguments is replaced too, but environment variables there are not expanded.
      args = args.Replace("{app}", folder);
      return true;
    }

    // Removes one entry of a product's data list, unless it was kept
    private void RemoveData(string entry, string dir, List<string> keep) {
      // A null keep list means an entry could not be read, so nothing is removed.
      if (keep == null) return;
      // Entries that ExpandPath refuses are only logged.
      string target = ExpandPath(entry, dir, false);
      if (target == null) {
        Log("Skipped " + entry);
        return;
      }
      DeleteTree(target, keep);
    }

    /// <summary>
    /// Turns a data entry into a full path, or null when it is refused. keep true is for kept
    /// entries, where a wildcard in the last part is allowed and the shared-folder check is
    /// skipped. keep false, used for deletion, refuses both.
    /// </summary>
    internal static string ExpandPath(string entry, string dir, bool keep) {
      if (string.IsNullOrWhiteSpace(entry)) return null;
      string path = entry.Trim();
      try {
        if (path.Contains("{app}")) {
          // {app} needs an install folder, and {videos} needs a known Videos folder.
          if (string.IsNullOrEmpty(dir)) return null;
          path = path.Replace("{app}", Path.GetFullPath(dir).TrimEnd('\\'));
        }
        if (path.Contains("{videos}")) {
          string videos = Environment.GetFolderPath(Environment.SpecialFolder.MyVideos);
          if (videos.Length == 0) return null;
          path = path.Replace("{videos}", videos.TrimEnd('\\'));
        }
        path = Environment.ExpandEnvironmentVariables(path).Replace('/', '\\');
        // A name or variable that could not be expanded is never used
        if (path.IndexOfAny(new[] { '%', '{', '}' }) >= 0) return null;
        // . and .. segments are refused so the path cannot climb above what it names.
        if (path.Split('\\').Any((s) => s == ".." || s == ".")) return null;
        // Only a full drive path or a share path is accepted, never a bare drive root
        bool drive = path.Length >= 3 && char.IsLetter(path[0]) && path[1] == ':' && path[2] == '\\';
        // Share paths starting with \\? or \\. are device forms and are refused.
        bool share = path.StartsWith(@"\\", StringComparison.Ordinal)
            && !path.StartsWith(@"\\?", StringComparison.Ordinal)
            && !path.StartsWith(@"\\.", StringComparison.Ordinal);
        if (!drive && !share) return null;
        path = path.TrimEnd('\\');
        // After trimming, C:\ becomes C: with length 2, so a bare drive root is refused here.
        if (drive && path.Length < 4) return null;
        string file = Path.GetFileName(path);
        // Only the last part may hold * or ?. Its folder is resolved and the pattern added back;
        // for example, %LOCALAPPDATA%\X\*.log keeps the resolved folder plus *.log.
        bool wildcard = file.IndexOfAny(Wild) >= 0;
        if (wildcard && !keep) return null;
        string folder = wildcard ? Path.GetDirectoryName(path) : path;
        if (string.IsNullOrEmpty(folder) || folder.IndexOfAny(Wild) >= 0) return null;
        folder = Path.GetFullPath(folder).TrimEnd('\\');
        path = wildcard ? folder + "\\" + file : folder;

        // A deletion target that is, or contains, a shared folder is refused.
        if (!keep && Shared(path)) return null;
        return path;
      } catch {
        // Any path error gives null, which callers treat as unusable.
        return null;
      }
    }

    // True when a path is, or sits above, something any app or Windows uses.
    // A wrong data entry must never delete those.
    private static bool Shared(string path) {
      string root = Path.GetPathRoot(path);
      // A drive root, or a path without a root, counts as shared.
      if (string.IsNullOrEmpty(root) || path.Equals(root.TrimEnd('\\'), StringComparison.OrdinalIgnoreCase)) return true;
      // Candidates come from environment variables and special folders. Any candidate equal to the
      // path or below it makes the path shared; for example, C:\Users is shared because the user
      // profile sits below it.
      List<string> shared = new List<string>();
      foreach (string v in new[] { "SystemRoot", "windir", "ProgramFiles", "ProgramFiles(x86)",
          "ProgramW6432", "CommonProgramFiles", "ProgramData", "ALLUSERSPROFILE",
          "PUBLIC", "USERPROFILE", "APPDATA", "LOCALAPPDATA", "TEMP", "TMP" }) {
        shared.Add(Environment.GetEnvironmentVariable(v));
      }
      foreach (Environment.SpecialFolder f in new[] {
        Environment.SpecialFolder.Windows, Environment.SpecialFolder.System,
        Environment.SpecialFolder.ProgramFiles, Environment.SpecialFolder.CommonApplicationData,
        Environment.SpecialFolder.UserProfile, Environment.SpecialFolder.ApplicationData,
        Environment.SpecialFolder.LocalApplicationData, Environment.SpecialFolder.MyVideos,
        Environment.SpecialFolder.Personal, Environment.SpecialFolder.MyMusic,
        Environment.SpecialFolder.MyPictures, Environment.SpecialFolder.DesktopDirectory,
        Environment.SpecialFolder.Programs, Environment.SpecialFolder.CommonPrograms }) {
        shared.Add(Environment.GetFolderPath(f));
      }
      string local = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
      string roaming = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);
      string common = Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData);
      // A few fixed folders under the local, roaming and common data folders are protected the
      // same way.
      if (local.Length > 0) {
        shared.Add(Path.Combine(local, "Versus"));
        shared.Add(Path.Combine(local, "Programs"));
      }
      if (roaming.Length > 0) shared.Add(Path.Combine(roaming, "Godot", "app_userdata"));
      if (common.Length > 0) shared.Add(Path.Combine(common, "Versus"));
      foreach (string s in shared) {
        // Unset or empty candidates are skipped, and so are paths that cannot be resolved.
        if (string.IsNullOrEmpty(s)) continue;
        string full;
        try { full = Path.GetFullPath(s).TrimEnd('\\'); } catch { continue; }
        if (full.Equals(path, StringComparison.OrdinalIgnoreCase)
            || full.StartsWith(path + "\\", StringComparison.OrdinalIgnoreCase)) return true;
      }
      return false;
    }

    // The saved-files entries to hold back, or none when there is nothing to
    // hold back by. null when an entry is out of bounds or unreadable:
    // returning the rest would let it reach its files through DeleteTree's
    // parent check, exactly what this is here to stop.
    internal static List<string> KeepPaths(IEnumerable<string> entries, string dir, bool hookOk) {
      List<string> result = new List<string>();
      // A cleanup that succeeded put the settings back, so nothing is held back
      if (hookOk) return result;
      // Each entry is expanded with keep true, so wildcards are allowed.
      foreach (string entry in entries) {
        string path = ExpandPath(entry, dir, true);
        if (path == null) return null;
        result.Add(path);
      }
      return result;
    }

    // True when a path is, or holds, something asked to be kept.
    // A kept name with a wildcard matches the first part of a path below its
    // folder. A folder holds its own files and everything under it.
    internal static bool IsKept(string path, List<string> keep) {
      string p = path.TrimEnd('\\');
      foreach (string k in keep) {
        string name = Path.GetFileName(k);
        if (name.IndexOfAny(Wild) < 0) {
          if (p.Equals(k, StringComparison.OrdinalIgnoreCase)
              || p.StartsWith(k + "\\", StringComparison.OrdinalIgnoreCase)) return true;
          continue;
        }
        string folder = Path.GetDirectoryName(k) + "\\";
        if (!p.StartsWith(folder, StringComparison.OrdinalIgnoreCase)) continue;
        // Example: with the kept entry C:\D\save*, the path C:\D\save1\a.txt gives under = save1,
        // which matches ^save.*$, so it is kept. In the pattern, * becomes any run of characters
        // and ? becomes one character.
        string under = p.Substring(folder.Length).Split('\\')[0];
        string expr = "^" + Regex.Escape(name).Replace(@"\*", ".*").Replace(@"\?", ".") + "$";
        if (under.Length > 0 && Regex.IsMatch(under, expr,
            RegexOptions.IgnoreCase | RegexOptions.CultureInvariant)) return true;
      }
      return false;
    }

    // Deletes a file or folder, leaving anything that is kept.
    // A folder holding something that is kept is left with it.
    // A reparse point is deleted as itself, never followed, so a link inside
    // the folder cannot lead the deletion out of it.
    internal static void DeleteTree(string path, List<string> keep) {
      // A kept path is left whole, with everything under it.
      if (IsKept(path, keep)) return;
      try {
        // A file that cannot be deleted is left by TryDelete, and any other error ends this branch
        // quietly.
        if (File.Exists(path)) { TryDelete(path); return; }
        if (!Directory.Exists(path)) return;
        FileAttributes attrs = File.GetAttributes(path);
        if ((attrs & FileAttributes.ReparsePoint) != 0) {
          if ((attrs & FileAttributes.ReadOnly) != 0) {
            File.SetAttributes(path, attrs & ~FileAttributes.ReadOnly);
          }
          Directory.Delete(path, false);
          return;
        }
        // Children go first. The folder is then removed only if nothing remains, so a kept child
        // keeps its parent folder.
        foreach (string child in Directory.GetFileSystemEntries(path)) DeleteTree(child, keep);
        if (Directory.EnumerateFileSystemEntries(path).Any()) return;
        // Read-only is cleared from the folder itself before it is deleted.
        if ((attrs & FileAttributes.ReadOnly) != 0) {
          File.SetAttributes(path, attrs & ~FileAttributes.ReadOnly);
        }
        Directory.Delete(path, false);
      } catch { }
    }

    // Removes the listed registry keys when nothing in them holds a value.
    internal static void RemoveEmptyKeys(IEnumerable<string> entries) {
      // An entry may start with HKLM\ or HKCU\; without a prefix, HKCU is used.
      foreach (string entry in entries) {
        RegistryKey hive = Registry.CurrentUser;
        string path = entry.Trim();
        if (path.StartsWith(@"HKLM\", StringComparison.OrdinalIgnoreCase)) {
          hive = Registry.LocalMachine; path = path.Substring(5);
        } else if (path.StartsWith(@"HKCU\", StringComparison.OrdinalIgnoreCase)) {
          path = path.Substring(5);
        }
        path = path.Trim('\\');
        string[] parts = path.Split('\\');
        // A key two levels or more deep, with a Versus name below the top level
        if (parts.Length >= 2 && !parts.Any((s) => s.Length == 0)
            && parts.Skip(1).Any((s) => s.StartsWith("Versus", StringComparison.OrdinalIgnoreCase))) {
          // For example, HKCU\Software\VersusX qualifies and HKCU\Software does not. An entry with
          // an empty part, such as a doubled backslash, is skipped.
          try { RemoveIfEmpty(hive, path); } catch { }
        }
      }
    }

    // Deletes a key tree only when nothing in it holds anything: a value, or a
    // subkey that does hold something. Returns whether the tree is empty now.
    private static bool RemoveIfEmpty(RegistryKey hive, string path) {
      // Works bottom-up: subkeys are checked and deleted first, so a key holding only empty
      // subkeys ends up deleted. A missing key counts as empty.
      string[] subs;
      using (RegistryKey key = hive.OpenSubKey(path)) {
        if (key == null) return true;
        if (key.ValueCount > 0) return false;
        subs = key.GetSubKeyNames();
      }
      bool empty = true;
      foreach (string sub in subs) {
        if (!RemoveIfEmpty(hive, path + "\\" + sub)) empty = false;
      }
      if (!empty) return false;
      // DeleteSubKey throws if a subkey is still there, and that returns false.
      try { hive.DeleteSubKey(path, false); return true; }
      catch { return false; }
    }

    #endregion

    #region Logging

    /// <summary>
    /// Log file path. When it is unset, Log uses a per-product file under the local application
    /// data folder.
    /// </summary>
    internal string LogPath { get; set; }

    // Where a problem is recorded. Never allowed to turn a step into a failure
    internal void Log(string message) {
      try {
        string file = LogPath;
        if (string.IsNullOrEmpty(file)) {
          // The product Id, with characters invalid in file names replaced by _, or setup when the
          // Id is empty.
          string safe = new string((product.Id.Length > 0 ? product.Id : "setup")
              .Select((c) => Path.GetInvalidFileNameChars().Contains(c) ? '_' : c).ToArray());
          file = Path.Combine(Environment.GetFolderPath(
              Environment.SpecialFolder.LocalApplicationData),
              "Versus", "Setup", "logs", safe + ".log");
        }
        Directory.CreateDirectory(Path.GetDirectoryName(file));
        FileInfo info = new FileInfo(file);
        // Past 1 MB (1 << 20 bytes) the log is moved to .old.log, replacing any older one, so at
        // most two files are kept.
        if (info.Exists && info.Length > 1 << 20) {
          string old = Path.ChangeExtension(file, ".old.log");
          TryDelete(old);
          File.Move(file, old);
        }
        // Each line is a local timestamp, two spaces, then the message.
        File.AppendAllText(file, DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + "  " + message + "\r\n",
            new UTF8Encoding(false));
      } catch { }
    }

    #endregion

    #region Helpers

    // Only a background service this install set up may be removed by setup.
    // The service's folder must hold a marker naming this install folder.
    private static bool ServiceServes(string name, string dir) {
      string exe = ServiceImage(name);
      if (exe == null) return false;
      try {
        // The marker app-folder.txt beside the service's program holds a folder path. It is
        // compared with dir without a trailing backslash and ignoring case.
        string mark = Path.Combine(Path.GetDirectoryName(exe), "app-folder.txt");
        if (!File.Exists(mark)) return false;
        return Path.GetFullPath(File.ReadAllText(mark).Trim()).TrimEnd('\\')
            .Equals(dir, StringComparison.OrdinalIgnoreCase);
      } catch { return false; }
    }

    // Removes the folders an uninstall left empty
    private static void RemoveEmptyFolders(string dir) {
      // Depth first, so a folder emptied by removing its empty subfolders is removed too. Any
      // folder still holding a file stays.
      if (!Directory.Exists(dir)) return;
      foreach (string sub in Directory.GetDirectories(dir)) RemoveEmptyFolders(sub);
      try {
        if (!Directory.EnumerateFileSystemEntries(dir).Any()) Directory.Delete(dir);
      } catch { }
    }

    /// <summary>
    /// Wildcard characters recognised by ExpandPath and IsKept.
    /// </summary>
    private static readonly char[] Wild = new char[] { '*', '?' };

    #endregion
  }
}

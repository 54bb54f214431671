/*
 * Installs or updates and starts the game. If settings are stamped on the end of its own exe, it
 * asks first (unless headless), copies itself without the stamp into the per-user folder, writes
 * those settings as wbnext.ini beside the copy, adds shortcuts and starts the copy with the same
 * arguments. Otherwise it sets up one Updater from wbnext.ini and then the arguments, so arguments
 * win. In a window it runs the update on a worker thread that reports through Ui.Show. It then
 * starts the game or offers the installed version.
 */
using System;
using System.Linq;
using System.IO;
using System.Net;
using System.Threading;
using System.Diagnostics;
using System.Text;
using System.Text.RegularExpressions;
using System.Collections.Generic;
using System.Windows.Forms;

internal class Ui : Form {
  /// <summary>
  /// Holds the TickCount of the last shown update; Interlocked lets any thread read and write it.
  /// </summary>
  private long lastTick;       // progress in [0,1) is throttled; indeterminate and final states always pass
  private Label text = new Label();
  private ProgressBar bar = new ProgressBar();
  public Ui() {
    Text = "Emnion™";
    FormBorderStyle = FormBorderStyle.FixedDialog;
    MaximizeBox = false;
    StartPosition = FormStartPosition.CenterScreen;
    ClientSize = new System.Drawing.Size(460, 96);
    Font = new System.Drawing.Font("Segoe UI", 10f);
    text.SetBounds(16, 14, 428, 26);
    bar.SetBounds(16, 48, 428, 24);
    // A fraction is shown in thousandths, so 0.25 becomes 250.
    bar.Maximum = 1000;
    Controls.Add(text);
    Controls.Add(bar);
  }
  public void Show(string Message, double frac) {
    var t = Environment.TickCount;
    // Updates sent before the window has a handle are dropped, because BeginInvoke cannot run
    // without one.
    if (!IsHandleCreated) return;
    // Example: last shown at tick 1000, call at 1030 with frac 0.5 is skipped (30 < 60); the same
    // call with frac 1 or -1 is shown.
    if (frac >= 0 && frac < 1 && t - Interlocked.Read(ref lastTick) < 60) return;
    Interlocked.Exchange(ref lastTick, t);
    // Runs on the UI thread, so a worker thread can call Show.
    BeginInvoke(new Action(() => {
      text.Text = Message;
      if (frac < 0) bar.Style = ProgressBarStyle.Marquee;   // indeterminate
      else {
        bar.Style = ProgressBarStyle.Continuous;
        // Clamps to the bar's range: 1.2 gives 1000, and any negative value never reaches here.
        bar.Value = Math.Max(0, Math.Min(bar.Maximum, (int)(frac * bar.Maximum)));
      }
    }));
  }
}
static class Invite {
  // --- Invitation mode ---
  // An invitation launcher carries its config appended to the end of the exe: the marker,
  // followed by name=value lines.
  static string Marker { get { return "WBNEXT-INVITE-CFG:"; } }
  public static string ExePath { get { return System.Reflection.Assembly.GetEntryAssembly().Location; } }
  public static string InstallDir { get { return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "WonderBaneNext"); } }
  // name=value pairs; '#' and ';' comments, blank lines and lines without '=' ignored,
  // case-insensitive keys (values stay case-as-written).
  public static Dictionary<string, string> Parse(string text) {
    var r = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
    foreach (var line in text.Split('\n')) {
      var l = line.Trim();
      var eq = l.IndexOf('=');
      // eq <= 0 also skips lines starting with '=', which have no key.
      if (l.Length == 0 || l[0] == '#' || l[0] == ';' || eq <= 0) continue;
      // Splits at the first '=', so "dir = C:\a=b" gives key "dir" and value "C:\a=b"; a repeated
      // key keeps its last value.
      r[l.Substring(0, eq).Trim()] = l.Substring(eq + 1).Trim();
    }
    return r;
  }
  // The stamp, if this exe has one. Searches the final 8 KB from the end.
  public static Dictionary<string, string> Embedded(out int exeLen) {
    var data = File.ReadAllBytes(ExePath);
    exeLen = data.Length;
    var m = Encoding.ASCII.GetBytes(Marker);
    // Scans backwards, so the occurrence nearest the end wins. With a 100000-byte file and the
    // 18-byte marker, i runs from 99982 down to 91808.
    for (int i = data.Length - m.Length; i >= Math.Max(0, data.Length - 8192); i--) {
      int j = 0; while (j < m.Length && data[i + j] == m[j]) j++;
      if (j == m.Length) {
        // Everything before the marker is the plain exe; Install copies only that many bytes.
        exeLen = i;
        // The bytes after the marker are decoded as UTF-8 settings text.
        return Parse(Encoding.UTF8.GetString(data, i + m.Length, data.Length - i - m.Length));
      }
    }
    // No marker in range: returns null and exeLen keeps the whole file length.
    return null;
  }
  // Next to the launcher, for an ini-based distribution.
  public static Dictionary<string, string> Ini() {
    var p = Path.Combine(Path.GetDirectoryName(ExePath), "wbnext.ini");
    return File.Exists(p) ? Parse(File.ReadAllText(p)) : null;
  }
  // Installs the player's launcher into the user profile (no admin rights needed) and makes the
  // desktop shortcut. Returns the path of the installed exe.
  public static string Install(Dictionary<string, string> cfg, int exeLen) {
    var dir = InstallDir;
    Directory.CreateDirectory(dir);
    var dest = Path.Combine(dir, "WonderBaneNextLauncher.exe");
    // The running exe, without the stamp.
    var src = File.ReadAllBytes(ExePath);
    var clean = new byte[exeLen];
    Buffer.BlockCopy(src, 0, clean, 0, exeLen);
    // The new copy is fully written before the old one is removed. File.Move fails if the target
    // exists, hence the delete first.
    File.WriteAllBytes(dest + ".tmp", clean);
    if (File.Exists(dest)) File.Delete(dest);
    File.Move(dest + ".tmp", dest);

    // Default settings file, so later launches reach this player's server without re-entering anything.
    var sb = new StringBuilder("# Emnion launcher settings \r\n");
    // Every stamped key is written, so the unstamped copy finds no marker and reads this ini from
    // its own folder instead.
    foreach (var kv in cfg) sb.Append(kv.Key).Append('=').Append(kv.Value).Append("\r\n");
    File.WriteAllText(Path.Combine(dir, "wbnext.ini"), sb.ToString());

    // Desktop shortcut and a Start menu entry, each folder separately, so one failure never
    // costs the other, and a failure here is never fatal. WScript.Shell is driven late-bound.
    foreach (var shortcutDir in new[] { Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory),
                                         Environment.GetFolderPath(Environment.SpecialFolder.Programs) }) {
      // Each folder has its own try, so a failed desktop shortcut still leaves the Start menu
      // entry.
      try {
        var shellType = Type.GetTypeFromProgID("WScript.Shell");
        var shell = Activator.CreateInstance(shellType);
        try {                                                // shortcut under the product's old name
          var old = Path.Combine(shortcutDir, "WonderBane Next.lnk");
          if (File.Exists(old)) File.Delete(old);
        } catch {}
        // CreateShortcut on an existing path opens it, so Save overwrites any earlier shortcut.
        var sc = shellType.InvokeMember("CreateShortcut",
          System.Reflection.BindingFlags.InvokeMethod, null, shell,
          new object[] { Path.Combine(shortcutDir, "Emnion.lnk") });
        var scType = sc.GetType();
        scType.InvokeMember("TargetPath", System.Reflection.BindingFlags.SetProperty, null, sc, new object[] { dest });
        scType.InvokeMember("WorkingDirectory", System.Reflection.BindingFlags.SetProperty, null, sc, new object[] { dir });
        scType.InvokeMember("Description", System.Reflection.BindingFlags.SetProperty, null, sc, new object[] { "Update and play Emnion™" });
        scType.InvokeMember("Save", System.Reflection.BindingFlags.InvokeMethod, null, sc, null);
      } catch {}
    }
    return dest;
  }
}
static class Program {
  // Quotes one argument by Windows rules: a quote is escaped, and backslashes before a quote or
  // the closing quote are doubled.
  static string Quote(string a) { return "\"" + Regex.Replace(Regex.Replace(a, @"(\\*)""", @"$1$1\"""), @"(\\+)$", "$1$1") + "\""; }
  [STAThread]
  static int Main(string[] args) {
    // Changing priority can fail; the launcher goes on at the default.
    try {
      // Idle when headless, below normal otherwise; the game itself is started at Normal.
      Process.GetCurrentProcess().PriorityClass = args.Contains("--headless")
        ? ProcessPriorityClass.Idle : ProcessPriorityClass.BelowNormal;
    } catch {}
    ServicePointManager.DefaultConnectionLimit = 16;
    ServicePointManager.Expect100Continue = false;
    var UpdateClient = new Updater();
    bool updateOnly = args.Contains("--update-only");
    UpdateClient.Headless = args.Contains("--headless");
    // An invitation launcher carries its config stamped on the exe itself.
    Dictionary<string, string> cfg = null; int exeLen = 0;
    // An unreadable exe counts as having no stamp.
    try { cfg = Invite.Embedded(out exeLen); } catch {}
    if (cfg != null) {                                   // ---- invitation mode ----
      if (!UpdateClient.Headless) {
        Application.EnableVisualStyles();
        string name = cfg.ContainsKey("name") ? " for " + cfg["name"] : "";
        // TrimEnd drops every trailing '/', then adds one: "host/a//" becomes "host/a/". A missing
        // or empty url falls back to the Updater's default.
        string inviteUrl = (cfg.ContainsKey("url") && cfg["url"].Length > 0) ? cfg["url"].TrimEnd('/') + "/" : UpdateClient.Url;
        long gameBytes;
        // The server is reached before the player is asked; on failure the error is reported,
        // tagged as a setup build, and setup exits with 1.
        try { gameBytes = new Updater { Url = inviteUrl }.ServerGameBytes(); }
        catch (Exception ex) { new Updater { Url = inviteUrl, Build = "setup" }.Report(ex);
          MessageBox.Show("Setup cannot reach the Emnion™ update server (" + inviteUrl + "):\n" + ex.Message + "\n(" + Updater.Why(ex) + ")\n\nCheck the internet connection, and that a firewall or antivirus is not blocking Emnion™, then run setup again.",
            "Emnion™ setup", MessageBoxButtons.OK, MessageBoxIcon.Error); return 1; }
        // Space needed adds 512 MiB: 4e9 bytes shows "4.0 GB" and needs (4e9 + 536870912) / 1e9 =
        // "4.5 GB". Headless runs skip this question.
        if (MessageBox.Show("Install Emnion™" + name + "?\n\nFolder: " + Invite.InstallDir + string.Format("\nThe game is {0:0.0} GB and needs {1:0.0} GB of free disk space.", gameBytes / 1e9, (gameBytes + 512L*1024*1024) / 1e9) + "\nA \"Emnion™\" shortcut goes on your desktop and in the Start menu.",
            "Emnion™ setup", MessageBoxButtons.OKCancel, MessageBoxIcon.Information) != DialogResult.OK) return 1;
      }
      try {
        string dest = Invite.Install(cfg, exeLen);
        // Each argument is quoted again, and setup exits without waiting for the copy.
        Process.Start(new ProcessStartInfo(dest, string.Join(" ", args.Select(Quote)))
          { WorkingDirectory = Path.GetDirectoryName(dest), UseShellExecute = false });
        return 0;
      } catch (Exception ex) {
        if (!UpdateClient.Headless) MessageBox.Show("Setup failed:\n" + ex.Message, "Emnion™ setup", MessageBoxButtons.OK, MessageBoxIcon.Error);
        return 1;
      }
    }
    // A wbnext.ini next to an ordinary launcher points it at another server and game folder
    // (same schema as an invitation). Explicit arguments win.
    cfg = Invite.Ini();
    if (cfg != null) {
      // Only an existing ini moves Dir to its own "dir" or a "game" folder beside the exe, and
      // SeedRoot to "client".
      if (cfg.TryGetValue("url", out var wu) && wu.Length > 0) UpdateClient.Url = wu.TrimEnd('/') + "/";
      UpdateClient.Dir = (cfg.TryGetValue("dir", out var wd) && wd.Length > 0) ? wd : Path.Combine(Path.GetDirectoryName(Invite.ExePath), "game");
      UpdateClient.SeedRoot = Path.Combine(Path.GetDirectoryName(Invite.ExePath), "client");
    }
    // Runs after the ini, so these arguments override it; a later repeat of one wins.
    foreach (var a in args) {
      if (a.StartsWith("--url=")) UpdateClient.Url = a.Substring(6).TrimEnd('/') + "/";
      if (a.StartsWith("--dir=")) UpdateClient.Dir = a.Substring(6);
      if (a.StartsWith("--seed=")) UpdateClient.SeedRoot = a.Substring(7);
    }
    // Launcher options are removed; every other argument goes on to the game.
    string[] passArgs = args.Where(a => !a.StartsWith("--update-only") && !a.StartsWith("--headless") && !a.StartsWith("--url=") && !a.StartsWith("--dir=") && !a.StartsWith("--seed=")).ToArray();
    string GameExePath = Path.Combine(UpdateClient.Dir, "WonderbaneNext.exe");
    Func<int> start = () => {
      // With --update-only, the update runs but nothing is started.
      if (updateOnly) return 0;
      // Raised first so the game does not start under the launcher's lowered priority.
      Process.GetCurrentProcess().PriorityClass = ProcessPriorityClass.Normal;
      // A launch exe declared by the updated game replaces the default game exe.
      string runExe = UpdateClient.LaunchExe ?? GameExePath;
      Process.Start(new ProcessStartInfo(runExe, string.Join(" ", passArgs.Select(Quote)))
        { WorkingDirectory = UpdateClient.Dir, UseShellExecute = false });
      return 0;
    };
    // Headless failures are logged, reported and end with 1, without offering the installed
    // version.
    if (UpdateClient.Headless) {
      try {
        UpdateClient.Run();
        return start();
      } catch (Exception ex) {
        UpdateClient.Log("ERROR " + ex);
        UpdateClient.Report(ex);
        return 1;
      }
    }
    Application.EnableVisualStyles();
    var MainWindow = new Ui();
    int ExitCode = 0;
    // Run calls this from the worker thread; Ui.Show passes it to the UI thread.
    UpdateClient.Status = MainWindow.Show;
    // Invoke blocks the worker until the player answers; only Retry returns true.
    UpdateClient.AskCloseGame = () => (DialogResult)MainWindow.Invoke(new Func<DialogResult>(() => MessageBox.Show(MainWindow,
      "Emnion™ is running.\n\nClose the game, then click Retry to install the update.",
      "Emnion™", MessageBoxButtons.RetryCancel, MessageBoxIcon.Information))) == DialogResult.Retry;
    // Starting on Shown means the handle exists, so early progress is not dropped. A background
    // thread does not keep the process alive after the window closes.
    MainWindow.Shown += (s, e) => new Thread(() => {
      // Fraction 1 skips the throttle, so this message is always shown.
      try { UpdateClient.Run(); MainWindow.Show("Starting Emnion™...", 1); ExitCode = start(); }
      catch (Exception ex) {
        UpdateClient.Log("ERROR " + ex); UpdateClient.Report(ex);
        // A cancel never offers the fallback; other errors offer it only if a version is
        // installed.
        bool canPlay = UpdateClient.Installed && !(ex is OperationCanceledException);
        string why = Updater.Why(ex);
        string msg = (ex is OperationCanceledException ? ex.Message : "The update did not finish:\n" + ex.Message + (why.Length > 0 ? "\n(" + why + ")" : "")) + (canPlay ? "\n\nStart the version you already have?" : "");
        var choice = (DialogResult)MainWindow.Invoke(new Func<DialogResult>(() => MessageBox.Show(MainWindow, msg, "Emnion™",
          canPlay ? MessageBoxButtons.YesNo : MessageBoxButtons.OK, MessageBoxIcon.Warning)));
        // A failed fallback start gives exit code 1.
        if (canPlay && choice == DialogResult.Yes) { try { ExitCode = start(); } catch { ExitCode = 1; } } else ExitCode = 1;
      }
      // Closing the window ends Application.Run, and Main then returns the ExitCode the worker
      // set.
      MainWindow.BeginInvoke(new Action(MainWindow.Close));
    }) { IsBackground = true }.Start();
    Application.Run(MainWindow);
    return ExitCode;
  }
}

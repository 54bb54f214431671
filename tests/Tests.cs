// Runs the launcher (bin/WonderBaneNextLauncher) against the stand-in patch server on loopback and
// temporary game folders. Ends with "N passed, N failed".
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using System.Web.Script.Serialization;

/// <summary>
/// Each test publishes its own folder and starts a server for it through Serve, runs the launcher
/// as a separate mono process or an Updater in-process, and then inspects the game folder,
/// launcher.log, the game's args.txt or the server's captured output. A failed expectation is an
/// exception thrown by Check. Main catches each one, counts it and goes on, so one failing test
/// does not stop the others. Every server started by Serve is kept in servers and killed once all
/// tests have run.
/// </summary>
static class Tests {
  /// <summary>
  /// Bin is the folder above the test assembly's own folder; the launcher, PatchServer and Game
  /// executables are looked up in subfolders of it.
  /// </summary>
  static string Bin = Path.GetFullPath(Path.Combine(Path.GetDirectoryName(typeof(Tests).Assembly.Location), ".."));
  static string Launcher = Path.Combine(Bin, "WonderBaneNextLauncher", "WonderBaneNextLauncher.exe");
  /// <summary>
  /// Serve increments before use, so the first site listens on 18301 and every later site gets the
  /// next port.
  /// </summary>
  static int port = 18300;
  static List<Process> servers = new List<Process>();

  /// <summary>
  /// Pub is the folder that gets published, Out is what the server serves, and Game is the install
  /// target. Log collects the server's stdout lines, which is how readiness and error reports are
  /// detected.
  /// </summary>
  class Site { public string Tmp, Pub, Out, Url, Game; public StringBuilder Log = new StringBuilder(); }

  static void Check(bool ok, string what) { if (!ok) throw new Exception(what); }

  /// <summary>
  /// Every executable runs under mono with stdout redirected; env lets a test adjust the start
  /// info, such as environment variables, before the process starts.
  /// </summary>
  static Process Mono(string exe, string args, Action<ProcessStartInfo> env = null) {
    var si = new ProcessStartInfo("mono", "\"" + exe + "\" " + args) { UseShellExecute = false, RedirectStandardOutput = true };
    if (env != null) env(si);
    return Process.Start(si);
  }
  /// <summary>
  /// Stdout is read to the end before WaitForExit, so the child cannot block on a full pipe; the
  /// default executable is the launcher.
  /// </summary>
  static int Launch(string args, Action<ProcessStartInfo> env = null, string exe = null) {
    var p = Mono(exe ?? Launcher, args, env); p.StandardOutput.ReadToEnd(); p.WaitForExit(); return p.ExitCode;
  }
  /// <summary>
  /// Without a port the server only republishes Pub into Out and exits; the site's running server
  /// then serves the new latest.json and manifest.
  /// </summary>
  static void Publish(Site s) { var p = Mono(Path.Combine(Bin, "PatchServer", "PatchServer.exe"), s.Pub + " " + s.Out); p.StandardOutput.ReadToEnd(); p.WaitForExit(); }

  // A published folder: the stand-in game, a 200 KB data file and a small one, served on a new port.
  static Site Serve() {
    var s = new Site { Tmp = Path.Combine(Path.GetTempPath(), "wbtest-" + Guid.NewGuid().ToString("N")) };
    s.Pub = Path.Combine(s.Tmp, "pub"); s.Out = Path.Combine(s.Tmp, "out"); s.Game = Path.Combine(s.Tmp, "game");
    Directory.CreateDirectory(Path.Combine(s.Pub, "data"));
    File.Copy(Path.Combine(Bin, "Game", "Game.exe"), Path.Combine(s.Pub, "WonderbaneNext.exe"));
    var data = new byte[200000]; new Random(1).NextBytes(data);
    File.WriteAllBytes(Path.Combine(s.Pub, "data", "a.pak"), data);
    File.WriteAllText(Path.Combine(s.Pub, "data", "b.txt"), "hello");
    int pt = Interlocked.Increment(ref port);
    s.Url = "http://127.0.0.1:" + pt + "/";
    var p = Mono(Path.Combine(Bin, "PatchServer", "PatchServer.exe"), s.Pub + " " + s.Out + " " + pt);
    p.OutputDataReceived += (o, e) => { lock (s.Log) s.Log.AppendLine(e.Data); };
    p.BeginOutputReadLine();
    servers.Add(p);
    // Waits at most 100 × 100 ms = 10 s for the "serving" line and returns even if it never
    // appears.
    for (int i = 0; i < 100 && !s.Log.ToString().Contains("serving"); i++) Thread.Sleep(100);
    return s;
  }
  static string Opts(Site s) { return "--url=" + s.Url + " --dir=" + s.Game; }
  static string LauncherLog(string game) { return File.ReadAllText(Path.Combine(game, ".wbpatch", "launcher.log")); }
  /// <summary>
  /// Each published file must match byte for byte at the same relative path under game; extra files
  /// in game are not checked here.
  /// </summary>
  static void SameFiles(Site s, string game) {
    foreach (var f in Directory.GetFiles(s.Pub, "*", SearchOption.AllDirectories))
      Check(File.ReadAllBytes(f).SequenceEqual(File.ReadAllBytes(Path.Combine(game, f.Substring(s.Pub.Length + 1)))), f + " differs");
  }
  /// <summary>
  /// Polls up to 10 s for args.txt, which the game writes when started, then waits 200 ms more so
  /// the file is complete; null means the game never ran.
  /// </summary>
  static string[] GameArgs(string game) {
    var p = Path.Combine(game, "args.txt");
    for (int i = 0; i < 100 && !File.Exists(p); i++) Thread.Sleep(100);
    Thread.Sleep(200);
    return File.Exists(p) ? File.ReadAllLines(p) : null;
  }
  /// <summary>
  /// Follows latest.json to the current manifest and rewrites that file in place, so the server
  /// hands out the edited manifest while the blocks stay as published.
  /// </summary>
  static void EditManifest(Site s, Action<Dictionary<string, object>> edit) {
    var js = new JavaScriptSerializer();
    var man = Path.Combine(s.Out, (string)((Dictionary<string, object>)js.DeserializeObject(File.ReadAllText(Path.Combine(s.Out, "latest.json"))))["manifest"]);
    var m = (Dictionary<string, object>)js.DeserializeObject(File.ReadAllText(man));
    edit(m);
    File.WriteAllText(man, js.Serialize(m));
  }
  static Dictionary<string, object> FirstFile(Dictionary<string, object> m) { return (Dictionary<string, object>)((object[])m["files"])[0]; }
  /// <summary>
  /// Returns the exception from Run and turns a successful run into a test failure.
  /// </summary>
  static Exception RunFails(Updater u) { try { u.Run(); } catch (Exception e) { return e; } throw new Exception("the update did not fail"); }

  static void UpdateAndPlay() {
    var s = Serve();
    // "two words" checks that an argument containing a space reaches the game as one argument.
    Check(Launch(Opts(s) + " play \"two words\"") == 0, "window run failed");
    SameFiles(s, s.Game);
    Check(GameArgs(s.Game).SequenceEqual(new[] { "play", "two words" }), "game not started with the passed arguments");
  }
  static void HeadlessUnreachable() {
    var game = Path.Combine(Path.GetTempPath(), "wbtest-" + Guid.NewGuid().ToString("N"));
    // The test assumes nothing listens on loopback port 9, so the update must fail, exit nonzero
    // and log ERROR.
    Check(Launch("--headless --url=http://127.0.0.1:9/ --dir=" + game) != 0, "exit code 0 without a server");
    Check(LauncherLog(game).Contains("ERROR"), "error not logged");
  }
  static void UpdateOnly() {
    var s = Serve();
    Check(Launch("--headless --update-only " + Opts(s)) == 0, "update failed");
    SameFiles(s, s.Game);
    Check(GameArgs(s.Game) == null, "the game was started");
  }
  static void SecondRunAndSeed() {
    var s = Serve();
    Check(Launch("--headless --update-only " + Opts(s)) == 0, "first run failed");
    // Changes 4 bytes at offset 100000 of the 200000-byte file; the check below expects only the
    // block covering that offset to be fetched again.
    using (var f = File.OpenWrite(Path.Combine(s.Pub, "data", "a.pak"))) { f.Seek(100000, SeekOrigin.Begin); f.Write(new byte[] { 1, 2, 3, 4 }, 0, 4); }
    File.Delete(Path.Combine(s.Pub, "data", "b.txt"));
    Publish(s);
    Check(Launch("--headless --update-only " + Opts(s)) == 0, "second run failed");
    SameFiles(s, s.Game);
    Check(LauncherLog(s.Game).Contains("download 1 blocks"), "not only the changed block downloaded");
    Check(!File.Exists(Path.Combine(s.Game, "data", "b.txt")), "dropped file kept");
    Check(Launch("--headless --update-only " + Opts(s)) == 0, "third run failed");
    // The log holds the lines of all runs, so any line containing "download 0 blocks" is enough
    // for the third run.
    Check(LauncherLog(s.Game).TrimEnd().Split('\n').Any(l => l.Contains("download 0 blocks")), "blocks downloaded with nothing changed");
    // The finished install is moved to seed/WonderbaneNext_1/Windows; a fresh install into game2
    // with --seed is expected to take every block from there and download none.
    var seed = Path.Combine(s.Tmp, "client"); var game2 = Path.Combine(s.Tmp, "game2");
    Directory.CreateDirectory(Path.Combine(seed, "WonderbaneNext_1"));
    Directory.Move(s.Game, Path.Combine(seed, "WonderbaneNext_1", "Windows"));
    Check(Launch("--headless --update-only --url=" + s.Url + " --dir=" + game2 + " --seed=" + seed) == 0, "seeded run failed");
    SameFiles(s, game2);
    Check(LauncherLog(game2).Contains("download 0 blocks"), "seed blocks not used");
  }
  static void GameRunningAsks() {
    var s = Serve();
    Check(Launch("--headless --update-only " + Opts(s)) == 0, "first run failed");
    var exe = Path.Combine(s.Game, "WonderbaneNext.exe");
    // The installed game executable is replaced with /bin/sleep and run for 30 s, so the game's
    // executable is running when the updater starts.
    File.Copy("/bin/sleep", exe, true);
    Process.Start("chmod", "+x " + exe).WaitForExit();
    var game = Process.Start(new ProcessStartInfo(exe, "30") { UseShellExecute = false });
    try {
      int asked = 0;
      // AskCloseGame answers false, which must cancel the update with OperationCanceledException
      // after exactly one prompt.
      var e = RunFails(new Updater { Url = s.Url, Dir = s.Game, AskCloseGame = () => { asked++; return false; } });
      Check(e is OperationCanceledException && asked == 1, "not asked to close the game: " + e.Message);
    } finally { game.Kill(); }
  }
  static void FailedUpdateOffersInstalled() {
    var s = Serve();
    Check(Launch("--headless --update-only " + Opts(s)) == 0, "first run failed");
    // After a good install, an update from an unreachable server must fail with something other
    // than a cancel and set Installed, so the installed copy can still be offered.
    var u = new Updater { Url = "http://127.0.0.1:9/", Dir = s.Game };
    Check(!(RunFails(u) is OperationCanceledException) && u.Installed, "installed version not offered");
  }
  static void Invitation() {
    var s = Serve();
    var setup = Path.Combine(s.Tmp, "setup", "Setup.exe"); var share = Path.Combine(s.Tmp, "share");
    Directory.CreateDirectory(Path.GetDirectoryName(setup));
    // Setup.exe is the launcher's bytes followed by a marker line and url/dir lines; it is
    // expected to read that config, write wbnext.ini under XDG_DATA_HOME/WonderBaneNext, then
    // update and start the game.
    File.WriteAllBytes(setup, File.ReadAllBytes(Launcher).Concat(Encoding.UTF8.GetBytes("WBNEXT-INVITE-CFG:\nurl=" + s.Url + "\ndir=" + s.Game + "\n")).ToArray());
    Check(Launch("--headless play", si => si.EnvironmentVariables["XDG_DATA_HOME"] = share, setup) == 0, "setup failed");
    Check(File.ReadAllText(Path.Combine(share, "WonderBaneNext", "wbnext.ini")).Contains("url=" + s.Url), "wbnext.ini not written");
    Check(GameArgs(s.Game).SequenceEqual(new[] { "play" }), "installed copy did not update and start the game");
  }
  static void IniAndOverride() {
    var s = Serve();
    var exe = Path.Combine(s.Tmp, "l", "WonderBaneNextLauncher.exe"); var argGame = Path.Combine(s.Tmp, "arggame");
    Directory.CreateDirectory(Path.GetDirectoryName(exe));
    File.Copy(Launcher, exe);
    // The ini has a comment line and spaces around "=" on the url line, so both forms are
    // exercised; the second launch checks that --dir= wins over the ini's dir.
    File.WriteAllText(Path.Combine(s.Tmp, "l", "wbnext.ini"), "# test\nurl = " + s.Url + "\ndir=" + s.Game + "\n");
    Check(Launch("--headless --update-only", null, exe) == 0 && File.Exists(Path.Combine(s.Game, "data", "a.pak")), "wbnext.ini not used");
    Check(Launch("--headless --update-only --dir=" + argGame, null, exe) == 0 && File.Exists(Path.Combine(argGame, "data", "a.pak")), "--dir= did not override wbnext.ini");
  }
  static void OutsideFolderRefused() {
    var s = Serve();
    // A manifest path of ../evil.txt must be refused, and nothing may appear beside the game
    // folder in Tmp.
    EditManifest(s, m => FirstFile(m)["path"] = "../evil.txt");
    var e = RunFails(new Updater { Url = s.Url, Dir = s.Game });
    Check(e.Message.Contains("outside the game folder") && !File.Exists(Path.Combine(s.Tmp, "evil.txt")), "outside file not refused: " + e.Message);
  }
  static void FailedDownloadReported() {
    var s = Serve();
    // Deleting one block file makes its download fail; the headless run must exit 1, log it and
    // send a report, which the server prints as "report ?v=<version>".
    foreach (var b in Directory.GetFiles(Path.Combine(s.Out, "blocks"), "*", SearchOption.AllDirectories).Take(1)) File.Delete(b);
    Check(Launch("--headless " + Opts(s)) == 1, "exit code not 1");
    Check(LauncherLog(s.Game).Contains("download failed"), "failure not logged");
    // Gives the server's asynchronous output reader time to append the report line to Log.
    Thread.Sleep(300);
    Check(s.Log.ToString().Contains("report ?v=" + Updater.Version), "failure not reported to the server");
  }
  static void DiskSpaceRefused() {
    var s = Serve();
    // 1 << 60 bytes is about 1.15e18, more than any disk, so the free-space check must cancel the
    // update.
    EditManifest(s, m => FirstFile(m)["size"] = 1L << 60);
    var e = RunFails(new Updater { Url = s.Url, Dir = s.Game });
    Check(e is OperationCanceledException && e.Message.Contains("Not enough free disk space"), "no disk-space refusal: " + e.Message);
  }

  static int Main() {
    var tests = new Action[] { UpdateAndPlay, HeadlessUnreachable, UpdateOnly, SecondRunAndSeed, GameRunningAsks, FailedUpdateOffersInstalled,
      Invitation, IniAndOverride, OutsideFolderRefused, FailedDownloadReported, DiskSpaceRefused };
    int passed = 0, failed = 0;
    foreach (var t in tests) {
      try { t(); passed++; Console.WriteLine("PASS " + t.Method.Name); }
      catch (Exception e) { failed++; Console.WriteLine("FAIL " + t.Method.Name + ": " + e.Message); }
    }
    // Kill can throw for a server that has already exited; that is ignored so every remaining
    // server is still killed.
    foreach (var p in servers) try { p.Kill(); } catch {}
    Console.WriteLine(passed + " passed, " + failed + " failed");
    // The process exits with 1 if any test failed and 0 otherwise.
    return failed == 0 ? 0 : 1;
  }
}

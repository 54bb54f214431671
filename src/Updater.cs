/*
 * Brings a game folder up to the build named by the server's manifest. Run reads latest.json and
 * the manifest it points to, then compares each listed file with a saved record of size,
 * write-time ticks and hash, and hashes only the files whose record does not match. It maps every
 * block hash it can find on disk to a byte range in an existing file. Blocks found nowhere are
 * downloaded on eight threads into a dl folder. Every needed file is assembled and hash-checked in
 * a staging folder, and only then, with the game closed, are the staged files moved over the old
 * ones. State and chunker parameters are saved last, so an interrupted run rechecks the affected
 * files next time.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Diagnostics;
using System.Web.Script.Serialization;
using System.Windows.Forms;

// Patcher core: files are split into content-defined blocks, so unchanged parts of
// files can be copied out of whatever is already on disk - the game install, or
// a game client found under the seed folder - instead of being downloaded.

class Updater
{
    /// <summary>
    /// Per-file record kept in state.json. mtime holds UTC write-time ticks as text, and blocks
    /// holds comma-joined "hash:len" pairs, or null when the block layout must be rebuilt.
    /// </summary>
    class StFile
    {
        public long size;
        public string mtime;
        public string sha256;
        public string blocks;
    }

    /// <summary>
    /// The case-insensitive comparer is not carried through JSON, which is why LoadState copies
    /// files into a new dictionary after deserializing.
    /// </summary>
    class State
    {
        public string build;
        public Dictionary<string, StFile> files = new Dictionary<string, StFile>(StringComparer.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Working folder inside Dir that holds state.json, cdc.txt, the log, downloaded blocks (dl)
    /// and assembled files (new).
    /// </summary>
    private string Meta { get { return Path.Combine(Dir, ".wbpatch"); } }

    public const string Version = "20261216";
    public string Url = "http://203.0.113.10:8090/";
    public string Dir = @"C:\WonderBaneNext\game";
    public string SeedRoot = @"C:\WonderBaneNext\client";
    /// <summary>
    /// Receives a message and a fraction from 0 to 1; Run passes -1 for phases with no measurable
    /// progress.
    /// </summary>
    public Action<string, double> Status = delegate { };
    /// <summary>
    /// Returning true makes Run check again whether the game has closed; returning false cancels
    /// the install without changing any file.
    /// </summary>
    public Func<bool> AskCloseGame = delegate { return false; };
    public bool Headless;
    public string LaunchExe;
    public string Build;
    private StreamWriter log;
    /// <summary>
    /// The raised length limit lets large manifests deserialize instead of throwing.
    /// </summary>
    private JavaScriptSerializer js = new JavaScriptSerializer { MaxJsonLength = int.MaxValue, RecursionLimit = 1000 };

    /// <summary>
    /// Walks the whole inner-exception chain but keeps only web statuses and socket codes, so the
    /// result is empty when neither type appears.
    /// </summary>
    public static string Why(Exception e)
    {
        var r = new List<string>();
        for (Exception x = e; x != null; x = x.InnerException)
        {
            var w = x as WebException;
            var so = x as System.Net.Sockets.SocketException;
            if (w != null) r.Add("web " + w.Status);
            else if (so != null) r.Add("socket " + so.SocketErrorCode + " " + so.ErrorCode + ": " + so.Message);
        }
        return string.Join("; ", r);
    }
    /// <summary>
    /// Sends a single GET to the report endpoint with the version, build, proxy use, exception type
    /// and message. Any failure is only logged, so reporting never adds a second error.
    /// </summary>
    public void Report(Exception e)
    {
        try
        {
            string px = "?";
            try
            {
                var srv = new Uri(Url);
                var p = WebRequest.DefaultWebProxy == null ? null : WebRequest.DefaultWebProxy.GetProxy(srv);
                // GetProxy hands back the destination itself when the request bypasses the proxy,
                // so equality means a direct connection.
                px = (p == null || p == srv) ? "none" : "yes";
            }
            catch { }
            // The user-profile path is masked before the message leaves the machine.
            string m = (e.Message + " | " + Why(e)).Replace(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "%USERPROFILE%");
            // Truncation happens before escaping, so the escaped text in the query can still be
            // longer than 400 characters.
            if (m.Length > 400) m = m.Substring(0, 400);
            string q = "report?v=" + Version + "&build=" + Uri.EscapeDataString(Build ?? "-") + "&proxy=" + px + "&t=" + e.GetType().Name + "&e=" + Uri.EscapeDataString(m);
            var r = (HttpWebRequest)WebRequest.Create(Url + q);
            r.Timeout = 5000; r.ReadWriteTimeout = 5000;
            // HTTP error replies are ignored; reaching the server is all that matters here.
            try { using (r.GetResponse()) { } }
            catch (WebException) { }
            Log("reported to the server: " + q);
        }
        catch (Exception x) { Log("report failed: " + x.Message); }
    }

    /// <summary>
    /// Makes one attempt per request and returns the summed uncompressed file sizes of the full
    /// build, not the download size.
    /// </summary>
    public long ServerGameBytes()
    {
        var lat = (Dictionary<string, object>)js.DeserializeObject(Encoding.UTF8.GetString(Get("latest.json", 1)));
        var man = (Dictionary<string, object>)js.DeserializeObject(Encoding.UTF8.GetString(Get((string)lat["manifest"], 1)));
        return ((object[])man["files"]).Sum(f => Convert.ToInt64(((Dictionary<string, object>)f)["size"]));
    }

    public void Log(string s)
    {
        string line = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + " " + s;
        // The lock is needed because the download threads log concurrently. Before Run opens the
        // log, lines are dropped.
        lock (this) { if (log != null) { log.WriteLine(line); log.Flush(); } }
    }

    /// <summary>
    /// Buffers the whole response body in memory. A 401 or 403 reply is thrown at once; any other
    /// error is retried.
    /// </summary>
    byte[] Get(string rel, int attempts = 4)
    {
        Exception last = null;
        for (int i = 0; i < attempts; i++)
        {
            try
            {
                var req = (HttpWebRequest)WebRequest.Create(Url + rel);
                req.Timeout = 30000;
                req.ReadWriteTimeout = 60000;
                // blocks are gzip data that the code unpacks itself
                req.AutomaticDecompression = DecompressionMethods.None;
                using (var resp = (HttpWebResponse)req.GetResponse())
                using (var s = resp.GetResponseStream())
                using (var ms = new MemoryStream())
                {
                    s.CopyTo(ms);
                    return ms.ToArray();
                }
            }
            catch (WebException ex)
            {
                var hr = ex.Response as HttpWebResponse;
                if (hr != null && (hr.StatusCode == HttpStatusCode.Forbidden || hr.StatusCode == HttpStatusCode.Unauthorized))
                    throw new Exception("the patch server refused the download (HTTP " + (int)hr.StatusCode + "). Try again later.", ex);
                last = ex;
                // Backoff grows linearly. With 4 attempts, the waits after failures one to three
                // are 1, 2 and 3 seconds, and there is no wait after the last failure.
                if (i + 1 < attempts) Thread.Sleep(1000 * (i + 1));
            }
            catch (Exception ex)
            {
                last = ex;
                if (i + 1 < attempts) Thread.Sleep(1000 * (i + 1));
            }
        }
        throw new Exception("download failed: " + Url + rel + ": " + last.Message, last);
    }

    /// <summary>
    /// A missing or unreadable file yields an empty State, so every file already present gets
    /// hashed.
    /// </summary>
    State LoadState()
    {
        try
        {
            var st = js.Deserialize<State>(File.ReadAllText(Path.Combine(Meta, "state.json")));
            if (st != null && st.files != null)
            {
                st.files = new Dictionary<string, StFile>(st.files, StringComparer.OrdinalIgnoreCase);
                return st;
            }
        }
        catch (Exception ex) { Log("state unreadable (" + ex.Message + "), checking all files"); }
        return new State();
    }

    void SaveState(State st)
    {
        var path = Path.Combine(Meta, "state.json");
        // Writing to a .tmp file first means a crash during the write leaves the previous
        // state.json intact.
        File.WriteAllText(path + ".tmp", js.Serialize(st));
        if (File.Exists(path)) File.Replace(path + ".tmp", path, null);
        else File.Move(path + ".tmp", path);
    }

    /// <summary>
    /// Resolves both paths and requires the result to start with the base plus a separator. For
    /// example, base C:\g with "a/../../x" resolves to C:\x and is rejected. The trailing separator
    /// also keeps C:\g2 from matching C:\g, and a rooted rel escapes Combine and fails too.
    /// </summary>
    static bool Within(string baseDir, string rel)
    {
        string root = Path.GetFullPath(baseDir).TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
        string full = Path.GetFullPath(Path.Combine(baseDir, rel.Replace('/', Path.DirectorySeparatorChar)));
        return full.StartsWith(root, StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Kept as a string so it compares directly with the stored mtime.
    /// </summary>
    static string Ticks(string f) { return File.GetLastWriteTimeUtc(f).Ticks.ToString(); }
    string Local(string rel) { return Path.Combine(Dir, rel.Replace('/', Path.DirectorySeparatorChar)); }

    /// <summary>
    /// Counts only processes whose executable lies under Dir. A process whose module path cannot be
    /// read is treated as running, so the caller keeps waiting.
    /// </summary>
    public bool GameRunning()
    {
        string dir = Path.GetFullPath(Dir).TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
        foreach (var p in Process.GetProcessesByName("WonderbaneNext"))
        {
            try { if (p.MainModule.FileName.StartsWith(dir, StringComparison.OrdinalIgnoreCase)) return true; }
            catch { return true; } // cannot tell (access denied), assume running
        }
        return false;
    }

    public bool Installed
    {
        get { return File.Exists(Path.Combine(Meta, "state.json")) && File.Exists(Path.Combine(Dir, "WonderbaneNext.exe")); }
    }

    public void Run()
    {
        Directory.CreateDirectory(Meta);
        log = new StreamWriter(Path.Combine(Meta, "launcher.log"), true);
        Log("---- start, server " + Url + ", dir " + Dir);
        Status("Checking for updates...", -1);

        // manifest
        var lat = (Dictionary<string, object>)js.DeserializeObject(Encoding.UTF8.GetString(Get("latest.json", 4)));
        // Both requests get four attempts here, against one in ServerGameBytes.
        var man = (Dictionary<string, object>)js.DeserializeObject(Encoding.UTF8.GetString(Get((string)lat["manifest"], 4)));
        Build = (string)man["build"];
        LaunchExe = Path.Combine(Dir, ((string)man["launch"]).Replace('/', Path.DirectorySeparatorChar));
        var cd = (Dictionary<string, object>)man["cdc"];
        // The chunking parameters come from the manifest. Init must run before any Scan so local
        // block boundaries line up with the server's.
        ContentChunker.Init(Convert.ToInt32(cd["min"]), Convert.ToInt32(cd["max"]), Convert.ToInt32(cd["bits"]), Convert.ToUInt64(cd["seed"]));
        var files = new List<MFile>();
        foreach (Dictionary<string, object> f in (object[])man["files"])
        {
            var mf = new MFile { Path = (string)f["path"], Size = Convert.ToInt64(f["size"]), FileHash = (string)f["sha256"], Blocks = new List<Chunk>() };
            // Each path is checked against both Dir and the staging folder because it is later
            // combined with each of them.
            if (string.IsNullOrEmpty(mf.Path) || !Within(Dir, mf.Path) || !Within(Path.Combine(Meta, "new"), mf.Path))
                throw new Exception("manifest lists a file outside the game folder: " + mf.Path);
            // The manifest gives no offsets; they are the running sum of lengths, so blocks of 100
            // and 50 bytes get offsets 0 and 100.
            long off = 0;
            foreach (object[] bb in (object[])f["blocks"])
            {
                var b = new Chunk { Hash = (string)bb[0], Len = Convert.ToInt32(bb[1]), GzLen = Convert.ToInt32(bb[2]), Off = off };
                off += b.Len;
                mf.Blocks.Add(b);
            }
            files.Add(mf);
        }
        Log("server build " + Build + ": " + files.Count + " files");

        // local state
        var st = LoadState();
        // If the chunking parameters changed, or no build was ever recorded, stored layouts are
        // discarded. Boundaries cut with other parameters would not match, and a null layout keeps
        // an entry out of the source map.
        bool cdcOk = st.build != null && File.Exists(Path.Combine(Meta, "cdc.txt")) &&
                     File.ReadAllText(Path.Combine(Meta, "cdc.txt")) == ContentChunker.Params;
        if (!cdcOk) foreach (var e in st.files.Values) e.blocks = null;
        var need = new List<MFile>();
        var check = new List<MFile>();
        foreach (var f in files)
        {
            var lp = Local(f.Path);
            if (!File.Exists(lp)) { need.Add(f); continue; }
            StFile s;
            // Fast path: the record, the expected hash and the real length all agree, so the file
            // is accepted without reading it. Otherwise it goes into check and is hashed.
            if (st.files.TryGetValue(f.Path, out s) && s.size == f.Size && s.mtime == Ticks(lp) && s.sha256 == f.FileHash && new FileInfo(lp).Length == f.Size)
                continue;
            check.Add(f);
        }

        // content source: what is already on this machine
        var src = new Dictionary<string, Src>();
        // The first file registered for a hash wins. Sources are added in this order: mismatched
        // local files, then seed files, then recorded files.
        Action<string, IEnumerable<Chunk>> AddSources = delegate(string file, IEnumerable<Chunk> bl)
        {
            foreach (var b in bl) if (!src.ContainsKey(b.Hash)) src[b.Hash] = new Src { File = file, Off = b.Off, Len = b.Len };
        };
        string seedDir = null;
        try
        {
            // Picks the Windows folder of the most recently written matching subfolder. Any error
            // leaves seedDir null and simply disables seeding.
            if (Directory.Exists(SeedRoot))
                seedDir = Directory.GetDirectories(SeedRoot, "WonderbaneNext_*")
                    .Select(d => Path.Combine(d, "Windows")).Where(Directory.Exists)
                    .OrderByDescending(d => Directory.GetLastWriteTimeUtc(d)).FirstOrDefault();
        }
        catch { }
        var seedFiles = new List<string>();
        // Seed copies are gathered here only for files absent locally. Files that fail their hash
        // add their seed copy at 272.
        foreach (var f in need)
        {
            if (seedDir != null && File.Exists(Path.Combine(seedDir, f.Path.Replace('/', Path.DirectorySeparatorChar))))
                seedFiles.Add(Path.Combine(seedDir, f.Path.Replace('/', Path.DirectorySeparatorChar)));
        }
        // scanning game files is reported as its own phase
        long scanTotal = check.Sum(f => f.Size) + seedFiles.Sum(p => new FileInfo(p).Length);
        long scanned = 0;
        Action<long> OnFileScanned = delegate(long n)
        {
            scanned += n;
            if (scanTotal > 0) Status("Checking game files...", (double)scanned / scanTotal);
        };
        foreach (var f in check)
        {
            var lp = Local(f.Path);
            string fs;
            var bl = ContentChunker.Scan(lp, out fs, OnFileScanned);
            // A matching hash refreshes the record, so the next run takes the fast path. The file
            // still becomes a block source through the loop at 277.
            if (fs == f.FileHash) st.files[f.Path] = Rec(lp, f);
            else
            {
                need.Add(f);
                // A changed local file still supplies every block that did not change.
                AddSources(lp, bl);
                string alt = seedDir == null ? null : Path.Combine(seedDir, f.Path.Replace('/', Path.DirectorySeparatorChar));
                if (alt != null && File.Exists(alt)) { scanTotal += new FileInfo(alt).Length; seedFiles.Add(alt); }
            }
        }
        foreach (var p in seedFiles) { string fs; AddSources(p, ContentChunker.Scan(p, out fs, OnFileScanned)); }
        // files already in the state are still sources for shared blocks; recorded mtimes do not need a hash
        foreach (var kv in st.files)
        {
            var lp = Local(kv.Key);
            if (kv.Value.blocks != null && File.Exists(lp) && kv.Value.mtime == Ticks(lp))
                AddSources(lp, StBlocks(kv.Value));
        }

        // blocks that come from the network
        string downloadDir = Path.Combine(Meta, "dl");
        Directory.CreateDirectory(downloadDir);
        var remote = new Dictionary<string, Chunk>();
        foreach (var f in need)
            foreach (var b in f.Blocks)
                if (!src.ContainsKey(b.Hash) && !remote.ContainsKey(b.Hash) && !File.Exists(Path.Combine(downloadDir, b.Hash)))
                    remote[b.Hash] = b;
        long dlTotal = remote.Values.Sum(b => (long)b.GzLen);
        long dlDone = 0;
        Log("need " + need.Count + " files (" + string.Join(", ", need.Take(8).Select(f => f.Path)) + (need.Count > 8 ? ", ..." : "") + "); download " + remote.Count + " blocks, " + (dlTotal / 1e6).ToString("0.0") + " MB");

        // disk space: worst case is everything new kept alongside the old files until the end
        long req = need.Sum(f => f.Size) + 512L * 1024 * 1024;
        try
        {
            var di = new DriveInfo(Path.GetPathRoot(Path.GetFullPath(Dir)));
            if (di.AvailableFreeSpace < req)
                throw new OperationCanceledException(string.Format(
                    "Not enough free disk space on {0}: the update needs {1:0.0} GB, {2:0.0} GB is free.\nFree some space, then start Emnion™ again.",
                    di.Name, req / 1e9, di.AvailableFreeSpace / 1e9));
        }
        catch (ArgumentException) { }

        // download; 8 parallel connections
        if (remote.Count > 0)
        {
            // Largest blocks go first, so the long transfers start early and small ones fill in at
            // the end.
            var queue = new Queue<Chunk>(remote.Values.OrderByDescending(b => b.GzLen));
            Exception dlErr = null;
            var stopwatch = Stopwatch.StartNew();
            ThreadStart DownloadLoop = delegate
            {
                for (;;)
                {
                    Chunk b;
                    // After the first error no thread takes a new block; transfers already in
                    // flight run to completion.
                    lock (queue) { if (queue.Count == 0 || dlErr != null) return; b = queue.Dequeue(); }
                    try
                    {
                        byte[] gz = null;
                        // Up to three decompress-and-verify rounds, each with up to four HTTP
                        // attempts. gz holds the compressed bytes and then the decompressed ones.
                        for (int a = 0; a < 3 && gz == null; a++)
                        {
                            gz = Get("blocks/" + b.Hash.Substring(0, 2) + "/" + b.Hash, 4);
                            using (var z = new GZipStream(new MemoryStream(gz), CompressionMode.Decompress))
                            using (var m = new MemoryStream()) { z.CopyTo(m); gz = m.ToArray(); }
                            using (var h = SHA256.Create())
                            {
                                if (gz.Length != b.Len || ContentChunker.Hex(h.ComputeHash(gz)) != b.Hash)
                                { Log("block " + b.Hash + " failed verify, retry"); gz = null; }
                            }
                        }
                        if (gz == null) throw new Exception("block " + b.Hash + " keeps failing verification");
                        var outp = Path.Combine(downloadDir, b.Hash);
                        // Writing to .tmp and then moving means a file named by its hash is always
                        // complete, so a partial download is never treated as a cached block.
                        File.WriteAllBytes(outp + ".tmp", gz);
                        if (File.Exists(outp)) File.Delete(outp);
                        File.Move(outp + ".tmp", outp);
                        // Interlocked because every thread adds to dlDone. Progress counts
                        // compressed bytes, and the 0.5 s floor keeps the early rate from spiking.
                        long done = Interlocked.Add(ref dlDone, b.GzLen);
                        double s = Math.Max(0.5, stopwatch.Elapsed.TotalSeconds);
                        Status("Downloading update: " + (done / 1e6).ToString("0") + " of " + (dlTotal / 1e6).ToString("0") + " MB (" + (done / 1e6 / s).ToString("0.0") + " MB/s)", (double)done / dlTotal);
                    }
                    catch (Exception ex)
                    {
                        lock (queue) { if (dlErr == null) dlErr = ex; }
                        return;
                    }
                }
            };
            var threads = Enumerable.Range(0, 8).Select(i => new Thread(DownloadLoop)).ToList();
            threads.ForEach(t => t.Start());
            threads.ForEach(t => t.Join());
            // Every thread is joined first, then the first recorded error is rethrown on the
            // calling thread.
            if (dlErr != null) throw dlErr;
            Log("downloaded " + (dlTotal / 1e6).ToString("0.0") + " MB in " + stopwatch.Elapsed.TotalSeconds.ToString("0") + " s");
        }

        // assemble each needed file in staging from downloaded and local blocks
        string staging = Path.Combine(Meta, "new");
        // Wiped so that files left from an earlier run cannot mix with this one.
        if (Directory.Exists(staging)) Directory.Delete(staging, true);
        long asmTotal = need.Sum(f => f.Size);
        long asmDone = 0;
        var streams = new Dictionary<string, FileStream>(StringComparer.OrdinalIgnoreCase);
        // Counts every use of each hash across the needed files, so a downloaded block is deleted
        // only after its last use. A block used three times is removed after the third write.
        var refs = new Dictionary<string, int>();
        foreach (var f in need) foreach (var b in f.Blocks)
        { int c; refs.TryGetValue(b.Hash, out c); refs[b.Hash] = c + 1; }
        try
        {
            // One hasher serves every per-block check; ComputeHash starts fresh on each call.
            using (var shaOut = SHA256.Create())
            {
            foreach (var f in need)
            {
                var outp = Path.Combine(staging, f.Path.Replace('/', Path.DirectorySeparatorChar));
                Directory.CreateDirectory(Path.GetDirectoryName(outp));
                using (var of = new FileStream(outp, FileMode.Create, FileAccess.Write, FileShare.None, 1 << 20))
                using (var sha = SHA256.Create())
                {
                    foreach (var b in f.Blocks)
                    {
                        byte[] data = null;
                        var dlPath = Path.Combine(downloadDir, b.Hash);
                        // A downloaded block is preferred over a local source.
                        if (File.Exists(dlPath)) data = File.ReadAllBytes(dlPath);
                        else
                        {
                            Src s;
                            if (src.TryGetValue(b.Hash, out s))
                            {
                                FileStream fs;
                                if (!streams.TryGetValue(s.File, out fs))
                                    streams[s.File] = fs = new FileStream(s.File, FileMode.Open, FileAccess.Read, FileShare.Read);
                                data = new byte[s.Len];
                                fs.Seek(s.Off, SeekOrigin.Begin);
                                int got = 0;
                                // Loops over short reads. A source that turns out shorter leaves
                                // trailing zeros, which then fails the hash check below.
                                while (got < s.Len)
                                {
                                    int n = fs.Read(data, got, s.Len - got);
                                    if (n <= 0) break;
                                    got += n;
                                }
                            }
                        }
                        // Any block that is missing, short or changed since scanning is fetched
                        // straight from the server and verified, so a stale local source cannot
                        // corrupt the output.
                        if (data == null || data.Length != b.Len || ContentChunker.Hex(shaOut.ComputeHash(data)) != b.Hash)
                        {
                            var gz = Get("blocks/" + b.Hash.Substring(0, 2) + "/" + b.Hash, 4);
                            using (var z = new GZipStream(new MemoryStream(gz), CompressionMode.Decompress))
                            using (var m = new MemoryStream()) { z.CopyTo(m); data = m.ToArray(); }
                            if (data.Length != b.Len || ContentChunker.Hex(shaOut.ComputeHash(data)) != b.Hash)
                                throw new Exception("block " + b.Hash + " failed verification");
                        }
                        of.Write(data, 0, data.Length);
                        // The whole-file hash is built as blocks are written; TransformFinalBlock
                        // with an empty array completes it.
                        sha.TransformBlock(data, 0, data.Length, null, 0);
                        int rem;
                        refs.TryGetValue(b.Hash, out rem);
                        // The block is deleted once the decrement reaches zero; a block that only
                        // came from a local source has no file to delete.
                        if ((refs[b.Hash] = rem - 1) == 0 && File.Exists(dlPath)) File.Delete(dlPath);
                        asmDone += b.Len;
                        Status("Preparing update...", asmTotal > 0 ? (double)asmDone / asmTotal : 1);
                    }
                    sha.TransformFinalBlock(new byte[0], 0, 0);
                    if (ContentChunker.Hex(sha.Hash) != f.FileHash) throw new Exception(f.Path + ": sha256 mismatch after assembly");
                }
            }
            }
        }
        finally
        {
            foreach (var s in streams.Values) s.Dispose();
        }

        // switch over: check the game is not running, then move staged files into place
        var old = st.files.Keys.ToList();
        var keep = new HashSet<string>(files.Select(f => f.Path), StringComparer.OrdinalIgnoreCase);
        var stale = old.Where(p => !keep.Contains(p) && File.Exists(Local(p))).ToList();
        if (need.Count > 0 || stale.Count > 0)
        {
            // Asks again for each check that still finds the game running.
            while (GameRunning())
            {
                Log("game is running; waiting for it to close");
                if (!AskCloseGame()) throw new OperationCanceledException("Emnion™ is still running; nothing was changed. Close the game and start the launcher again.");
            }
            Status("Installing update...", -1);
            foreach (var f in need)
            {
                var lp = Local(f.Path);
                var sp = Path.Combine(staging, f.Path.Replace('/', Path.DirectorySeparatorChar));
                Directory.CreateDirectory(Path.GetDirectoryName(lp));
                // Attributes are reset so Delete works on read-only files. The file is briefly
                // absent between the delete and the move.
                if (File.Exists(lp)) { File.SetAttributes(lp, FileAttributes.Normal); File.Delete(lp); }
                File.Move(sp, lp);
                // Records are updated in memory as each file lands, but they reach disk only at
                // SaveState.
                st.files[f.Path] = Rec(lp, f);
            }
            foreach (var p in stale)
            {
                // A failed delete is logged and not fatal; its record is still dropped at 455.
                try { File.Delete(Local(p)); Log("removed " + p); }
                catch (Exception ex) { Log("could not remove " + p + ": " + ex.Message); }
            }
        }
        foreach (var p in old) if (!keep.Contains(p)) st.files.Remove(p);
        // files without a recorded block layout get it now, for diffing next time
        foreach (var f in files)
        {
            StFile s;
            if (st.files.TryGetValue(f.Path, out s) && s.blocks == null)
                s.blocks = Rec(Local(f.Path), f).blocks;
        }
        st.build = Build;
        SaveState(st);
        // State is written before cdc.txt. A crash between the two leaves cdcOk false next run,
        // which only discards layouts.
        File.WriteAllText(Path.Combine(Meta, "cdc.txt"), ContentChunker.Params);
        // Cleanup errors are ignored; leftover blocks in dl are reused by the next run.
        try { Directory.Delete(downloadDir, true); if (Directory.Exists(staging)) Directory.Delete(staging, true); }
        catch { }
        Log("up to date: build " + Build + " (" + need.Count + " files updated, " + stale.Count + " removed)");
    }

    /// <summary>
    /// Lazily parses "hash:len" pairs, accumulating offsets. For example, "aa:10,bb:5" yields aa at
    /// 0 (10 bytes) and bb at 10 (5 bytes).
    /// </summary>
    static IEnumerable<Chunk> StBlocks(StFile s)
    {
        if (string.IsNullOrEmpty(s.blocks)) yield break;
        long off = 0;
        foreach (var p in s.blocks.Split(','))
        {
            int c = p.IndexOf(':');
            var b = new Chunk { Hash = p.Substring(0, c), Len = int.Parse(p.Substring(c + 1)), Off = off };
            off += b.Len;
            yield return b;
        }
    }

    /// <summary>
    /// Takes the ticks from the file on disk, but the hash and layout come from the manifest, not
    /// from reading the file.
    /// </summary>
    StFile Rec(string lp, MFile f)
    {
        return new StFile { size = f.Size, mtime = Ticks(lp), sha256 = f.FileHash,
            blocks = string.Join(",", f.Blocks.Select(b => b.Hash + ":" + b.Len)) };
    }
}

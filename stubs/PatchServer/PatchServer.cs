/*
 * Stand-in for the patch server, written from what src/Updater.cs asks of it; not the real server.
 * Usage: PatchServer <folder> <outDir> [port]
 * Publishes <folder> into <outDir>: every file is cut into blocks by the launcher's own
 * ContentChunker, each block is gzipped to blocks/<hash[0:2]>/<hash>, and the build's manifest and
 * latest.json are written. With a port it then serves <outDir> on 127.0.0.1 and prints each
 * error report (GET report?...) it receives.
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
using System.Web.Script.Serialization;

/// <summary>
/// Publish runs first and returns the build name. That name is the first 12 hex digits of the
/// SHA-256 of the serialized file list, so republishing unchanged files gives the same name. A
/// block file that already exists is not rewritten. Serving starts only when a port is given, and
/// each request is handled on a thread-pool thread. A resolved path outside outDir, or a file that
/// does not exist, gets 404.
/// </summary>
static class PatchServer {
  const int Min = 1024, Max = 16384, Bits = 12; const ulong Seed = 7;

  static int Main(string[] args) {
    string outDir = Path.GetFullPath(args[1]);
    Console.WriteLine("published build " + Publish(Path.GetFullPath(args[0]), outDir));
    if (args.Length < 3) return 0;
    var l = new HttpListener();
    l.Prefixes.Add("http://127.0.0.1:" + args[2] + "/");
    l.Start();
    Console.WriteLine("serving " + outDir + " on http://127.0.0.1:" + args[2] + "/");
    for (;;) {
      var c = l.GetContext();
      ThreadPool.QueueUserWorkItem(_ => Serve(c, outDir));
    }
  }

  static string Publish(string folder, string outDir) {
    ContentChunker.Init(Min, Max, Bits, Seed);
    var files = new List<object>();
    foreach (var f in Directory.GetFiles(folder, "*", SearchOption.AllDirectories).OrderBy(f => f, StringComparer.Ordinal)) {
      string sha;
      var chunks = ContentChunker.Scan(f, out sha, null);
      var blocks = new List<object>();
      using (var fs = File.OpenRead(f))
        foreach (var b in chunks) {
          var data = new byte[b.Len];
          fs.Seek(b.Off, SeekOrigin.Begin);
          for (int got = 0; got < b.Len; ) got += fs.Read(data, got, b.Len - got);
          var p = Path.Combine(outDir, "blocks", b.Hash.Substring(0, 2), b.Hash);
          if (!File.Exists(p)) {
            Directory.CreateDirectory(Path.GetDirectoryName(p));
            using (var o = File.Create(p)) using (var z = new GZipStream(o, CompressionMode.Compress)) z.Write(data, 0, data.Length);
          }
          blocks.Add(new object[] { b.Hash, b.Len, new FileInfo(p).Length });
        }
      files.Add(new Dictionary<string, object> { { "path", f.Substring(folder.Length + 1).Replace(Path.DirectorySeparatorChar, '/') },
        { "size", new FileInfo(f).Length }, { "sha256", sha }, { "blocks", blocks } });
    }
    var js = new JavaScriptSerializer { MaxJsonLength = int.MaxValue };
    string build;
    using (var h = SHA256.Create()) build = ContentChunker.Hex(h.ComputeHash(Encoding.UTF8.GetBytes(js.Serialize(files)))).Substring(0, 12);
    var man = new Dictionary<string, object> { { "build", build }, { "launch", "WonderbaneNext.exe" },
      { "cdc", new Dictionary<string, object> { { "min", Min }, { "max", Max }, { "bits", Bits }, { "seed", Seed } } }, { "files", files } };
    Directory.CreateDirectory(Path.Combine(outDir, "manifests"));
    File.WriteAllText(Path.Combine(outDir, "manifests", build + ".json"), js.Serialize(man));
    File.WriteAllText(Path.Combine(outDir, "latest.json"), js.Serialize(new Dictionary<string, object> { { "manifest", "manifests/" + build + ".json" } }));
    return build;
  }

  static void Serve(HttpListenerContext c, string outDir) {
    using (var r = c.Response) {
      string rel = Uri.UnescapeDataString(c.Request.Url.AbsolutePath).TrimStart('/');
      if (rel == "report") { Console.WriteLine("report " + c.Request.Url.Query); Console.Out.Flush(); return; }
      string p = Path.GetFullPath(Path.Combine(outDir, rel));
      if (!p.StartsWith(outDir + Path.DirectorySeparatorChar) || !File.Exists(p)) { r.StatusCode = 404; return; }
      var data = File.ReadAllBytes(p);
      r.ContentLength64 = data.Length;
      r.OutputStream.Write(data, 0, data.Length);
    }
  }
}

// Stand-in for the game (WonderbaneNext.exe): writes the arguments it received, one a line,
// to args.txt beside itself and exits.
using System.IO;
using System.Reflection;

static class Game {
  static void Main(string[] args) {
    File.WriteAllLines(Path.Combine(Path.GetDirectoryName(Assembly.GetEntryAssembly().Location), "args.txt"), args);
  }
}

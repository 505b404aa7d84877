using System;
using System.IO;
using System.Linq;
using Xunit;

// The stand-in driver reads the boards from one folder, so the tests take turns with it.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Boards.Tests
{
    /// <summary>
    /// Attaches boards to the stand-in driver by writing their files in the folder that
    /// FTD2XX_BOARDS names, and reads back what the code changed on them.
    /// </summary>
    public static class Boards
    {
        private static readonly string folder = Environment.GetEnvironmentVariable("FTD2XX_BOARDS");

        // Detaches every board, then attaches one file per board: "serial", then its lines.
        public static void Attach(params string[][] boards)
        {
            Directory.CreateDirectory(folder);
            foreach (string f in Directory.GetFiles(folder))
            {
                File.Delete(f);
            }
            foreach (string[] b in boards)
            {
                File.WriteAllLines(Path.Combine(folder, b[0]), b.Skip(1));
            }
        }

        public static string Value(string serial, string key)
        {
            return File.ReadAllLines(Path.Combine(folder, serial))
                .Where(l => l.StartsWith(key + "=")).Select(l => l.Substring(key.Length + 1)).Single();
        }
    }
}

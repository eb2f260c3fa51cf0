using System;
using System.IO;
using Xunit;

// The tests share the per-user data folder, the registry and the process list.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Posse.Tests
{
    /// <summary>A fresh folder under TEMP, removed with everything in it afterwards.</summary>
    internal sealed class TempDir : IDisposable
    {
        public readonly string Path = System.IO.Path.Combine(System.IO.Path.GetTempPath(), "posse-test-" + Guid.NewGuid().ToString("N"));

        public TempDir() { Directory.CreateDirectory(Path); }

        public string File(string relative, string text)
        {
            var p = System.IO.Path.Combine(Path, relative);
            Directory.CreateDirectory(System.IO.Path.GetDirectoryName(p));
            System.IO.File.WriteAllText(p, text);
            return p;
        }

        public void Dispose()
        {
            try { Directory.Delete(Path, true); } catch { }
        }
    }
}

using System;
using System.IO;
using Xunit;

// The program keeps its workspace and ports in static state: tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace DalvaNia.Tests
{
    /// <summary>Per-user settings and working files of a test run go to a temporary folder.</summary>
    public static class Sandbox
    {
        public static readonly string Root = Path.Combine(Path.GetTempPath(), "dalvania-tests-" + Guid.NewGuid().ToString("N"));
        /// <summary>The test output folder, which holds the client's files as its own output folder does; the working directory.</summary>
        public static readonly string Output = Path.GetDirectoryName(typeof(Sandbox).Assembly.Location);

        static Sandbox()
        {
            Directory.CreateDirectory(Root);
            Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", Path.Combine(Root, "config"));
            Environment.SetEnvironmentVariable("APPDATA", Path.Combine(Root, "config"));
            Environment.SetEnvironmentVariable("MONO_REGISTRY_PATH", Path.Combine(Root, "registry"));  // Mono's HKLM
            // Mono's file dialogs fall back to the desktop folder when the last folder they remember is gone: one that exists.
            Directory.CreateDirectory(Path.Combine(Root, "config"));
            Directory.CreateDirectory(Path.Combine(Root, "Desktop"));
            File.WriteAllText(Path.Combine(Root, "config", "user-dirs.dirs"), "XDG_DESKTOP_DIR=\"" + Path.Combine(Root, "Desktop") + "\"\n");
            Environment.CurrentDirectory = Output;
        }

        /// <summary>A copy of a file from data/ in a fresh folder, since loading a workspace may save it.</summary>
        public static string CopyData(string name)
        {
            string dir = Path.Combine(Root, Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(dir);
            string path = Path.Combine(dir, name);
            File.Copy(Path.Combine(Output, "data", name), path);
            return path;
        }
    }
}

/*
 * Finds a usable Python 3.9–3.13 interpreter and makes sure the optimizer's packages are
 * importable, installing them or Python itself when needed. DetectAsync walks a lazy sequence of
 * candidate python.exe paths and stops at the first one whose reported version is supported. It
 * stores that path and version in static properties that ClientOptimizer and the install helpers
 * read afterwards. EnsurePackagesAsync and DownloadAndInstallPythonAsync run pip or the Python
 * installer as child processes, and the installer path ends by calling DetectAsync and
 * EnsurePackagesAsync again.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Threading.Tasks;

namespace DalvaNiaWPF.Services
{
    public static class PythonProbe
    {
        /// <summary>
        /// Module names used both in the import check and as pip package names.
        /// </summary>
        private static readonly string[] _requiredPackages = new[] { "optuna", "numpy", "scipy", "torch", "cmaes" };
        /// <summary>
        /// Inclusive bounds on the minor version: 3.9 through 3.13 pass, while 3.8 and 3.14 fail.
        /// </summary>
        private const int MinSupportedMinor = 9;
        private const int MaxSupportedMinor = 13;

        public static string PythonExe { get; private set; }

        public static string PythonVersion { get; private set; }

        /// <summary>
        /// True only after a successful import check or pip install; each DetectAsync run that
        /// finds an interpreter overwrites it.
        /// </summary>
        public static bool PackagesReady { get; private set; }

        public static async Task<bool> DetectAsync()
        {
            // The enumeration is lazy, so candidates after the first supported one are never
            // probed on disk or run.
            foreach (string candidate in EnumeratePythonCandidates())
            {
                string ver = await GetPythonVersionAsync(candidate);
                if (!string.IsNullOrEmpty(ver) && IsSupportedVersion(ver))
                {
                    PythonExe = candidate;
                    PythonVersion = ver;
                    break;
                }
            }

            if (string.IsNullOrEmpty(PythonExe))
            {
                PackagesReady = false;
                return false;
            }

            // Imports are checked only for the chosen interpreter. A failed check still leaves
            // PythonExe set, so EnsurePackagesAsync can install the packages afterwards.
            PackagesReady = await CheckPackagesAsync(PythonExe);
            return PackagesReady;
        }

        /// <summary>
        /// Yields existing, not yet seen python.exe paths in priority order. Versioned folders come
        /// first (3.11, then 3.13, 3.12, 3.10, 3.9), each under the per-user Programs\Python
        /// folder, Program Files and Program Files (x86). Next come the anaconda3 and miniconda3
        /// roots in the user profile, then every PATH directory.
        /// </summary>
        private static IEnumerable<string> EnumeratePythonCandidates()
        {
            var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            string localApp = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
            string programFiles = Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles);
            string programFilesX86 = Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86);

            var versions = new[] { 11, 13, 12, 10, 9 };
            foreach (var v in versions)
            {
                string folderName = "Python3" + v;
                var paths = new[]
                {
                    Path.Combine(localApp, "Programs", "Python", folderName, "python.exe"),
                    Path.Combine(programFiles, folderName, "python.exe"),
                    Path.Combine(programFilesX86, folderName, "python.exe")
                };
                foreach (var p in paths)
                {
                    string c = TryAddCandidate(p, ref seen);
                    if (c != null) yield return c;
                }
            }

            var condaRoots = new[]
            {
                Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "anaconda3"),
                Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "miniconda3")
            };
            foreach (var root in condaRoots)
            {
                string c = TryAddCandidate(Path.Combine(root, "python.exe"), ref seen);
                if (c != null) yield return c;
            }
            string path = Environment.GetEnvironmentVariable("PATH") ?? "";
            foreach (var dir in path.Split(Path.PathSeparator))
            {
                string full;
                // A PATH entry that Path.Combine rejects is skipped instead of ending the
                // enumeration.
                try { full = Path.Combine(dir, "python.exe"); }
                catch { continue; }
                string c = TryAddCandidate(full, ref seen);
                if (c != null) yield return c;
            }
        }

        /// <summary>
        /// Deduplication is by full path ignoring case, so an interpreter that is also reached
        /// through PATH is not probed twice.
        /// </summary>
        private static string TryAddCandidate(string p, ref HashSet<string> seen)
        {
            if (string.IsNullOrEmpty(p) || !File.Exists(p)) return null;
            if (!seen.Add(p)) return null;  
            return p;
        }

        /// <summary>
        /// Runs "python --version" and returns the text after the first space, so "Python 3.11.9"
        /// gives "3.11.9". Output not starting with "3.", or a process that fails to start, gives
        /// null.
        /// </summary>
        private static Task<string> GetPythonVersionAsync(string pythonExe)
        {
            return Task.Run(delegate
            {
                try
                {
                    var psi = new ProcessStartInfo(pythonExe, "--version")
                    {
                        UseShellExecute = false,
                        RedirectStandardOutput = true,
                        RedirectStandardError = true,
                        CreateNoWindow = true
                    };
                    using (var p = Process.Start(psi))
                    {
                        // Five-second limit; a hung interpreter is killed and treated as no
                        // candidate.
                        p.WaitForExit(5000);
                        if (!p.HasExited) { try { p.Kill(); } catch { } return null; }
                        string raw = (p.StandardOutput.ReadToEnd() ?? "").Trim();
                        // Falls back to stderr when stdout is empty, since the version text may be
                        // printed there instead.
                        if (string.IsNullOrEmpty(raw)) raw = (p.StandardError.ReadToEnd() ?? "").Trim();
                        int spaceIdx = raw.IndexOf(' ');
                        if (spaceIdx < 0 || spaceIdx + 1 >= raw.Length) return null;
                        string v = raw.Substring(spaceIdx + 1).Trim();
                        if (!v.StartsWith("3.")) return null;
                        return v;
                    }
                }
                catch { return null; }
            });
        }

        /// <summary>
        /// Only the first two dot-separated parts matter: "3.11.9" passes via minor 11, while "3.x"
        /// fails the integer parse.
        /// </summary>
        private static bool IsSupportedVersion(string ver)
        {
            try
            {
                string[] parts = ver.Split('.');
                if (parts.Length < 2) return false;
                if (parts[0] != "3") return false;
                int minor;
                if (!int.TryParse(parts[1], out minor)) return false;
                return minor >= MinSupportedMinor && minor <= MaxSupportedMinor;
            }
            catch { return false; }
        }

        private static Task<bool> CheckPackagesAsync(string pythonExe)
        {
            return Task.Run(delegate
            {
                try
                {
                    // Builds one statement such as "import optuna, numpy, scipy, torch, cmaes";
                    // exit code 0 within 15 seconds means every module imported.
                    string importScript = "import " + string.Join(", ", _requiredPackages);
                    var psi = new ProcessStartInfo(pythonExe, "-c \"" + importScript + "\"")
                    {
                        UseShellExecute = false,
                        RedirectStandardOutput = true,
                        RedirectStandardError = true,
                        CreateNoWindow = true
                    };
                    using (var p = Process.Start(psi))
                    {
                        p.WaitForExit(15000);
                        return p.HasExited && p.ExitCode == 0;
                    }
                }
                catch { return false; }
            });
        }

        /// <summary>
        /// Returns a completed false when no interpreter has been detected. It installs into the
        /// user's site-packages with --user, so no elevation is needed.
        /// </summary>
        public static Task<bool> EnsurePackagesAsync(Action<string> progress = null)
        {
            if (string.IsNullOrEmpty(PythonExe)) return Task.FromResult(false);

            return Task.Run(delegate
            {
                try
                {
                    // Upgrades pip first with a one-minute limit; its outcome does not stop the
                    // package install that follows.
                    TryRunPip(PythonExe, "-m pip install --user --upgrade --quiet pip", 60 * 1000, progress);

                    string args = "-m pip install --user --quiet " + string.Join(" ", _requiredPackages);
                    var psi = new ProcessStartInfo(PythonExe, args)
                    {
                        UseShellExecute = false,
                        RedirectStandardOutput = true,
                        RedirectStandardError = true,
                        CreateNoWindow = true
                    };
                    using (var p = Process.Start(psi))
                    {
                        // Each non-empty line from either stream is forwarded to the callback as
                        // it arrives.
                        if (progress != null)
                        {
                            p.OutputDataReceived += delegate(object s, DataReceivedEventArgs e)
                            {
                                if (!string.IsNullOrEmpty(e.Data)) progress(e.Data);
                            };
                            p.ErrorDataReceived += delegate(object s, DataReceivedEventArgs e)
                            {
                                if (!string.IsNullOrEmpty(e.Data)) progress(e.Data);
                            };
                            p.BeginOutputReadLine();
                            p.BeginErrorReadLine();
                        }
                        // A run still going after five minutes counts as failure.
                        p.WaitForExit(300 * 1000);
                        bool ok = p.HasExited && p.ExitCode == 0;
                        // Only success sets PackagesReady; a failure leaves the earlier value in
                        // place.
                        if (ok) PackagesReady = true;
                        return ok;
                    }
                }
                catch (Exception ex)
                {
                    if (progress != null) progress("pip install failed: " + ex.Message);
                    return false;
                }
            });
        }

        /// <summary>
        /// Follows the same pattern as the main install: output is optionally streamed, a timeout
        /// applies, and success means a zero exit code. Start failures are reported through
        /// progress and return false.
        /// </summary>
        private static bool TryRunPip(string pythonExe, string args, int timeoutMs, Action<string> progress)
        {
            try
            {
                var psi = new ProcessStartInfo(pythonExe, args)
                {
                    UseShellExecute = false,
                    RedirectStandardOutput = true,
                    RedirectStandardError = true,
                    CreateNoWindow = true
                };
                using (var p = Process.Start(psi))
                {
                    if (progress != null)
                    {
                        p.OutputDataReceived += delegate(object s, DataReceivedEventArgs e)
                        {
                            if (!string.IsNullOrEmpty(e.Data)) progress(e.Data);
                        };
                        p.ErrorDataReceived += delegate(object s, DataReceivedEventArgs e)
                        {
                            if (!string.IsNullOrEmpty(e.Data)) progress(e.Data);
                        };
                        p.BeginOutputReadLine();
                        p.BeginErrorReadLine();
                    }
                    p.WaitForExit(timeoutMs);
                    return p.HasExited && p.ExitCode == 0;
                }
            }
            catch (Exception ex)
            {
                if (progress != null) progress("pip cmd failed: " + ex.Message);
                return false;
            }
        }

        /// <summary>
        /// Installer address for callers to pass to DownloadAndInstallPythonAsync when they have no
        /// other source.
        /// </summary>
        public const string PythonInstallerDefaultUrl =
            "https://www.updates-host.example/update/prereq/python-3.11.9-amd64.exe";

        /// <summary>
        /// Returns null on success and an error string otherwise; exceptions are caught and
        /// returned as their message rather than thrown.
        /// </summary>
        public static async Task<string> DownloadAndInstallPythonAsync(
            string installerUrl, Action<string> progress)
        {
            try
            {
                progress?.Invoke("Downloading Python installer...");
                // A fresh GUID-named temp folder keeps repeated or concurrent downloads from
                // colliding.
                string tmpDir = Path.Combine(Path.GetTempPath(), "pelsator-" + Guid.NewGuid().ToString("N"));
                Directory.CreateDirectory(tmpDir);
                string installerPath = Path.Combine(tmpDir, "pelsator-python-3.11.9-amd64.exe");
                using (var wc = new WebClient())
                {
                    // WebClient.DownloadFile blocks, so it runs on a worker thread to keep the
                    // caller responsive.
                    await Task.Run(delegate
                    {
                        wc.DownloadFile(installerUrl, installerPath);
                    });
                }

                progress?.Invoke("Installing Python (quiet, per-user)...");
                // The installer switches select a silent, per-user install that prepends Python to
                // PATH and skips the test suite and the launcher.
                var psi = new ProcessStartInfo(installerPath,
                    "/quiet InstallAllUsers=0 PrependPath=1 Include_test=0 " +
                    "Include_launcher=0")
                {
                    UseShellExecute = false,
                    CreateNoWindow = true
                };
                using (var p = Process.Start(psi))
                {
                    // Waits up to ten minutes on a worker thread; an installer still running after
                    // that is killed and reported as a timeout.
                    await Task.Run(() => p.WaitForExit(600 * 1000));
                    if (!p.HasExited) { try { p.Kill(); } catch { } return "Installer timeout"; }
                    if (p.ExitCode != 0) return "Installer exit code " + p.ExitCode;
                }

                // Cleanup is best-effort; if the installer file cannot be deleted, the folder is
                // left behind without failing the install.
                try { File.Delete(installerPath); Directory.Delete(tmpDir); } catch { }

                // Re-runs the full candidate scan so the new interpreter fills PythonExe and
                // PythonVersion.
                if (!await DetectAsync())
                {
                    return "Installer completed but python.exe still not found";
                }
                progress?.Invoke("Python installed. Installing packages...");
                return await EnsurePackagesAsync(progress) ? null : "Python installed but package install failed";
            }
            catch (Exception ex)
            {
                return ex.Message;
            }
        }
    }
}

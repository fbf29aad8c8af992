/*
 * Runs an external Python optimizer script to propose the next point to evaluate. OptimizeAsync
 * checks its preconditions on the calling thread and builds one JSON request from the schema,
 * observations, algorithm and objectives. Then, on a worker thread, it pipes that request to the
 * script's standard input and parses the single JSON object the script prints. It relies on
 * PythonProbe having already located an interpreter, and its task yields the response's x_next
 * object.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Text;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace DalvaNiaWPF.Services
{
    public static class ClientOptimizer
    {
        /// <summary>
        /// Resolves to python/optimizer.py under the application's base directory, so the script
        /// must ship beside the executable.
        /// </summary>
        public static string ScriptPath
        {
            get
            {
                return Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "python", "optimizer.py");
            }
        }

        /// <summary>
        /// Not an async method, so the missing-script and missing-interpreter exceptions reach the
        /// caller directly rather than being stored in the returned task.
        /// </summary>
        public static Task<JObject> OptimizeAsync(JObject schema, JArray observations,
                                                  string algorithm, JArray objectives = null)
        {
            if (!File.Exists(ScriptPath))
            {
                throw new FileNotFoundException("optimizer.py not found at " + ScriptPath);
            }
            if (string.IsNullOrEmpty(PythonProbe.PythonExe))
            {
                throw new InvalidOperationException(
                    "Python not detected. Run PythonProbe.DetectAsync first.");
            }

            // A null or empty algorithm becomes "bo", and null observations or objectives become
            // empty arrays, so the script always receives all four keys.
            var input = new JObject
            {
                { "algorithm", string.IsNullOrEmpty(algorithm) ? "bo" : algorithm },
                { "schema", schema },
                { "observations", observations ?? new JArray() },
                { "objectives", objectives ?? new JArray() }
            };

            string exe = PythonProbe.PythonExe;
            try
            {
                string dir = Path.GetDirectoryName(exe);
                // Swaps in pythonw.exe from the same folder when it exists; the catch keeps the
                // plain interpreter if the path cannot be split.
                string pyw = string.IsNullOrEmpty(dir) ? null : Path.Combine(dir, "pythonw.exe");
                if (!string.IsNullOrEmpty(pyw) && File.Exists(pyw)) exe = pyw;
            }
            catch { }

            return Task.Run<JObject>(delegate
            {
                using (var p = Process.Start(new ProcessStartInfo(exe, "\"" + ScriptPath + "\"")
                {
                    UseShellExecute = false,
                    RedirectStandardInput  = true,
                    RedirectStandardOutput = true,
                    RedirectStandardError  = true,
                    CreateNoWindow = true,
                    WindowStyle = ProcessWindowStyle.Hidden,
                    StandardOutputEncoding = Encoding.UTF8,
                    StandardErrorEncoding  = Encoding.UTF8
                }))
                {
                    // Both streams are read while the script runs, so neither pipe fills and the timeout holds.
                    var stdoutRead = p.StandardOutput.ReadToEndAsync();
                    var stderrRead = p.StandardError.ReadToEndAsync();
                    p.StandardInput.Write(input.ToString(Formatting.None));
                    p.StandardInput.Close();

                    // Waits at most 60 seconds; a script still running after that is killed and
                    // reported as a timeout.
                    p.WaitForExit(60 * 1000);
                    if (!p.HasExited)
                    {
                        try { p.Kill(); } catch { }
                        throw new TimeoutException("Optimizer timeout");
                    }
                    string stdout = stdoutRead.Result;
                    string stderr = stderrRead.Result;

                    if (!string.IsNullOrEmpty(stdout))
                    {
                        try
                        {
                            var resp = JObject.Parse(stdout);
                            // Exceptions thrown here are not JsonException, so they pass through
                            // the catch below unchanged; only a parse failure is rewrapped with
                            // both output streams.
                            if (resp["error"] != null)
                                throw new Exception("Optimizer error: " + (string)resp["error"]);
                            var xNext = resp["x_next"] as JObject;
                            if (xNext == null)
                                throw new Exception("Optimizer response missing x_next: " + stdout);
                            return xNext;
                        }
                        catch (JsonException)
                        {
                            throw new Exception(
                                "Optimizer returned non-JSON stdout:\r\n" + stdout + "\r\n" + stderr);
                        }
                    }
                    // Empty stdout leaves stderr as the only diagnostic to report.
                    throw new Exception("Optimizer produced no output. stderr:\r\n" + stderr);
                }
            });
        }
    }
}

using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using Python.Runtime;

namespace Drivers
{
    /// <summary>
    /// The CPython driver: PyDriver's contract with the script run on CPython through pythonnet. The Python library is
    /// pythonnet's setting PYTHONNET_PYDLL, or else the newest libpython3.X.so.1.0 in Debian's library folders. One
    /// interpreter serves every such device; each call into it (from the port timer threads too) holds the GIL.
    /// </summary>
    class PyDriver37x64 : PyDriver
    {
        private static readonly object gate = new object();

        public PyDriver37x64(Dictionary<string, string> param) : base(param)
        {
        }

        /// <summary>Starts the interpreter once (under the lock of Call).</summary>
        private static void Start()
        {
            if (PythonEngine.IsInitialized)
                return;
            if (string.IsNullOrEmpty(Runtime.PythonDLL))
                Runtime.PythonDLL = new[] { "/usr/lib" }.Concat(Directory.Exists("/usr/lib") ? Directory.GetDirectories("/usr/lib", "*-linux-gnu") : new string[0])
                    .SelectMany(folder => Directory.GetFiles(folder, "libpython3.*.so.1.0"))
                    .Where(file => Regex.IsMatch(Path.GetFileName(file), @"^libpython3\.\d+\.so\.1\.0$"))
                    .OrderBy(file => Path.GetFileName(file).Length).ThenBy(file => Path.GetFileName(file)).LastOrDefault();
            PythonEngine.Initialize();
            PyObjectConversions.RegisterDecoder(new IntDecoder());
            PythonEngine.BeginAllowThreads();
        }

        protected override void Call(Action call)
        {
            // One thread at a time asks for the GIL; the others wait on the managed lock, where Mono can stop them for
            // a collection (a thread blocked in PyGILState_Ensure never reaches a safepoint: the collection hangs).
            base.Call(() =>
            {
                lock (gate)
                {
                    Start();
                    using (Py.GIL())
                        base.Call(call);
                }
            });
        }

        protected override object Create(string script, string className)
        {
            PyObject sys = Py.Import("sys");
            var path = new PyList(sys.GetAttr("path"));
            var folder = new PyString(Path.GetDirectoryName(Path.GetFullPath(script)));
            if (!path.Contains(folder))
                path.Append(folder);
            PyModule scope = Py.CreateScope(className);
            Execute(() =>
                {
                    Py.Import("importlib").InvokeMethod("invalidate_caches");
                    scope.Execute(PythonEngine.Compile(File.ReadAllText(script), script));
                },
                ex => ex is PythonException python && python.Type.Name == "ModuleNotFoundError",
                Path.Combine(sys.GetAttr("base_prefix").As<string>(), "bin", "python3"));

            PyObject cls = scope.Contains(className) ? scope.Get(className) : null;
            if (cls == null || !PyType.IsType(cls))
            {
                // the first class the script itself defines (its __module__ is the script's __name__)
                PyObject module = scope.Get("__name__");
                cls = scope.Variables().Values().FirstOrDefault(type => PyType.IsType(type) && type.GetAttr("__module__").Equals(module));
                if (cls == null)
                    throw new InvalidOperationException("No class " + className + " in " + script);
            }
            return cls.Invoke();
        }

        /// <summary>A Python int handed to .NET as an object (a DataReturn value, ...) arrives as Int32 or Int64, as from IronPython, not as a PyInt that needs the GIL.</summary>
        private class IntDecoder : IPyObjectDecoder
        {
            public bool CanDecode(PyType objectType, Type targetType)
            {
                return targetType == typeof(object) && objectType.Name == "int";
            }

            public bool TryDecode<T>(PyObject pyObj, out T value)
            {
                long number = pyObj.As<long>();
                value = (T)(number >= int.MinValue && number <= int.MaxValue ? (object)(int)number : number);
                return true;
            }
        }
    }
}

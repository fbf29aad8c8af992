using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using IronPython.Runtime.Types;
using Microsoft.Scripting.Hosting;

namespace Drivers
{
    /// <summary>
    /// A Python script driver (IronPython). The script (ParamList "script" or "pydriver", as given or under the
    /// workspace's DriverPath) defines a class named like the file, or else its first class; the driver makes one,
    /// calls load(param) with the delegates and the parameters, then initialize(), and forwards the other calls.
    /// </summary>
    class PyDriver : Driver
    {
        private dynamic driver;
        private readonly ModBus_485 modbus_485 = new ModBus_485();

        public PyDriver(Dictionary<string, string> param) : base(param)
        {
        }

        public override event SendDataHandle SendData;

        private void Report(Exception ex)
        {
            ShowMsg?.Invoke(ex.ToString());
        }

        /// <summary>A script driver's script as given, or under DriverPath (with '\' read as the folder separator there too).</summary>
        internal static string ScriptPath(Dictionary<string, string> paramList)
        {
            string script = paramList.ContainsKey("script") ? paramList["script"] : paramList["pydriver"];
            if (File.Exists(script))
                return script;
            string driverPath = Infos.Info.InfoList.ContainsKey("driverpath") ? Infos.Info.InfoList["driverpath"] : "";
            string under = driverPath + "\\" + script;
            if (File.Exists(under))
                return under;
            return Path.Combine(driverPath.Replace('\\', Path.DirectorySeparatorChar), script.Replace('\\', Path.DirectorySeparatorChar));
        }

        /// <summary>Runs the script and makes one of its driver class (IronPython here; PyDriver37x64 hosts CPython).</summary>
        protected virtual object Create(string script, string className)
        {
            ScriptEngine engine = IronPython.Hosting.Python.CreateEngine();
            string folder = Path.GetDirectoryName(Path.GetFullPath(script));
            engine.SetSearchPaths(engine.GetSearchPaths().Concat(new[] { folder }).ToList());
            ScriptScope scope = engine.CreateScope();
            Execute(() => engine.ExecuteFile(script, scope), ex => ex is IronPython.Runtime.Exceptions.ImportException, "python3");

            object cls;
            if (!scope.TryGetVariable(className, out cls) || !(cls is PythonType))
            {
                // the first class the script itself defines (its __module__ is the script's __name__)
                object module = scope.ContainsVariable("__name__") ? scope.GetVariable("__name__") : null;
                cls = scope.GetItems().Select(item => item.Value).OfType<PythonType>()
                    .FirstOrDefault(type => Equals(engine.Operations.GetMember(type, "__module__"), module));
                if (cls == null)
                    throw new InvalidOperationException("No class " + className + " in " + script);
            }
            return engine.Operations.CreateInstance(cls);
        }

        /// <summary>
        /// Runs a script; where it lacks a module ("No module named 'name'"), the host installs it with the given
        /// Python program, then the script runs again.
        /// </summary>
        protected static void Execute(Action run, Func<Exception, bool> missingModule, string program)
        {
            try
            {
                run();
            }
            catch (Exception ex) when (PyDriverPipHook.PipInstaller != null && missingModule(ex))
            {
                string module = ex.Message.Split('\'').Skip(1).FirstOrDefault() ?? "";
                if (module == "" || !PyDriverPipHook.PipInstaller(module, program, "-m pip install " + module))
                    throw;
                run();
            }
        }

        /// <summary>Calls into the script; its errors go to ShowMsg.</summary>
        protected virtual void Call(Action call)
        {
            try { call(); }
            catch (Exception ex) { Report(ex); }
        }

        public override void initialize()
        {
            Call(() =>
            {
                string script = ScriptPath(ParamList);
                driver = Create(script, Path.GetFileNameWithoutExtension(script.Replace('\\', '/')));

                var param = new Dictionary<string, object>
                {
                    { "SendData", new SendDataHandle(data => SendData?.Invoke(data)) },
                    { "DataReturn", new DataReturnHandle((control, value) => DataReturn?.Invoke(control, value)) },
                    { "CrossRef", new CrossRefHandle((device, control) => CrossRef?.Invoke(device, control)) },
                    { "CrossCtrl", new CrossCtrlHandle((device, control, sv) => CrossCtrl?.Invoke(device, control, sv)) },
                    { "GotoNext", new GotoNextHandle(() => GotoNext?.Invoke()) },
                    { "ShowMsg", new ShowMsgHandle(msg => ShowMsg?.Invoke(msg)) },
                    { "ParamList", ParamList },
                    { "modbus_485", modbus_485 },
                };
                driver.load(param);
                driver.initialize();
            });
        }

        public override void end()
        {
            Call(() => driver?.end());
        }

        public override void getValue(string control)
        {
            Call(() => driver?.getValue(control));
        }

        public override void setValue(string control, object sv)
        {
            Call(() => driver?.setValue(control, sv));
        }

        public override void receiver(object rawdata)
        {
            Call(() => driver?.receiver(rawdata));
        }
    }

    /// <summary>
    /// Set by the host program: installs a Python module a script needs (module name, program,
    /// arguments) and says whether it worked.
    /// </summary>
    public static class PyDriverPipHook
    {
        public static Func<string, string, string, bool> PipInstaller;
    }
}

using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using MoonSharp.Interpreter;

namespace Drivers
{
    /// <summary>
    /// A Lua script driver (MoonSharp). The script (ParamList "script" or "pydriver", as given or under the workspace's
    /// DriverPath) defines a global table named like the file, or returns a table; the driver calls its load(param)
    /// with the delegates and the parameters as functions and tables, then initialize(), and forwards the other calls
    /// as methods (obj:getValue(control), ...; end is a Lua keyword, so the script defines it as obj['end']). Data from the port reaches receiver as a string of its bytes (Latin-1).
    /// </summary>
    class LuaDriver : Driver
    {
        private Script lua;
        private Table driver;
        private readonly object gate = new object();
        private readonly ModBus_485 modbus_485 = new ModBus_485();

        public LuaDriver(Dictionary<string, string> param) : base(param)
        {
        }

        public override event SendDataHandle SendData;

        private DynValue Callback(Func<CallbackArguments, object> call)
        {
            return DynValue.NewCallback((context, args) => DynValue.FromObject(lua, call(args)));
        }

        private static object Arg(CallbackArguments args, int i)
        {
            return args.Count > i ? args[i].ToObject() : null;
        }

        /// <summary>Calls obj:name(args...), if the script defines it; errors go to ShowMsg.</summary>
        private void Call(string name, params object[] args)
        {
            try
            {
                lock (gate)
                {
                    if (driver == null || driver.Get(name).Type != DataType.Function)
                        return;
                    lua.Call(driver.Get(name), new object[] { driver }.Concat(args.Select(a => (object)DynValue.FromObject(lua, a))).ToArray());
                }
            }
            catch (Exception ex)
            {
                ShowMsg?.Invoke(ex.ToString());
            }
        }

        public override void initialize()
        {
            try
            {
                string script = PyDriver.ScriptPath(ParamList);
                lock (gate)
                {
                    lua = new Script();
                    DynValue returned = lua.DoFile(script);
                    string className = Path.GetFileNameWithoutExtension(script.Replace('\\', '/'));
                    DynValue named = lua.Globals.Get(className);
                    driver = named.Type == DataType.Table ? named.Table : returned.Type == DataType.Table ? returned.Table : null;
                    if (driver == null)
                        throw new InvalidOperationException("No table " + className + " in " + script);

                    UserData.RegisterType<ModBus_485>();
                    var paramList = new Table(lua);
                    foreach (KeyValuePair<string, string> item in ParamList)
                        paramList[item.Key] = item.Value;
                    var param = new Table(lua);
                    param["SendData"] = Callback(a => { SendData?.Invoke(Arg(a, 0)); return null; });
                    param["DataReturn"] = Callback(a => { DataReturn?.Invoke(a[0].CastToString(), Arg(a, 1)); return null; });
                    param["CrossRef"] = Callback(a => CrossRef?.Invoke(a[0].CastToString(), a[1].CastToString()));
                    param["CrossCtrl"] = Callback(a => { CrossCtrl?.Invoke(a[0].CastToString(), a[1].CastToString(), Arg(a, 2)); return null; });
                    param["GotoNext"] = Callback(a => { GotoNext?.Invoke(); return null; });
                    param["ShowMsg"] = Callback(a => { ShowMsg?.Invoke(Arg(a, 0)); return null; });
                    param["ParamList"] = paramList;
                    param["modbus_485"] = UserData.Create(modbus_485);
                    Call("load", param);
                }
                Call("initialize");
            }
            catch (Exception ex)
            {
                ShowMsg?.Invoke(ex.ToString());
            }
        }

        public override void end()
        {
            Call("end");
        }

        public override void getValue(string control)
        {
            Call("getValue", control);
        }

        public override void setValue(string control, object sv)
        {
            Call("setValue", control, sv);
        }

        public override void receiver(object rawdata)
        {
            byte[] bytes = rawdata as byte[];
            Call("receiver", bytes != null ? Encoding.GetEncoding(28591).GetString(bytes) : rawdata);
        }
    }
}

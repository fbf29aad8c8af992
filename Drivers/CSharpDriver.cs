/*
 * Loads a C# script at initialize through the CS-Script evaluator, hands it this driver's
 * callbacks and parameters, and then forwards end, getValue, setValue and receiver to it through
 * dynamic calls. Any exception, from loading or from the script, is passed to ShowMsg as text and
 * is not rethrown. Until a script has loaded, csdriver stays null and every forwarded call does
 * nothing.
 */
using CSScriptLibrary;
using System;
using System.Collections.Generic;

namespace Drivers
{
    class CSharpDriver : Driver
    {
        private dynamic csdriver;
        private ModBus_485 modbus_485 = new ModBus_485();
        public CSharpDriver(Dictionary<string, string> param) : base(param)
        {
        }

        public override event SendDataHandle SendData;

        public override void initialize()
        {
            try
            {
                string script = "";
                if (ParamList.ContainsKey("script"))
                {
                    script = ParamList["script"];
                }
                else
                {
                    // If neither "script" nor "pydriver" is present, this indexer throws, and the
                    // outer catch reports it through ShowMsg.
                    script = ParamList["pydriver"];
                }
                try
                {
                    csdriver = CSScript.Evaluator.LoadFile(script);
                }
                catch
                {
                    // A first load failure is taken to mean a relative name, so the load is
                    // retried once under the configured driver folder; a second failure goes to
                    // the outer catch.
                    script = Infos.Info.InfoList["driverpath"] + "\\" + script;
                    csdriver = CSScript.Evaluator.LoadFile(script);
                }
                // The event's current invocation list is copied into the script here, so handlers
                // subscribed to SendData after initialize never reach the script.
                csdriver.SendData = SendData;
                csdriver.DataReturn = DataReturn;
                csdriver.CrossRef = CrossRef;
                csdriver.CrossCtrl = CrossCtrl;
                csdriver.GotoNext = Driver.GotoNext;
                csdriver.ShowMsg = ShowMsg;
                csdriver.ParamList = ParamList;
                csdriver.initialize();
                // This is set only after the script's initialize has returned, so the script
                // cannot use modbus_485 inside its own initialize.
                csdriver.modbus_485 = modbus_485;
            }
            catch (Exception ex)
            {
                ShowMsg(ex.ToString());
            }
        }

        public override void end()
        {
            try
            {
                if (csdriver != null) csdriver.end();
            }
            catch (Exception ex)
            {
                ShowMsg(ex.ToString());
            }
        }

        public override void getValue(string control)
        {
            try
            {
                if (csdriver != null) csdriver.getValue(control);
            }
            catch (Exception ex)
            {
                ShowMsg(ex.ToString());
            }
        }

        public override void setValue(string control, object sv)
        {
            try
            {
                if(csdriver != null) csdriver.setValue(control, sv);
            }
            catch (Exception ex)
            {
                ShowMsg(ex.ToString());
            }
        }

        public override void receiver(object rawdata)
        {
            try
            {
                if (csdriver != null) csdriver.receiver(rawdata);
            }
            catch (Exception ex)
            {
                ShowMsg(ex.ToString());
            }
        }
    }
}

/*
 * Forwards every Driver call to a dynamic script object held in driver. initialize takes the path
 * from "script" or "pydriver", derives a class name and folder, and packs the host callbacks,
 * ParamList and a ModBus_485 into a dictionary passed to the object's load before its initialize.
 * Each forward uses ?. so nothing is called while driver is null, and exceptions appear in a
 * message box, except in end, which discards them.
 */
using System;
using System.Collections.Generic;
using Microsoft.Scripting.Hosting;
using Microsoft.Scripting.Utils;
using System.Windows.Forms;

namespace Drivers
{
    class MatLabDriver : Driver
    {
        public override event SendDataHandle SendData;
        /// <summary>
        /// Members are bound at run time, so a missing or misnamed script method throws, and the
        /// surrounding try blocks catch it.
        /// </summary>
        dynamic driver;
        /// <summary>
        /// One encoder per driver instance, handed to the script under "modbus_485".
        /// </summary>
        ModBus_485 modbus_485 = new ModBus_485();
        public MatLabDriver(Dictionary<string, string> param):base(param)
        {
        }


        public override void initialize()
        {
            try
            {
                string pydriver = "";
                //////////////// new script format ///////////////
                if (ParamList.ContainsKey("script"))
                {
                    pydriver = ParamList["script"];
                }
                else
                {
                    pydriver = ParamList["pydriver"];
                }
                // Example: "C:\drv\Flow.py" gives className "Flow" and folder "C:\drv"; a name
                // without a '.' makes Substring throw, which is caught below.
                string className = pydriver.Substring(pydriver.LastIndexOf('\\') + 1);
                className = className.Substring(0, className.LastIndexOf('.'));
                pydriver = pydriver.Substring(0, pydriver.LastIndexOf('\\'));

                ////////////////////////////////////
               Dictionary<string, object> param = new Dictionary<string, object>();
                param.Add("SendData", SendData);
                param.Add("DataReturn", DataReturn);
                param.Add("CrossRef", CrossRef);
                param.Add("CrossCtrl", CrossCtrl);
                param.Add("GotoNext", GotoNext);
                param.Add("ShowMsg", ShowMsg);
                param.Add("ParamList", ParamList);

                /////////////////////
                param.Add("modbus_485", modbus_485);


                // load runs before initialize so the script holds the callbacks and parameters
                // before it starts.
                driver?.load(param);
                driver?.initialize();

            }
            catch (Exception ex)
            {
                // MessageBox.Show is modal, so the calling thread waits until the dialog is
                // closed.
                MessageBox.Show(ex.ToString());
            }
        }

        public override void end()
        {
            try
            {


                // Errors raised while ending are discarded without notice.
                driver?.end();

            }
            catch
            {

            }
        }

        public override void getValue(string control)
        {
            try
            {

                driver?.getValue(control);

            }
            catch(Exception ex) { MessageBox.Show(ex.ToString()); }
        }
        public override void setValue(string control, object sv)
        {
            try
            {
                driver?.setValue(control, sv);

            }
            catch (Exception ex) { MessageBox.Show(ex.ToString()); }
        }
        public override void receiver(object rawdata)
        {
            try
            {
                driver?.receiver(rawdata);

            }
            catch (Exception ex) { MessageBox.Show(ex.ToString()); }
        }
    }
}

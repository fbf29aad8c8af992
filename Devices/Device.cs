using System;
using System.Collections.Generic;
using System.Threading;
using System.Xml;
using BasicTool;
using Drivers;
using Infos;

namespace Devices
{
    /// <summary>
    /// A device of the workspace: its settings, its controls and their expressions, options and
    /// results, and the driver that talks to the instrument. The port it sits on binds the
    /// driver's SendData, CrossRef and CrossCtrl and calls SetValue and GetValue on its timers.
    /// </summary>
    public class Device
    {
        /// <summary>The result that holds the time of each reading, in seconds from the start of the run.</summary>
        public static string TimeLabel = "Time";

        public Driver Driver;
        public event ShowMsgHandle ShowMsg;
        /// <summary>The port's intervals in ms: [0] read min, [1] write min, [2] read, [3] write.</summary>
        public int[] Intervals = new int[] { 1000, 1000, 1000, 1000 };
        public bool IsEnable { get; private set; }
        /// <summary>The device's element flattened: child name, and control_child for a control's children, lower-case.</summary>
        public Dictionary<string, string> ParameterList = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        public List<string> WriteControlList = new List<string>();
        public List<string> ReadControlList = new List<string>();
        public Dictionary<string, object> ExpressionList = new Dictionary<string, object>();
        public Dictionary<string, string> OptionList = new Dictionary<string, string>();
        /// <summary>One-shot writes, each queued as \control/.</summary>
        public string modify_flag = "";
        public Dictionary<string, results> ResultList = new Dictionary<string, results>();

        private long stepOffset;
        private List<int> loopIndex = new List<int>();

        public Device(XmlNode node)
        {
            ParameterList["group"] = "";
            foreach (XmlNode child in node.ChildNodes)
            {
                if (!(child is XmlElement element))
                    continue;
                string name = element.Name.ToLower();
                if (element.GetAttribute("type") != "control")
                {
                    ParameterList[name] = element.InnerText;
                    continue;
                }
                foreach (XmlNode item in element.ChildNodes)
                {
                    if (item is XmlElement)
                        ParameterList[name + "_" + item.Name.ToLower()] = item.InnerText;
                }
                string method = ParameterList.TryGetValue(name + "_method", out string m) ? m.ToUpper() : "";
                if (method.IndexOf('W') >= 0)
                {
                    WriteControlList.Add(name);
                    ExpressionList[name] = "";
                    OptionList[name] = "";
                    if (!ParameterList.ContainsKey(name + "_expression"))
                        ParameterList[name + "_expression"] = "";
                }
                if (method.IndexOf('R') >= 0)
                    ReadControlList.Add(name);
                ResultList[name] = new results();
            }
            ResultList[TimeLabel] = new results();
            IsEnable = !ParameterList.TryGetValue("enable", out string enable) || enable.Trim().ToLower() != "false";

            Type driverType = typeof(Driver).Assembly.GetType("Drivers." + ParameterList["driver"], true);
            Driver = (Driver)Activator.CreateInstance(driverType, ParameterList);
            Driver.DataReturn = DataReturn;
            Driver.ShowMsg = msg => ShowMsg?.Invoke(msg);
        }

        private void DataReturn(string control, object value)
        {
            if (ResultList.TryGetValue(control, out results result))
                result.Add(value, Capacity);
        }

        private static int Capacity
        {
            get { return Info.InfoList.TryGetValue("resultpoints", out string n) && int.TryParse(n, out int cap) && cap > 0 ? cap : 1000; }
        }

        public void setEnable(bool enable)
        {
            IsEnable = enable;
        }

        public bool IsReadControl(string control)
        {
            return ReadControlList.Contains(control);
        }

        public bool IsWriteControl(string control)
        {
            return WriteControlList.Contains(control);
        }

        public bool IsTime(string control)
        {
            return control == TimeLabel;
        }

        public void ResultList_initial()
        {
            foreach (results result in ResultList.Values)
                result.Clear();
        }

        /// <summary>A step starts: T counts from now, with the loop indexes the step runs under.</summary>
        public void stepInitial(long startTime, List<int> loopIndex)
        {
            stepOffset = DateTime.Now.ToFileTimeUtc() / 10000 - startTime;
            this.loopIndex = new List<int>(loopIndex);
        }

        /// <summary>
        /// Writes the queued one-shot values, then every expression that is neither blank nor a
        /// plain number again at each tick, so ramps in T and loop-index terms follow time.
        /// </summary>
        public void SetValue(long elapsedMs)
        {
            bool first = true;
            foreach (string control in WriteControlList)
            {
                // The mark is taken before the expression is read: whoever queues a write sets
                // the expression first.
                string mark = "\\" + control + "/";
                bool queued = modify_flag.Contains(mark);
                if (queued)
                    modify_flag = modify_flag.Replace(mark, "");
                object expression = ExpressionList[control];
                string text = expression?.ToString().Trim() ?? "";
                object value = Evaluate(expression, text, elapsedMs - stepOffset, out bool isExpression);
                if (!queued && !isExpression)
                    continue;
                if (!first)
                    Thread.Sleep(Intervals[1]);
                first = false;
                try
                {
                    Driver.setValue(control, value);
                }
                catch (Exception ex)
                {
                    ShowMsg?.Invoke(ParameterList["driver"] + ".setValue(" + control + "): " + ex.Message);
                }
            }
        }

        /// <summary>A number or a valid expression (isExpression) gives a double, anything else goes on as it is.</summary>
        private object Evaluate(object expression, string text, long stepMs, out bool isExpression)
        {
            isExpression = false;
            if (double.TryParse(text, out double number))
                return number;
            var arithmetic = new Arithmetic(text);
            double value = arithmetic.getValue(stepMs, loopIndex);
            isExpression = !arithmetic.IsError;
            return isExpression ? (object)value : expression;
        }

        /// <summary>Stamps the time, then asks the driver for each read control; replies come back through DataReturn.</summary>
        public void GetValue(long elapsedMs)
        {
            ResultList[TimeLabel].Add(elapsedMs / 1000.0, Capacity);
            foreach (string control in ReadControlList)
            {
                try
                {
                    Driver.getValue(control);
                }
                catch (Exception ex)
                {
                    ShowMsg?.Invoke(ParameterList["driver"] + ".getValue(" + control + "): " + ex.Message);
                }
                Thread.Sleep(Intervals[0]);
            }
        }

        public void initial()
        {
            Driver.initialize();
        }

        public void end()
        {
            Driver.end();
        }

        /// <summary>A recipe stops: its options, expressions and queued writes are dropped.</summary>
        public void stop()
        {
            foreach (string control in WriteControlList)
            {
                OptionList[control] = "";
                ExpressionList[control] = "";
            }
            modify_flag = "";
        }

        /// <summary>The history of one control, oldest first, capped at the workspace's ResultPoints.</summary>
        public class results
        {
            public List<double> real = new List<double>();
            /// <summary>The newest raw value; "" until the first one.</summary>
            private object last = "";
            private int added;
            private int removed;

            public int Count
            {
                get { return real.Count; }
            }

            /// <summary>Oldest values dropped up to the last call of LastReals.</summary>
            public int RemoveCount { get; private set; }

            public object LastValue()
            {
                return last;
            }

            /// <summary>The values added since the previous call.</summary>
            public double[] LastReals()
            {
                lock (real)
                {
                    int n = Math.Min(added, real.Count);
                    double[] values = real.GetRange(real.Count - n, n).ToArray();
                    RemoveCount = removed;
                    added = 0;
                    removed = 0;
                    return values;
                }
            }

            internal void Add(object value, int capacity)
            {
                lock (real)
                {
                    last = value;
                    real.Add(value is IConvertible && double.TryParse(Convert.ToString(value), out double d) ? d : double.NaN);
                    added++;
                    if (real.Count > capacity)
                    {
                        removed += real.Count - capacity;
                        real.RemoveRange(0, real.Count - capacity);
                    }
                }
            }

            internal void Clear()
            {
                lock (real)
                {
                    real.Clear();
                    last = "";
                    added = 0;
                    removed = 0;
                    RemoveCount = 0;
                }
            }
        }
    }
}

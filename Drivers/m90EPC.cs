/*
 * Reads a serial multimeter continuously and reports each reading as "value". initialize opens the
 * port through Dmm and starts a thread that runs run, and end only clears a flag that ends that
 * loop. Dmm reads 14-byte frames in which each byte's high nibble is its 1-based position and its
 * low nibble carries data. It aligns to frame boundaries and rebuilds the display digits and the
 * flags. DmmValue turns the digit string and flag lists into a number, a label and a plausibility
 * flag.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO.Ports;
using System.Threading;

namespace Drivers
{
    public class m90EPC : Driver
    {
        /// <summary>
        /// Created in initialize and closed only by the reading thread once the loop stops, or
        /// right away if initialize fails.
        /// </summary>
        Dmm dmm;
        public override event SendDataHandle SendData;
        /// <summary>
        /// Loop condition for run; end sets it false, and the thread leaves after its current Read
        /// returns or times out.
        /// </summary>
        bool running = true;

        public m90EPC(Dictionary<string, string> param) : base(param)
        {
        }

        public override void initialize()
        {
            try
            {
                // Opens the port and synchronizes; it throws if the port cannot be opened or no
                // byte arrives within 3 s.
                dmm = new Dmm(ParamList["serialport"]);
                var collectReadingsThread = new Thread(run);
                collectReadingsThread.Start();
            }
            catch (Exception e)
            {
                ShowMsg(e.ToString());
                // dmm stays null when the constructor itself threw (it closes its own port then),
                // so only a port that was created is closed.
                if (dmm != null)
                {
                    dmm.close();
                }
            }
        }
        public override void end()
        {
            try
            {
                // Stops collection without closing the port here; run closes it when its loop
                // ends.
                this.running = false;
            }
            catch (Exception e)
            {
                ShowMsg(e.ToString());
            }
        }
        /// <summary>
        /// Empty: readings are pushed by the reading thread, not requested.
        /// </summary>
        public override void getValue(string control)
        {

        }
        public override void setValue(string control, object sv)
        {

        }

        private void run()
        {
            while (running)
            {
                try
                {
                    DmmValue m = dmm.Read();
                    // NumericVal is nullable and is null when the digits did not parse; it is
                    // passed on as is.
                    DataReturn("value", m.NumericVal);
                }
                catch (Exception e)
                {
                    // Errors are reported and the loop continues, so a device that stays silent
                    // produces a message roughly every few seconds until end is called.
                    ShowMsg(e.ToString());
                }
            }
            // Runs once running is false; this is the only close on the normal path.
            dmm.close();
        }

        public override void receiver(object rawdata)
        {

        }

        /// <summary>
        /// Serial frame reader: each 14-byte frame has position numbers 1..14 in the high nibbles.
        /// Byte 1 and bytes 10 to 14 carry flag bits, while bytes 2 to 9 carry the four digits as
        /// pairs.
        /// </summary>
        public class Dmm
        {
            SerialPort _ser;
            /// <summary>
            /// Frame length; Read checks that byte j has j+1 in its high nibble.
            /// </summary>
            int BytesPerRead = 14;
            /// <summary>
            /// Number of frame attempts per Read before it throws.
            /// </summary>
            int Retries = 3;
            /// <summary>
            /// Key is a 1-based byte position; its four labels match bits 8, 4, 2 and 1 of that
            /// byte's low nibble, in order, each tagged with a category that InitAttribs must
            /// contain.
            /// </summary>
            Dictionary<int, List<Tuple<string, string>>> bits = new Dictionary<int, List<Tuple<string, string>>>
            {
            {
                1,
                new List<Tuple<string, string>>
                {
                    Tuple.Create("flags", "AC"),
                    Tuple.Create("flags", "DC"),
                    Tuple.Create("flags", "AUTO"),
                    Tuple.Create("flags", "RS232")
                }
            },
            {
                10,
                new List<Tuple<string, string>>
                {
                    Tuple.Create("scale", "micro"),
                    Tuple.Create("scale", "nano"),
                    Tuple.Create("scale", "kilo"),
                    Tuple.Create("measure", "diode")
                }
            },
            {
                11,
                new List<Tuple<string, string>>
                {
                    Tuple.Create("scale", "milli"),
                    Tuple.Create("measure", "% (duty-cycle)"),
                    Tuple.Create("scale", "mega"),
                    Tuple.Create("flags", "beep")
                }
            },
            {
                12,
                new List<Tuple<string, string>>
                {
                    Tuple.Create("measure", "Farads"),
                    Tuple.Create("measure", "Ohms"),
                    Tuple.Create("flags", "REL delta"),
                    Tuple.Create("flags", "Hold")
                }
            },
            {
                13,
                new List<Tuple<string, string>>
                {
                    Tuple.Create("measure", "Amps"),
                    Tuple.Create("measure", "volts"),
                    Tuple.Create("measure", "Hertz"),
                    Tuple.Create("other", "other_13_1")
                }
            },
            {
                14,
                new List<Tuple<string, string>>
                {
                    Tuple.Create("other", "other_14_4"),
                    Tuple.Create("measure", "degrees Celcius"),
                    Tuple.Create("other", "other_14_2"),
                    Tuple.Create("other", "other_14_1")
                }
            }
            };
            /// <summary>
            /// One entry per displayed digit: the 1-based positions of its two bytes and the text
            /// inserted before it when the first byte's bit 8 is set.
            /// </summary>
            List<Tuple<int, int, string>> digits = new List<Tuple<int, int, string>>
            {
            Tuple.Create(2, 3, "-"),
            Tuple.Create(4, 5, "."),
            Tuple.Create(6, 7, "."),
            Tuple.Create(8, 9, ".")
            };
            /// <summary>
            /// Maps (low three bits of the first digit byte, low nibble of the second) to a
            /// character; pairs not listed become "X" in ReadDigit.
            /// </summary>
            Dictionary<Tuple<int, int>, string> digitTable = new Dictionary<Tuple<int, int>, string>
            {
            {
                Tuple.Create(0, 5),
                "1"
            },
            {
                Tuple.Create(5, 11),
                "2"
            },
            {
                Tuple.Create(1, 15),
                "3"
            },
            {
                Tuple.Create(2, 7),
                "4"
            },
            {
                Tuple.Create(3, 14),
                "5"
            },
            {
                Tuple.Create(7, 14),
                "6"
            },
            {
                Tuple.Create(1, 5),
                "7"
            },
            {
                Tuple.Create(7, 15),
                "8"
            },
            {
                Tuple.Create(3, 15),
                "9"
            },
            {
                Tuple.Create(7, 13),
                "0"
            },
            {
                Tuple.Create(6, 8),
                "L"
            },
            {
                Tuple.Create(0, 0),
                " "
            }
            };
            public Dmm(string port)
            {
                // 2400 baud, 8N1; ReadTimeout 3000 makes each ReadByte throw TimeoutException
                // after 3 s without data.
                _ser = new SerialPort
                {
                    PortName = port,
                    BaudRate = 2400,
                    Parity = Parity.None,
                    StopBits = StopBits.One,
                    DataBits = 8,
                    ReadTimeout = 3000
                };
                _ser.Open();
                // Consumes the rest of the current frame so the first Read starts on byte 1; a
                // meter that sends nothing, or no frame, leaves the port closed again.
                try
                {
                    Synchronize();
                }
                catch
                {
                    _ser.Close();
                    throw;
                }
            }
            public void close()
            {
                _ser.Close();
            }

            void Synchronize()
            {
                //Ensure that this is the last byte in the sequence.
                // The high nibble is the byte's position in the frame; e.g. 0x5A is position 5, so
                // 9 more bytes are read.
                var syncVal = _ser.ReadByte() / 16;
                // Positions 0 and 15 cannot occur in a 14-byte frame, so they throw.
                if (syncVal == 0 || syncVal == 15)
                {
                    throw new Exception("Invalid sync value");
                }
                var bytesToRead = BytesPerRead - syncVal;
                // At position 14 nothing remains to read, since the next byte already starts a
                // frame.
                if (bytesToRead > 0)
                {
                    var bytes = new byte[bytesToRead];
                    //read remaning bytes.
                    for (int i = 0; i < bytesToRead; ++i)
                    {
                        bytes[i] = (byte)_ser.ReadByte();
                        // A zero byte ends the skip early.
                        if (bytes[i] == 0)
                        {
                            break;
                        }
                    }
                }
            }
            public DmmValue Read()
            {
                // retry is kept after the loop and stored as ReadErrors: the number of failed
                // attempts before success, 0 to 2.
                var gotResult = false;
                var retry = 0;
                var nread = 0;
                byte[] bytes = new byte[BytesPerRead];
                for (; retry < Retries; ++retry)
                {
                    bytes = new byte[BytesPerRead];
                    nread = 0;
                    for (; nread < BytesPerRead; ++nread)
                    {
                        bytes[nread] = (byte)_ser.ReadByte();
                        // A zero byte stops the frame early; nread then holds its index, so the
                        // length check below fails.
                        if (bytes[nread] == 0)
                        {
                            break;
                        }
                    }
                    if (nread != BytesPerRead)
                    {
                        // A short frame means it lost alignment, so it resynchronizes and tries
                        // again.
                        Synchronize();
                        continue;
                    }
                    var unexpectedChars = false;
                    for (int j = 0; j < nread; ++j)
                    {
                        var syncVal = bytes[j] / 16;
                        // Rejects the frame when any byte is out of position, e.g. a 0x3_ byte at
                        // index 1.
                        if (syncVal != (j + 1))
                        {
                            Synchronize();
                            unexpectedChars = true;
                            break;
                        }
                    }
                    if (unexpectedChars)
                    {
                        Synchronize();
                        continue;
                    }
                    gotResult = true;
                    break;
                }

                // After three failed attempts it throws; the message carries the count of bytes
                // read in the last attempt.
                if (!gotResult)
                {
                    throw new Exception("Read Failure: " + nread);
                }

                var builder = "";
                // Builds the four-digit text in order, inserting "-" before the first digit and
                // "." before later ones when the flag bit is set.
                foreach (var item in digits)
                {
                    var (place, place2, prefix) = item;
                    var (prefixBit, digitVal) = ReadDigit(bytes[place - 1], bytes[place2 - 1]);
                    // prefixBit is 0 or 1, from bit 8 of the first byte's low nibble.
                    if (prefixBit > 0)
                    {
                        builder += prefix;
                    }
                    builder += digitVal;
                }
                // Starts with empty lists for every category named in bits.
                var attribs = InitAttribs();
                foreach (var pair in bits)
                {
                    var place = pair.Key;
                    var value = pair.Value;
                    // place is 1-based, hence the minus one.
                    ReadAttribByte(bytes[place - 1], value, attribs);
                }
                // bytes is the frame accepted on the last attempt.
                return new DmmValue(builder, attribs, retry, bytes);
            }
            Dictionary<string, List<string>> InitAttribs()
            {
                return new Dictionary<string, List<string>>
                {
                    {
                        "flags",
                        new List<string>()
                    },
                    {
                        "scale",
                        new List<string>()
                    },
                    {
                        "measure",
                        new List<string>()
                    },
                    {
                        "other",
                        new List<string>()
                    }
                };
            }
            void ReadAttribByte(int byteValue, List<Tuple<string, string>> bits, Dictionary<string, List<string>> attribs)
            {
                // Only the low nibble carries flags; the high nibble is the position.
                var value = byteValue % 16;
                var bit = 8;
                foreach (var entry in bits)
                {
                    var (category, label) = entry;
                    // Tests bits from high to low; e.g. low nibble 10 at position 1 adds "AC" (8)
                    // and "AUTO" (2).
                    if (value / bit > 0)
                    {
                        value -= bit;
                        attribs[category].Add(label);
                    }
                    bit /= 2;
                }
            }
            (int, string) ReadDigit(int byte1, int byte2)
            {
                // Example: low nibble 13 gives flag 1 (13 / 8) and middle value 5; with a second
                // low nibble of 11, key (5, 11) reads "2".
                var byte1Val = byte1 % 16;
                var prefixBit = byte1Val / 8;
                var b1Mid = byte1Val % 8;
                var b2Mid = byte2 % 16;
                var key = Tuple.Create(b1Mid, b2Mid);
                if (digitTable.TryGetValue(key, out var digitVal))
                {
                    return (prefixBit, digitVal);
                }
                // An unknown pattern still returns its flag, and the "X" later makes the parse in
                // DmmValue fail.
                return (prefixBit, "X");
            }
        }

        public class DmmValue
        {
            /// <summary>
            /// Factor for each scale label that ReadAttribByte can produce.
            /// </summary>
            public static readonly Dictionary<string, double> ScaleTable = new Dictionary<string, double>
            {
            {
                "nano",
                1E-09
            },
            {
                "micro",
                1E-06
            },
            {
                "milli",
                0.001
            },
            {
                "kilo",
                1000.0
            },
            {
                "mega",
                1000000.0
            }
            };
            /// <summary>
            /// True unless a check in the constructor finds conflicting or missing flags or an
            /// unparsable value.
            /// </summary>
            public bool SaneValue
            {
                get;
                set;
            }
            public string RawVal
            {
                get;
                set;
            }
            public string Val
            {
                get;
                set;
            }
            public List<string> Flags
            {
                get;
                set;
            }
            public List<string> ScaleFlags
            {
                get;
                set;
            }
            public List<string> MeasurementFlags
            {
                get;
                set;
            }
            public List<string> ReservedFlags
            {
                get;
                set;
            }
            public int ReadErrors
            {
                get;
                set;
            }
            public byte[] RawBytes
            {
                get;
                set;
            }
            public string Text
            {
                get;
                set;
            }
            public string ACDCText
            {
                get;
                set;
            }
            public bool Delta
            {
                get;
                set;
            }
            public string DeltaText
            {
                get;
                set;
            }
            public double? NumericVal
            {
                get;
                set;
            }
            /// <summary>
            /// Derives all other properties from the digit text and flag lists; Text stays "Invalid
            /// Value" when any check fails.
            /// </summary>
            public DmmValue(string val, Dictionary<string, List<string>> attribs, int readErrors, byte[] rawBytes)
            {
                SaneValue = true;
                RawVal = (Val = val);
                Flags = attribs["flags"];
                ScaleFlags = attribs["scale"];
                MeasurementFlags = attribs["measure"];
                ReservedFlags = attribs["other"];
                ReadErrors = readErrors;
                RawBytes = rawBytes;
                Text = "Invalid Value";
                ProcessFlags();
                // The number is parsed before the scale multiplies it.
                ProcessVal();
                ProcessScale();
                ProcessMeasurement();
                if (SaneValue)
                {
                    CreateTextExpression();
                }
            }
            void CreateTextExpression()
            {
                // E.g. Val "1.234", scale "milli", measure "volts" and DC give "1.234 millivolts
                // DC", prefixed by "delta " in relative mode.
                Text = DeltaText + Val + " " + string.Join(" ", ScaleFlags) + string.Join(" ", MeasurementFlags) + ACDCText;
            }
            void ProcessFlags()
            {
                Delta = Flags.Contains("REL delta");
                DeltaText = (Delta ? "delta " : "");
                // AC and DC together mark the reading as not sane; ACDCText stays null when
                // neither is set.
                if (Flags.Contains("AC") && Flags.Contains("DC"))
                {
                    SaneValue = false;
                }
                if (Flags.Contains("AC"))
                {
                    ACDCText = " AC";
                }
                if (Flags.Contains("DC"))
                {
                    ACDCText = " DC";
                }
            }
            void ProcessScale()
            {
                if (ScaleFlags.Count == 0)
                {
                    return;
                }
                // More than one scale label is not sane; no scale leaves NumericVal unchanged.
                if (ScaleFlags.Count > 1)
                {
                    SaneValue = false;
                    return;
                }
                if (ScaleTable.TryGetValue(ScaleFlags[0], out var scale))
                {
                    // Multiplies only when NumericVal has a value; a null stays null.
                    NumericVal *= scale;
                }
            }
            void ProcessMeasurement()
            {
                // Exactly one measurement label is required; none or several mark it not sane.
                if (MeasurementFlags.Count != 1)
                {
                    SaneValue = false;
                }
            }
            void ProcessVal()
            {
                try
                {
                    // Leading and trailing spaces are accepted, but an "X" digit makes
                    // double.Parse throw, leaving NumericVal null.
                    NumericVal = double.Parse(RawVal, CultureInfo.InvariantCulture);
                }
                catch
                {
                    SaneValue = false;
                }
            }
            public override string ToString()
            {
                // Shows Text, which is "Invalid Value" for readings that failed a check.
                return "<DmmValue instance: " + Text + ">";
            }
        }
    }
}

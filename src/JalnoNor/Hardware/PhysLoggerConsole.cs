/*
 * Runs an interactive text console for a connected logger: typed lines are normalised, then
 * HandleCom dispatches them to routines for calibration, backup and restore, EEPROM access,
 * firmware flashing, tests and a TCP value stream. State is shared through the static ConnectedHW
 * (with its quantities list and CommModule), the static Devices list and ActiveConsole, and
 * per-instance answers such as DGVersion and DM3068 that are cached for a calibration session.
 * OpenConsole starts a thread that waits for the form's OnDisplayed event and then runs the
 * read-dispatch loop, while OpenOverlayConsole builds the form, waits for the Console property and
 * raises NotifyDisplayed. Calibration results are written as quantity properties: "cpm"/"cpc" per
 * gain for inputs and "cpm"/"cpc" for outputs. Newer firmware is backed up and restored as raw
 * 16-bit EEPROM words laid out by the EEP_* offsets.
 */
using ArduinoUploader.Hardware;
using MathNet.Numerics;
using MathNet.Numerics.LinearRegression;
using JalnoNor.PhysLoggerMath.Quantity;
using static JalnoNor.SerialInstrumentFinder;
using static JalnoNor.SharedResources;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Ports;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Windows.Forms;

namespace JalnoNor.Hardware
{
    public class PhysLoggerConsole
    {
        /// <summary>
        /// Source tag passed to EventLogs.LogEvent by OpenOverlayConsole.
        /// </summary>
        static string tag = "Console";
        /// <summary>
        /// Filled once the form is displayed, with one entry per preset command whose action runs
        /// HandleCom on that text; a command starting with "h" shows these as a menu.
        /// </summary>
        List<KeyValuePair<string, Action>> presetActions = new List<KeyValuePair<string, Action>>();
        /// <summary>
        /// Empty means the DG question has not been asked yet; GetDG444 stores "444" or "445", and
        /// later calls return at once. Calibration entry points clear it so the operator is asked
        /// again.
        /// </summary>
        string DGVersion = "";
        /// <summary>
        /// Null means measured voltages are typed in by the user; GetDM3068 sets it to a
        /// PhysInstrument_DM3608Reader around the ArduinoReader quantity, and every ReadFrom*
        /// helper branches on it.
        /// </summary>
        DM3608Reader DM3068 = null;
        /// <summary>
        /// Incremented by CountPackets while Test1 or Test2 has it subscribed, and reset to zero at
        /// the start of each timed window.
        /// </summary>
        int packets = 0;

        /// <summary>
        /// Raised only by flashPhysLogger, and only after its chosen upload steps all reported
        /// success.
        /// </summary>
        public event EventHandler OnFlashCompleted;

        /// <summary>
        /// Instance view of the static Devices list, used to build the serial-port pick lists in
        /// the flashing routines.
        /// </summary>
        private List<SerialInstrumentFinder.Device> AllSerialDevices
        {
            get
            {
                return Devices;
            }
        }
        /// <summary>
        /// Non-null while a server started by "tcp server" is listening; the accept thread sets it
        /// back to null when it stops, which lets a new server be started.
        /// </summary>
        static Socket TCPServer;
        /// <summary>
        /// Polled every 30 ms by the accept loop and by every client thread in AcceptCallback; set
        /// by "tcp server stop".
        /// </summary>
        static bool StopTCPRequest = false;
        /// <summary>
        /// Signalled by AcceptCallback so the accept loop knows the pending BeginAccept has
        /// completed and issues the next one.
        /// </summary>
        static ManualResetEvent streamClientMre;

        /// <summary>
        /// EEPROM layout, counted in 16-bit words. Tracing the values: device ID at word 0 and the
        /// DG flag at word 1 (the ADC base); each input channel takes 9 words (3 gains of a
        /// two-word float slope and a one-word offset) starting at base+1, so channels begin at
        /// words 2, 11, 20 and 29.
        /// </summary>
        static ushort EEP_DeviceIDOffset = 0x00;
        static ushort EEP_ADCCalibDataBaseOffset = (ushort)(EEP_DeviceIDOffset + 1);
        static ushort EEP_ADCCalibDataIndividualSize = 9;
        /// <summary>
        /// DAC base = 1 + 1 + 9*4 = 38. Each output channel takes 55 words (two-word slope,
        /// two-word offset, 51 linearisation words), so channels begin at 38 and 93, and the
        /// PhysInstrument block begins at 38 + 110 = 148, inside the 150-word image written by
        /// restore.
        /// </summary>
        static ushort EEP_DACCalibDataBaseOffset = (ushort)(EEP_ADCCalibDataBaseOffset + 1 + (EEP_ADCCalibDataIndividualSize * 4));
        static ushort EEP_DACCalibDataIndividualSize = 55;
        static ushort EEP_PhysInstrumentBaseOffset = (ushort)(EEP_DACCalibDataBaseOffset + (EEP_DACCalibDataIndividualSize * 2));

        /// <summary>
        /// Set by OpenConsole; "summary" reads it only to print the COM port name.
        /// </summary>
        SerialInstrumentFinder.Device ThisSerialDevice;
        /// <summary>
        /// Assigned on OpenConsole's background thread, not in the factory itself, which is why
        /// OpenOverlayConsole polls it until it is non-null.
        /// </summary>
        public JalnoNor.Forms.PhysLoggerConsole Console
        {
            get;
            private set;
        }

        /// <summary>
        /// Backup_* hold the in-memory snapshot taken by BackupCalib and replayed by RestoreCalib.
        /// They are static, so one snapshot is shared by every console instance, and Backup_Sr_no
        /// being null is the "no backup taken" marker. Inputs are indexed [channel][gain], outputs
        /// [channel][0=m, 1=c].
        /// </summary>
        static float[][] Backup_AdcCalibM;
        static float[][] Backup_AdcCalibC;
        static float[][] Backup_DacCalib;
        static string Backup_Sr_no;
        static string Backup_DG;

        /// <summary>
        /// Set when a console form is displayed and cleared when its loop exits; the ConnectedHW
        /// setter writes its connection notice here.
        /// </summary>
        public static JalnoNor.Forms.PhysLoggerConsole ActiveConsole
        {
            get; set;
        }

        static PhysLoggerHW _connectedhw = null;

        internal static List<SerialInstrumentFinder.Device> Devices
        {
            get; set;
        }

        /// <summary>
        /// Null whenever no hardware is connected, rather than throwing.
        /// </summary>
        internal static SerialInstrumentFinder.Device ConnectedDevice
        {
            get
            {
                return ConnectedHW == null ? null : ConnectedHW.BaseDevice;
            }
        }

        /// <summary>
        /// Setting a non-null value prints "HW connected" only if a console is currently active;
        /// setting null prints nothing.
        /// </summary>
        internal static PhysLoggerHW ConnectedHW
        {
            get
            {
                return _connectedhw;
            }
            set
            {
                _connectedhw = value;
                if (value != null && ActiveConsole != null) ActiveConsole.WriteLine("HW connected");
            }
        }

        /// <summary>
        /// Returns the new object at once; the setup runs on a separate thread. If no form is
        /// given, that thread returns before assigning Console or ConnectedHW, so the object is
        /// returned with a null Console. Otherwise the read-dispatch loop is placed inside the
        /// OnDisplayed handler, so it runs on whichever thread raises that event and blocks it
        /// until the user types exit, close or quit.
        /// </summary>
        public static PhysLoggerConsole OpenConsole(List<SerialInstrumentFinder.Device> allDevices, SerialInstrumentFinder.Device thisDevice, PhysLoggerHW HW, JalnoNor.Forms.PhysLoggerConsole Console = null)
        {
            PhysLoggerConsole con = new PhysLoggerConsole();
            con.ThisSerialDevice = thisDevice;

            new Thread(() =>
            {
                if (Console == null)
                {
                    return;
                }
                con.Console = Console;

                PhysLoggerConsole.ConnectedHW = HW;

                // The command loop starts only when the form reports it is displayed, so
                // ActiveConsole and the presets are set up against a form that is already visible.
                Console.OnDisplayed += (s2, e2) =>
                {
                    ActiveConsole = Console;

                    // This list is both the completion list passed to ReadLine and a history:
                    // every recognised command is moved to the front.
                    List<string> presets = new List<string>();
                    presets.Add("set id");
                    presets.Add("summary");
                    presets.Add("flash ");
                    presets.Add("reset");
                    presets.Add("reset state");
                    presets.Add("list qs");
                    presets.Add("test");
                    presets.Add("calib");
                    presets.Add("select q");
                    presets.Add("emulate");

                    // presetActions is built before "help" is inserted, so the help menu lists the
                    // ten presets but not "help" itself.
                    con.presetActions = presets.Select((cm) => new KeyValuePair<string, Action>(cm, () => con.HandleCom(cm))).ToList();

                    presets.Insert(0, "help");

                    Console.WriteLine("PhysLogger Gen. 2 Console\r\n");
                    Console.Write((Console.IsOverlay ? "" : " > "));

                    Console.NotifyLoaded();

                    while (true)
                    {
                        // ReadLine receives the current presets; the untrimmed-space copy comBkp
                        // is kept so the history stores what the user typed after trimming.
                        string com = Console.ReadLine(presets).Trim();
                        string comBkp = com;

                        // Runs of spaces are folded to one so later Split calls see single
                        // separators, e.g. "set   id  5" becomes "set id 5".
                        while (com.Contains("  "))
                        {
                            com = com.Replace("  ", " ");
                        }

                        // The exit words are checked before HandleCom, so they never reach the
                        // dispatcher; ActiveConsole is cleared before the loop ends and the form
                        // is closed.
                        if (com.ToLower() == "exit" || com.ToLower() == "close" || com.ToLower() == "quit")
                        {
                            ActiveConsole = null;
                            break;
                        }

                        // HandleCom returns false for unrecognised text, and "reset" returns the
                        // reset result, so a failed reset also prints the "Unknown command"
                        // message.
                        if (con.HandleCom(com))
                        {
                            presets.RemoveAll(s => s == comBkp);
                            presets.Insert(0, comBkp);
                            Console.Write("\r\n" + (Console.IsOverlay ? "" : "> "));
                        }
                        else Console.Write("Unknown command \"" + com + "\"\r\n" + (Console.IsOverlay ? "" : "> "));
                    }
                    Console.SafeExit();
                };
            }).Start();


            return con;
        }

        /// <summary>
        /// Refuses to open without connected hardware, logging the refusal and returning null. The
        /// form is 500 units wide and as tall as the primary monitor's work area as reported by
        /// GLFW.
        /// </summary>
        public static JalnoNor.Forms.PhysLoggerConsole OpenOverlayConsole(List<SerialInstrumentFinder.Device> devices, SerialInstrumentFinder.Device connectedDevice, PhysLoggerHW connectedHW, Forms.DXForm parent)
        {
            EventLogs.LogEvent(EventLogs.LogType.AppEvent, tag, "Opening Console");

            if (connectedHW == null)
            {
                EventLogs.LogEvent(EventLogs.LogType.Exception_Handled, tag, "Cant open console without a connected device");
                return null;
            }

            Forms.PhysLoggerConsole con = new Forms.PhysLoggerConsole("console", connectedHW.SharedResources, new JalnoNor.Graphics.VisualState(0, 0, 500, (float)GLFW.Glfw.PrimaryMonitor.WorkArea.Height, 1));
            PhysLoggerConsole pc = PhysLoggerConsole.OpenConsole(devices, connectedDevice, connectedHW, con);

            while (pc.Console == null) Thread.Sleep(30);

            // NotifyDisplayed is raised on a new thread because the OnDisplayed handler runs the
            // blocking command loop; calling it here would keep this method from returning the
            // form.
            new Thread(() =>
            {
                con.NotifyDisplayed();
            }).Start();

            return con;
        }

        /// <summary>
        /// Runs a nested command loop for one quantity, returning to the main loop on exit, close
        /// or quit. The index is compared only against the count; it prints the quantity's metadata
        /// first.
        /// </summary>
        private void SelectQ(int i)
        {
            if (i >= ConnectedHW.quantities.Qs.Count)
            {
                this.Console.WriteLine("Q Index not avaiable");
                return;
            }

            this.Console.WriteLine("Q" + i.ToString() + " selected");

            LoggerTerminalQuantity q = ConnectedHW.quantities.Qs[i];

            this.Console.WriteLine("Class ID: " + q.ClassID?.ToString());
            this.Console.WriteLine("Title: " + (string)q.Title);
            this.Console.WriteLine("Symbol: " + q.Symbol);
            this.Console.WriteLine("Unit: " + q.Unit.Selected.Symbol);
            this.Console.WriteLine("Usages: " + String.Join(", ", q.Usages));
            this.Console.WriteLine("Visual: " + (q.Visual == null ? "NULL" : q.Visual.ToString()));

            this.Console.Write("Q" + i.ToString() + " " + (Console.IsOverlay ? "" : "> "));

            // Quantity commands get their own history; PhysLoad quantities start with four
            // suggestions.
            List<string> presets = new List<string>();

            // The class ID is compared by its string form here, unlike the enum comparisons used
            // elsewhere.
            if (q.ClassID.ToString() == "PhysLoad")
            {
                presets.Add("read");
                presets.Add("tare");
                presets.Add("set grams ");
                presets.Add("get calib factor");
            }

            while (true)
            {
                // Any exception from a quantity command, such as a bad float in "set value=abc",
                // is swallowed, so the loop keeps prompting.
                try
                {
                    string com = this.Console.ReadLine(presets).Trim();
                    string comBkp = com;

                    while (com.Contains("  "))
                    {
                        com = com.Replace("  ", " ");
                    }

                    if (com.ToLower() == "exit" || com.ToLower() == "close" || com.ToLower() == "quit")
                    {
                        return;
                    }

                    if (this.HandleQCom(q, com))
                    {
                        presets.RemoveAll(s => s == comBkp);
                        presets.Insert(0, comBkp);
                        this.Console.Write("\r\nQ" + i.ToString() + " " + (Console.IsOverlay ? "" : "> "));
                    }
                    else this.Console.Write("Unknown quantity command \"" + com + "\"\r\n" + (Console.IsOverlay ? "" : "> "));
                }
                catch
                {
                }
            }
        }

        /// <summary>
        /// Returns true at once when an answer is cached. Otherwise it asks, treating yes as "444"
        /// and no as "445", and returns false only when the user left the prompt through its exit
        /// request; the stored version is set either way.
        /// </summary>
        bool GetDG444()
        {
            if (DGVersion != "") return true;

            Console.ReadValueWantedToExit = false;
            DGVersion = Console.AskBool("Is this logger based on a DG444?", "(Y)es", "(N)o", true) ? "444" : "445";
            return !Console.ReadValueWantedToExit;
        }

        /// <summary>
        /// Returns false only when a meter reader is wanted but no ArduinoReader quantity is in the
        /// list. With forceUseArduinoReader the question is skipped. A reader that is already set
        /// returns true without asking, and declining the question also returns true with DM3068
        /// still null, which switches later readings to manual entry.
        /// </summary>
        bool GetDM3068(bool forceUseArduinoReader)
        {
            if (forceUseArduinoReader)
            {
                JalnoNor.PhysLoggerMath.Quantity.LoggerTerminalQuantity q = ConnectedHW.quantities.Qs.Find(q => q.ClassID.ID == ClassIDs.Defined.ArduinoReader);

                if (q == null)
                {
                    Console.WriteLine("ArduinoReader wasnt found. You may need to refresh the devices on the workspace.");
                    return false;
                }
                else
                {
                    // The ArduinoReader quantity is set to 9600 baud before it is wrapped.
                    q.setPropertyValue("baud", "9600");
                    DM3068 = new PhysInstrument_DM3608Reader() { Quantity = q };
                    return true;
                }
            }

            else if (DM3068 != null) return true;
            else if (Console.AskBool("Do you want to calibrate using DM3068?", "(Y)es", "(N)o", true))
            {
                JalnoNor.PhysLoggerMath.Quantity.LoggerTerminalQuantity q = ConnectedHW.quantities.Qs.Find(q => q.ClassID.ID == ClassIDs.Defined.ArduinoReader);

                if (q == null)
                {
                    Console.WriteLine("ArduinoReader wasnt found. You may need to refresh the devices on the workspace.");
                    return false;
                }
                else
                {
                    q.setPropertyValue("baud", "9600");
                    DM3068 = new PhysInstrument_DM3608Reader() { Quantity = q };
                    return true;
                }
            }
            // Reached when the user answers no: calibration continues in manual-entry mode.
            return true;
        }

        bool RestoreCalib()
        {
            // Needs a snapshot taken earlier in this process by BackupCalib; nothing is read from
            // disk here.
            if (Backup_Sr_no == null)
            {
                Console.WriteLine("There is no data backup available in the console, kindly use \"backup\" before restoring it on a logger.");
                return false;
            }

            beginPhysLogger();

            Console.WriteLine("Restoring data");

            Console.WriteLine("Mfg. serial number: " + (Backup_Sr_no == "" ? "No suppoted" : Backup_Sr_no));
            // The serial number goes to quantity 0 by position, the same quantity BackupCalib read
            // it from.
            ConnectedHW.quantities.Qs[0].setPropertyValue("id", Backup_Sr_no);

            Console.Write("Restoring inputs data");
            //Inputs
            for (int c = 0; c < 4; c++)
            {
                // Channels are matched by their order among the ADCInput quantities, re-found on
                // each pass; a list with fewer than four inputs makes the indexer throw.
                LoggerTerminalQuantity q = ConnectedHW.quantities.Qs.FindAll(q => (ClassIDs.Defined)q.ClassID == ClassIDs.Defined.ADCInput)[c];
                q.setPropertyValue("dg", Backup_DG);
                for (int g = 0; g < 3; g++)
                {
                    // Values are written back as strings through setPropertyValue, gain by gain,
                    // with one progress dot per gain.
                    q.setPropertyValue("cpc" + g, Backup_AdcCalibC[c][g] + "");
                    q.setPropertyValue("cpm" + g, Backup_AdcCalibM[c][g] + "");
                    Console.Write(".");
                }
            }

            Console.WriteLine("");
            Console.Write("Restoring outputs data ");
            //Outputs
            for (int c = 0; c < 2; c++)
            {
                LoggerTerminalQuantity q = ConnectedHW.quantities.Qs.FindAll(q => (ClassIDs.Defined)q.ClassID == ClassIDs.Defined.DACOutput)[c];
                q.setPropertyValue("cpm", Backup_DacCalib[c][0] + "");
                q.setPropertyValue("cpc", Backup_DacCalib[c][1] + "");
                Console.Write(".");
            }
            Console.WriteLine("");
            Console.Write("Restored all the data");

            return true;
        }

        /// <summary>
        /// Reads the calibration through quantity properties into the static Backup_* arrays and
        /// into a DataSaver tree (backup, then "ADC data"/"DAC data", then "Channel n", then "Gain
        /// g"), which can be saved as &lt;data root&gt;/Calibration Data/&lt;id&gt;.plf. An
        /// existing snapshot is kept unless the user agrees to overwrite it or forceOverwrite is
        /// set.
        /// </summary>
        bool BackupCalib(bool forceOverwrite = false)
        {
            if (Backup_Sr_no != null && !forceOverwrite)
            {
                if (!Console.AskBool("There is already a dataset backed up in the console, and if you continue with this backup, it will be overwritten. Do you wish to continue?", "(Y)es", "(N)o", true)) return false;
            }

            // The arrays are reallocated before any reads, so the previous snapshot is replaced
            // even if a later read throws.
            Backup_AdcCalibM = new float[][] { new float[3], new float[3], new float[3], new float[3] };
            Backup_AdcCalibC = new float[][] { new float[3], new float[3], new float[3], new float[3] };
            Backup_DacCalib = new float[][] { new float[2], new float[2] };

            beginPhysLogger();

            Console.WriteLine("Backing up data");

            // The ID is read from quantity 0 and the DG version from quantity 1 by position.
            Backup_Sr_no = ConnectedHW.quantities.Qs[0].getPropertyValue("id");
            Backup_DG = ConnectedHW.quantities.Qs[1].getPropertyValue("dg");

            Console.WriteLine("Mfg. serial number: " + (Backup_Sr_no == "" ? "No suppoted" : Backup_Sr_no));
            Console.WriteLine("DG44x version: " + Backup_DG);
            Console.Write("Backing up inputs data ");

            //Data in the DataSaver format
            JalnoNor.Wizard.DataSaver data = new JalnoNor.Wizard.DataSaver("backup");
            JalnoNor.Wizard.DataSaver ADCData = new JalnoNor.Wizard.DataSaver("ADC data");
            data.Nodes.Add(ADCData);

            Console.WriteLine("\r\nADCs");
            //Inputs
            for (int c = 0; c < 4; c++)
            {
                Console.WriteLine("\tChannel " + c);
                JalnoNor.Wizard.DataSaver ch = new JalnoNor.Wizard.DataSaver("Channel " + c);
                ADCData.Nodes.Add(ch);
                LoggerTerminalQuantity q = ConnectedHW.quantities.Qs.FindAll(q => (ClassIDs.Defined)q.ClassID == ClassIDs.Defined.ADCInput)[c];
                for (int g = 0; g < 3; g++)
                {
                    Console.WriteLine("\t\tGain " + g);
                    JalnoNor.Wizard.DataSaver gn = new JalnoNor.Wizard.DataSaver("Gain " + g);
                    ch.Nodes.Add(gn);
                    // float.Parse throws on an empty or non-numeric property reply, which ends the
                    // backup part way.
                    Backup_AdcCalibC[c][g] = float.Parse(q.getPropertyValue("cpc" + g));
                    Backup_AdcCalibM[c][g] = float.Parse(q.getPropertyValue("cpm" + g));
                    gn.Args["m"] = Backup_AdcCalibM[c][g] + "";
                    gn.Args["c"] = Backup_AdcCalibC[c][g] + "";
                    Console.Write("            m = " + Backup_AdcCalibM[c][g]);
                    Console.WriteLine(", c = " + Backup_AdcCalibC[c][g]);
                }
            }

            Console.WriteLine("");

            JalnoNor.Wizard.DataSaver DACData = new JalnoNor.Wizard.DataSaver("DAC data");
            data.Nodes.Add(DACData);
            Console.WriteLine("\r\nDACs");
            //Outputs
            for (int c = 0; c < 2; c++)
            {
                Console.WriteLine("    Channel " + c);
                JalnoNor.Wizard.DataSaver ch = new JalnoNor.Wizard.DataSaver("Channel " + c);
                DACData.Nodes.Add(ch);
                LoggerTerminalQuantity q = ConnectedHW.quantities.Qs.FindAll(q => (ClassIDs.Defined)q.ClassID == ClassIDs.Defined.DACOutput)[c];
                Backup_DacCalib[c][0] = float.Parse(q.getPropertyValue("cpm"));
                Backup_DacCalib[c][1] = float.Parse(q.getPropertyValue("cpc"));
                Console.Write("        m = " + Backup_DacCalib[c][0]);
                Console.WriteLine(", c = " + Backup_DacCalib[c][1]);
                ch.Args["m"] = Backup_DacCalib[c][0] + "";
                ch.Args["c"] = Backup_DacCalib[c][1] + "";

                JalnoNor.Wizard.DataSaver ld = new JalnoNor.Wizard.DataSaver("LinearisationData");
                ch.Nodes.Add(ld);
                Console.WriteLine("        Linearization Data (Linear)");
                // The property interface has no linearisation table, so 51 entries of i*20 are
                // stored: 0, 20, ... 1000, printed ten per row.
                for (int i = 0; i < 51; i++)
                {
                    if (i % 10 == 0) Console.Write("\r\n            ");
                    Console.Write(i * 20 + ", ");
                    ld.Args["L " + i] = i * 20 + "";
                }
            }

            Console.Write("Backup Done");
            Console.WriteLine("");

            // The saved file is named by quantity 0's "id" parsed as an int, so a non-numeric ID
            // throws here.
            if (Console.AskBool("Do you want to save this data?", "(Y)es", "(N)o", true))
            {
                int id = int.Parse(ConnectedHW.quantities.Qs[0].getPropertyValue("id"));
                // The directory is created if needed before DataSaver.Save writes the file.
                string outPath = Path.Combine(ConnectedHW.SharedResources.GetDataLocationRoot(), "Calibration Data", id + ".plf");
                ConnectedHW.SharedResources.ConfirmDirectoryExists(Path.GetDirectoryName(outPath));
                data.Save(outPath);
                Console.WriteLine("Data saved as \"" + Path.GetFileNameWithoutExtension(outPath) + "\"");
            }

            return true;
        }

        /// <summary>
        /// Reads len8 units starting at start in requests of at most 50, appending whatever each
        /// reply's Data holds. Each request payload is the address and the count as little-endian
        /// 16-bit values. A null reply, null Data or empty Data aborts the whole read with null
        /// after a numbered message (1, 2 or 3).
        /// </summary>
        private byte[] ReadEEPROM(ushort start, ushort len8)
        {
            Console.WriteLine("Reading EEPROMM Data");

            List<byte> data = new List<byte>();

            ushort fetch = 50;
            for (ushort c = 0x00; c < len8; c += fetch)
            {
                // The last request is shortened to what remains: for len8 = 120 the requests are
                // 50, 50 and 20.
                if (c + fetch > len8) fetch = (ushort)(len8 - c);
                // 4000 and 5 are passed through to getCommResponse with every request.
                MultiSerialResponse resp1 = ConnectedHW.CommModule.getCommResponse(LoggerCommands.SdEepRead, new byte[] { (byte)(c + start), (byte)((c + start) >> 8), (byte)fetch, (byte)(fetch >> 8) }, 4000, 5);
                if (resp1 == null)
                {
                    Console.WriteLine("Logger didn't send the eep data (1)");
                    return null;
                }
                if (resp1.Data == null)
                {
                    Console.WriteLine("Logger didn't send the eep data (2)");
                    return null;
                }
                if (resp1.Data.Count == 0)
                {
                    Console.WriteLine("Logger didn't send the eep data (3)");
                    return null;
                }
                data.AddRange(resp1.Data);

            }
            return data.ToArray();
        }

        /// <summary>
        /// Packs bytes into little-endian words, e.g. {0x34, 0x12} becomes 0x1234, and writes them
        /// through the word overload. It expects an even count, since each pass reads data8[c + 1].
        /// </summary>
        private bool WriteEEPROM(ushort startAddress, byte[] data8)
        {
            List<ushort> newData = new List<ushort>();

            for (int c = 0; c < data8.Length; c += 2)
            {
                newData.Add((ushort)(data8[c] + (data8[c + 1] << 8)));
            }

            return WriteEEPROM(startAddress, newData.ToArray());
        }

        /// <summary>
        /// Sends the words in packets of at most 10. Each payload is a 4-byte header (address low,
        /// address high, count low, count high) followed by each word low byte first, and the
        /// address advances by the number of words already sent. For 25 words the packets carry 10,
        /// 10 and 5 words at startAddress, +10 and +20. Only a null reply or null Data counts as
        /// failure, and it stops at that packet.
        /// </summary>
        private bool WriteEEPROM(ushort startAddress, ushort[] data16)
        {
            ushort packetSize = 10;
            for (ushort c = 0x00; c < data16.Length; c += packetSize)
            {
                // Only the final packet shrinks, so changing packetSize here does not disturb the
                // earlier offsets.
                if (packetSize > data16.Length - c)
                    packetSize = (ushort)(data16.Length - c);

                byte[] data = new byte[4 + packetSize * 2];

                //Set the position
                data[0] = (byte)(c + startAddress);
                data[1] = (byte)((c + startAddress) >> 8);
                //Set the size
                data[2] = (byte)packetSize;
                data[3] = (byte)(packetSize >> 8);

                //Set the data
                for (int i = 0; i < packetSize; i++)
                {
                    data[4 + i * 2] = (byte)data16[c + i];
                    data[4 + i * 2 + 1] = (byte)(data16[c + i] >> 8);
                }

                MultiSerialResponse resp = ConnectedHW.CommModule.getCommResponse(LoggerCommands.SdEepWrite, data, 4000, 5);

                if (resp == null)
                {
                    Console.WriteLine("Logger didn't write the eep data (1)");
                    return false;
                }
                if (resp.Data == null)
                {
                    Console.WriteLine("Logger didn't write the eep data (2)");
                    return false;
                }
            }

            return true;
        }

        public enum CalibrationStatus
        {
            PerfectlyCalibrated = 0,
            NotCalibrated = 1,
            MarginallyCalibrated = 2
        }

        /// <summary>
        /// Grades an input range given the voltages that codes 0 and 4095 map to. Full scale is
        /// 10/10^gi: 10, 1 and 0.1 for gi = 0, 1, 2. Reaching past -FS (or +FS) is perfect up to
        /// 30% beyond it, after which it is marginal. Falling short is marginal within 5% and
        /// uncalibrated beyond that. For gi = 0: min -11 is perfect, -13.5 marginal, -9.6 marginal
        /// and -9 uncalibrated. Hitting the bound exactly is perfect.
        /// </summary>
        public static CalibrationStatus CheckADCCalibration(float min, float max, int gi)
        {
            float expectedGainError = (float)(10 / (Math.Pow(10, gi)));
            float expectedGainError_min = -expectedGainError;

            float calibWindow = 30;
            float uncalibWindow = 5;

            CalibrationStatus minResult = CalibrationStatus.PerfectlyCalibrated;
            CalibrationStatus maxResult = CalibrationStatus.PerfectlyCalibrated;

            if (min < expectedGainError_min)
            {
                if (min < expectedGainError_min * (1 + calibWindow / 100f)) minResult = CalibrationStatus.MarginallyCalibrated;
            }
            else if (min > expectedGainError_min)
            {
                if (min > expectedGainError_min * (1 - uncalibWindow / 100f)) minResult = CalibrationStatus.NotCalibrated;
                else minResult = CalibrationStatus.MarginallyCalibrated;
            }

            if (max > expectedGainError)
            {
                if (max > expectedGainError * (1 + calibWindow / 100f)) maxResult = CalibrationStatus.MarginallyCalibrated;
            }
            else if (max < expectedGainError)
            {
                if (max < expectedGainError * (1 - uncalibWindow / 100f)) maxResult = CalibrationStatus.NotCalibrated;
                else maxResult = CalibrationStatus.MarginallyCalibrated;
            }

            // The worse of the two ends decides: any NotCalibrated wins, then any
            // MarginallyCalibrated.
            if (minResult == CalibrationStatus.NotCalibrated || maxResult == CalibrationStatus.NotCalibrated) return CalibrationStatus.NotCalibrated;
            else if (minResult == CalibrationStatus.MarginallyCalibrated || maxResult == CalibrationStatus.MarginallyCalibrated) return CalibrationStatus.MarginallyCalibrated;
            else return CalibrationStatus.PerfectlyCalibrated;
        }

        /// <summary>
        /// Dispatches one normalised command and returns false only for unrecognised text, an
        /// out-of-range test channel or a failed reset. Branches are tested in order, and several
        /// use StartsWith or Contains, so earlier ones shadow later ones: any text containing "id"
        /// goes to the ID branch, and an otherwise unmatched text starting with "h" opens the help
        /// menu built from presetActions.
        /// </summary>
        private bool HandleCom(string com)
        {
            // The "PhysLogger" entry opens a second menu; the other devices go straight to the AVR
            // uploader with a fixed hex path under the application folder, except PhysWatt, which
            // has its own serial upload.
            if (com.ToLower().StartsWith("flash"))
            {
                Console.ReadOption("Choose a device to be flashed",
                    new KeyValuePair<string, Action>("PhysLogger", () => Console.ReadOption("Select an action", new KeyValuePair<string, Action>("Flash bootloader and firmware", () => flashPhysLogger(FlashOption.BootLoader | FlashOption.Firmware)), new KeyValuePair<string, Action>("Flash firmware", () => flashPhysLogger(FlashOption.Firmware)), new KeyValuePair<string, Action>("Flash <V12 firmware", () => flashPhysLogger(FlashOption.FTDIFirmware)))),
                    new KeyValuePair<string, Action>("PhysLoad", () => flashAVR("hardware\\PhysLoad.hex")),
                    new KeyValuePair<string, Action>("PhysHygro", () => flashAVR("hardware\\PhysHygro.hex")),
                    new KeyValuePair<string, Action>("PhysBar", () => flashAVR("hardware\\PhysBar.hex")),
                    new KeyValuePair<string, Action>("PhysDisp", () => flashAVR("hardware\\PhysDisp.hex")),
                    new KeyValuePair<string, Action>("PhysWatt", () => flashPhysWatt())
                );
            }
            else if (com.ToLower() == "reset")
            {
                // begin runs only if HWReset succeeds, and the combined result becomes the
                // command's result.
                return ConnectedHW.HWReset(true) && ConnectedHW.begin(true);
            }
            else if (com.ToLower().StartsWith("emulate"))
            {
                // Emulation choices are stored on PhysLoggerMachine's static lists, so they
                // outlast this console.
                Console.WriteLine("Currently emulating:");
                foreach (string s in JalnoNor.Hardware.PhysLoggerMachine.DevicesToEmulate) Console.WriteLine(s);
                if (JalnoNor.Hardware.PhysLoggerMachine.DevicesToEmulate.Count == 0) Console.WriteLine("None");

                // Each fixed name gets its own action that appends that name to DevicesToEmulate.
                var options = new string[] { "PhysWatt", "SMC", "PhysUI", "PhysCloud" }.Select(op => new KeyValuePair<string, Action>(op, () =>
                {
                    JalnoNor.Hardware.PhysLoggerMachine.DevicesToEmulate.Add(op);
                    Console.WriteLine("Emulating " + op);
                })).ToList();

                // The class ID is read as an int and cast to byte, so values above 255 wrap.
                options.Add(new KeyValuePair<string, Action>("Emulate Class ID", () => JalnoNor.Hardware.PhysLoggerMachine.CIDsToEmulate.Add((byte)Console.ReadInt("Enter the class ID to emulate a generic PhysInstrument", 0))));

                options.Add(new KeyValuePair<string, Action>("Emulate all", () =>
                {
                    JalnoNor.Hardware.PhysLoggerMachine.DevicesToEmulate = options.Select(op => op.Key).ToList();
                }));

                options.Add(new KeyValuePair<string, Action>("Emulate none", () =>
                {
                    JalnoNor.Hardware.PhysLoggerMachine.DevicesToEmulate.Clear();
                }));

                Console.ReadOption("Choose a device to emulate", options.ToArray());
            }
            else if (com.ToLower().Contains("id"))
            {
                // The logger is begun first, so quantity 0 is available. "set id 42" and "set
                // id=42" both split into {"set", "id", "42"}; a missing third token or a
                // non-numeric one prints the hint instead.
                beginPhysLogger();
                if (com.ToLower().StartsWith("set"))
                {
                    try
                    {
                        ConnectedHW.quantities.Qs[0].setPropertyValue("id", int.Parse(com.Split(new char[] { ' ', '=' }, StringSplitOptions.RemoveEmptyEntries)[2]) + "");
                        Console.WriteLine("set ID = " + ConnectedHW.quantities.Qs[0].getPropertyValue("id"));
                    }
                    catch (Exception ex) when (ex is IndexOutOfRangeException || ex is FormatException)
                    {
                        Console.WriteLine("Kindly enter a valid ID");
                    }
                }
                else Console.WriteLine("ID = " + ConnectedHW.quantities.Qs[0].getPropertyValue("id"));
            }
            else if (com.ToLower() == "ver")
            {
                // Reads the firmware version from quantity 0's "ver" property.
                beginPhysLogger();
                Console.WriteLine("Firmware Version = " + ConnectedHW.quantities.Qs[0].getPropertyValue("ver"));
            }
            else if (com.ToLower() == "summary")
            {
                // Virtual loggers and serial instruments whose name lacks "physlogger" print a
                // short answer and stop before any begin or property reads.
                if (ConnectedHW.BaseDevice is VirtualDevice)
                {
                    Console.WriteLine("This command is not supported on a virtual logger");
                    return true;
                }

                if (!((SerialDevice)ConnectedHW.BaseDevice).InstrumentName.ToLower().Contains("physlogger"))
                {
                    Console.WriteLine("Firmware Version = None");
                    return true;
                }

                beginPhysLogger();

                // An empty reply is shown as not supported, both for the version and for the
                // serial number.
                string fwVer = ConnectedHW.quantities.Qs[0].getPropertyValue("ver");

                Console.WriteLine("Firmware Version = " + (fwVer == "" ? "No suppoted" : fwVer));

                string sn = ConnectedHW.quantities.Qs[0].getPropertyValue("id");
                if (ThisSerialDevice is SerialDevice) Console.WriteLine("Com port name = " + ((SerialDevice)ThisSerialDevice).ComPortName);
                else Console.WriteLine("USB device name = {Virtual Device}");
                Console.WriteLine("Mfg. serial number = " + (sn == "" ? "No suppoted" : sn));

                Console.WriteLine("DG44x version = " + ConnectedHW.quantities.Qs[1].getPropertyValue("dg"));

                Console.WriteLine("Calibration Summary:\r\n\r\nInputs:");

                for (int c = 0; c < 4; c++)
                {
                    var calibStatus = CalibrationStatus.PerfectlyCalibrated;

                    float[] gEs = new float[] {
                        (0.0048f),
                        (0.00048f),
                        (0.000048f)
                    };

                    float[] offsets = new float[] {
                        (-2100),
                        (-2100),
                        (-2100)
                    };

                    LoggerTerminalQuantity q = ConnectedHW.quantities.Qs.FindAll(q => (ClassIDs.Defined)q.ClassID == ClassIDs.Defined.ADCInput)[c];

                    // Channels are printed as letters: 0 + 65 is 'A'.
                    Console.Write("Channel " + (char)(c + 65) + ": ");
                    for (int g = 0; g < 3; g++)
                    {
                        // Each gain stores an integer-like offset in cpc and a volts-per-count
                        // slope in cpm, so V = (code + cpc) * cpm.
                        float gainError = float.Parse(q.getPropertyValue("cpc" + g));
                        // "--" is folded to "-" before parsing, so a doubled minus in the stored
                        // slope still parses.
                        float expectedGainError = float.Parse(q.getPropertyValue("cpm" + g).Replace("--", "-"));

                        // The calibrated voltages of codes 0 and 4095 are computed: with cpc =
                        // -2048 and cpm = 0.0049 this gives about -10.04 and 10.03, perfect for
                        // gain 0.
                        float min = (0f + gainError) * expectedGainError;
                        float max = (4095f + gainError) * expectedGainError;

                        // The channel keeps its worst grade across the three gains; once
                        // NotCalibrated is set, a later marginal gain does not lower it.
                        if (CheckADCCalibration(min, max, g) == CalibrationStatus.NotCalibrated) calibStatus = CalibrationStatus.NotCalibrated;
                        else if (CheckADCCalibration(min, max, g) == CalibrationStatus.MarginallyCalibrated && (calibStatus != CalibrationStatus.NotCalibrated)) calibStatus = CalibrationStatus.MarginallyCalibrated;
                    }
                    // C means perfect, c marginal and X not calibrated.
                    Console.WriteLine((calibStatus == CalibrationStatus.PerfectlyCalibrated ? "C" : (calibStatus == CalibrationStatus.MarginallyCalibrated ? "c" : "X")));
                }

                Console.WriteLine("\r\nOutputs:");
                for (int i = 0; i < 2; i++)
                {
                    Console.Write("Channel " + (char)(i + 65) + ": ");

                    LoggerTerminalQuantity q = ConnectedHW.quantities.Qs.FindAll(q => (ClassIDs.Defined)q.ClassID == ClassIDs.Defined.DACOutput)[i];

                    float[] gEs = new float[] {
                        (503),
                        (43),
                        (0.004f)
                    };

                    // Outputs store cpm and cpc, and the check evaluates cpm*x + cpc at x = 0 and
                    // x = 1000.
                    float expectedGainError_exp = float.Parse(q.getPropertyValue("cpm"));
                    float gainError = float.Parse(q.getPropertyValue("cpc"));

                    float expectedGainError_min = -10f;
                    float expectedGainError_max = 10f;

                    float min = 0f * expectedGainError_exp + gainError;
                    float max = 1000f * expectedGainError_exp + gainError;

                    bool somethingsWrong = false;
                    // An output passes only if those ends reach -10 and +10 and neither reaches
                    // 1.2 times them. For example, cpm = 0.021 and cpc = -10.5 give -10.5 and
                    // 10.5, which pass; cpm = 0.02 gives a max of 9.5, which fails.
                    if (min <= expectedGainError_min && max >= expectedGainError_max)
                    {
                        float uncalibWindow = 1.2f;
                        if (min <= expectedGainError_min * uncalibWindow || max >= expectedGainError_max * uncalibWindow) somethingsWrong = true;
                    }
                    else somethingsWrong = true;

                    Console.WriteLine(somethingsWrong ? "X" : "C");
                }
            }
            else if (com.ToLower() == "reset state")
            {
                // The session is cleared before the reset and begin, so the logger restarts with
                // no saved session state.
                ConnectedHW.ClearSession();
                ConnectedHW.HWReset(true);
                ConnectedHW.begin(true);
            }
            else if (com.StartsWith("select q"))
            {
                // This branch matches "select q" case-sensitively, unlike most others. "select q3"
                // parses the text after the first 'q' as 3; non-numeric text prints a hint.
                beginPhysLogger();

                try
                {
                    SelectQ(int.Parse(com.Substring(com.IndexOf("q") + 1)));
                }
                catch (FormatException)
                {
                    Console.WriteLine("Kindly select a valid quantity");
                }
            }
            else if (com.ToLower().StartsWith("eep"))
            {
                // The text after the first space is the EEPROM sub-command; a bare "eep" with no
                // space throws here.
                com = com.Substring(com.IndexOf(" ")).Trim();
                if (com.ToLower().StartsWith("get"))
                {
                    // "get 10:20" reads addresses 10 through 20 (length 11) and "get 5" reads one;
                    // e is inclusive, hence the +1.
                    com = com.Substring(3).Trim();
                    ushort s = 0;
                    ushort e = 0;


                    if (com.Contains(":"))
                    {
                        s = ushort.Parse(com.Substring(0, com.IndexOf(":")));
                        e = ushort.Parse(com.Substring(com.IndexOf(":") + 1));
                    }
                    else
                    {
                        s = ushort.Parse(com);
                        e = s;
                    }

                    byte[] data = ReadEEPROM(s, (ushort)(e - s + 1));

                    if (data == null) return true;

                    for (int c = 0; c < data.Length; c++)
                    {
                        // Output is ten values per row, each row labelled with its first index and
                        // first index + 10, e.g. "  0-10:".
                        if (c % 10 == 0)
                        {
                            Console.Write((c).ToString().PadLeft(3, ' ') + "-" + (c + 10).ToString() + ":\t");
                        }
                        Console.Write(data[c].ToString().PadLeft(3, ' '));
                        if ((c + 1) % 10 == 0)
                            Console.WriteLine("");
                        else Console.Write(", ");
                    }
                }
                else if (com.ToLower().StartsWith("set"))
                {
                    // Syntax is "eep set @<address> <values>", e.g. "eep set @100 1, 2, 3, 4": the
                    // address comes before the next space, and the values are split on commas and
                    // spaces and parsed as bytes.
                    com = com.Substring(com.IndexOf("@") + 1).Trim();
                    ushort address = ushort.Parse(com.Substring(0, com.IndexOf(" ")));
                    com = com.Substring(com.IndexOf(" ")).Trim();

                    var splits = com.Split(new char[] { ',', ' ' }, StringSplitOptions.RemoveEmptyEntries);
                    List<byte> data = splits.Select(sb => byte.Parse(sb)).ToList();

                    // The byte overload pairs the values into little-endian words before writing.
                    WriteEEPROM(address, data.ToArray());

                }
                else if (com.ToLower().StartsWith("test"))
                {
                    // "eep test [n]" reads n units from 0 (150 by default), writes every byte back
                    // incremented (255 wraps to 0 through the byte cast), reads again, compares,
                    // and then restores the original data.
                    com = com.Substring(4).Trim();
                    ushort maxAddress = 150;

                    if (com.Length > 0) maxAddress = ushort.Parse(com);

                    byte[] data = ReadEEPROM(0, maxAddress);

                    if (data == null) return true;

                    // The + 1 is computed as an int and cast back, so each byte changes value and
                    // the wrapped case is still detectable.
                    byte[] data2 = data.Select((byte b) => (byte)(b + 1)).ToArray();

                    WriteEEPROM(0, data2);

                    byte[] data3 = ReadEEPROM(0, maxAddress);

                    if (data3 == null) return true;

                    List<ushort> o = new List<ushort>();
                    for (int c = 0; c < data.Length; c += 2) o.Add((ushort)(data[c] + (data[c + 1] << 8)));

                    List<ushort> n = new List<ushort>();
                    for (int c = 0; c < data3.Length; c += 2) n.Add((ushort)(data3[c] + (data3[c + 1] << 8)));

                    int final = 0;

                    for (int c = 0; c < maxAddress; c++)
                    {
                        // A cell counts as good when both of its bytes came back incremented; the
                        // message shows the old and new word values.
                        if ((byte)(data[c * 2] + 1) != data3[c * 2] || (byte)(data[c * 2 + 1] + 1) != data3[c * 2 + 1])
                        {
                            Console.WriteLine("@" + c + ", page " + (c % 8) + ": could not change " + o[c] + " to " + n[c]);
                        }
                        else final++;
                    }

                    // The original contents are written back whatever the comparison found.
                    WriteEEPROM(0, data);

                    Console.WriteLine("Cells OK " + final + " of " + maxAddress);
                }
                else
                {
                    Console.WriteLine("Unknown EEP operation: " + com);
                }
            }
            else if (com.ToLower().Trim() == "backup")
            {
                // Requires connected hardware whose quantities have been begun, since the firmware
                // version comes from quantity 0.
                if (ConnectedHW == null)
                {
                    Console.WriteLine("You need to connect to a logger first.");
                    return true;
                }

                if (ConnectedHW.quantities.Qs.Count == 0)
                {
                    Console.WriteLine("You need to begin the logger first.");
                    return true;
                }

                // Firmware older than 17 is backed up through properties by BackupCalib; newer
                // firmware is read as a raw EEPROM image and decoded by the EEP_* layout.
                if (int.Parse(ConnectedHW.quantities.Qs[0].getPropertyValue("ver")) < 17)
                    BackupCalib(false);
                else
                {
                    byte[] data = ReadEEPROM(0, (ushort)150);

                    if (data == null) return true;

                    var dt = data.ToList();

                    List<ushort> data16 = new List<ushort>();
                    // Bytes are paired low byte first into words, which makes the EEP_* word
                    // offsets usable as indexes.
                    for (int c = 0; c < dt.Count; c += 2)
                    {
                        data16.Add((ushort)(dt[c] + (dt[c + 1] << 8)));
                    }

                    //Data in the DataSaver format
                    JalnoNor.Wizard.DataSaver data2 = new JalnoNor.Wizard.DataSaver("backup");


                    // Word 0 is the device ID, and word 1 equal to 1 means the DG444 variant.
                    Console.WriteLine("ID = " + data16[EEP_DeviceIDOffset]);
                    Console.WriteLine("has DG444 = " + (data16[EEP_ADCCalibDataBaseOffset] == 1));
                    data2.Args["id"] = data16[EEP_DeviceIDOffset] + "";
                    data2.Args["has dg444"] = (data16[EEP_ADCCalibDataBaseOffset] == 1) + "";

                    JalnoNor.Wizard.DataSaver ADCData = new JalnoNor.Wizard.DataSaver("ADC data");
                    data2.Nodes.Add(ADCData);

                    Console.WriteLine("\r\nADCs");
                    for (int c = 0; c < 4; c++)
                    {
                        Console.WriteLine("\tChannel " + c);
                        JalnoNor.Wizard.DataSaver ch = new JalnoNor.Wizard.DataSaver("Channel " + c);
                        ADCData.Nodes.Add(ch);
                        for (int g = 0; g < 3; g++)
                        {
                            Console.WriteLine("\t\tGain " + g);
                            JalnoNor.Wizard.DataSaver gn = new JalnoNor.Wizard.DataSaver("Gain " + g);
                            ch.Nodes.Add(gn);
                            // Word address of one gain's record: for channel 1, gain 2 it is 1 + 1
                            // + 9 + 6 = 17, so the slope is in words 17 and 18 and the offset in
                            // word 19.
                            int adrs = EEP_ADCCalibDataBaseOffset + 0x1 + (EEP_ADCCalibDataIndividualSize * c) + (g * 3);
                            byte b1 = (byte)data16[adrs];
                            byte b2 = (byte)(data16[adrs] >> 8);
                            byte b3 = (byte)data16[adrs + 1];
                            byte b4 = (byte)(data16[adrs + 1] >> 8);
                            byte b5 = (byte)data16[adrs + 2];
                            byte b6 = (byte)(data16[adrs + 2] >> 8);
                            byte[] singleData = new byte[] { b1, b2, b3, b4, b5, b6 };
                            // The six bytes are rebuilt in little-endian order, and BitConverter
                            // reads them in the machine's byte order: bytes 0 to 3 form the float
                            // slope, and bytes 4 and 5 the signed 16-bit offset, so 0xF800 reads
                            // back as -2048.
                            float m = BitConverter.ToSingle(singleData, 0);
                            short cs = BitConverter.ToInt16(singleData, 4);
                            gn.Args["m"] = m + "";
                            gn.Args["c"] = cs + "";
                            Console.Write("            m = " + m);
                            Console.WriteLine(", c = " + cs);
                        }
                    }

                    JalnoNor.Wizard.DataSaver DACData = new JalnoNor.Wizard.DataSaver("DAC data");
                    data2.Nodes.Add(DACData);
                    Console.WriteLine("\r\nDACs");
                    for (int c = 0; c < 2; c++)
                    {
                        Console.WriteLine("    Channel " + c);
                        JalnoNor.Wizard.DataSaver ch = new JalnoNor.Wizard.DataSaver("Channel " + c);
                        DACData.Nodes.Add(ch);
                        // Output records start at word 38 for channel 0 and 93 for channel 1; four
                        // words hold the float slope and the float offset, followed by 51
                        // linearisation words from adrs + 4.
                        int adrs = (int)(EEP_DACCalibDataBaseOffset + (EEP_DACCalibDataIndividualSize * c));
                        byte b1 = (byte)data16[adrs];
                        byte b2 = (byte)(data16[adrs] >> 8);
                        byte b3 = (byte)data16[adrs + 1];
                        byte b4 = (byte)(data16[adrs + 1] >> 8);
                        byte b5 = (byte)data16[adrs + 2];
                        byte b6 = (byte)(data16[adrs + 2] >> 8);
                        byte b7 = (byte)data16[adrs + 3];
                        byte b8 = (byte)(data16[adrs + 3] >> 8);
                        byte[] singleData = new byte[] { b1, b2, b3, b4, b5, b6, b7, b8 };
                        float m = BitConverter.ToSingle(singleData, 0);
                        float cs = BitConverter.ToSingle(singleData, 4);
                        Console.Write("        m = " + m);
                        Console.WriteLine(", c = " + cs);

                        ushort l1 = (ushort)((BitConverter.GetBytes(m)[0]) + (BitConverter.GetBytes(m)[1] << 8));
                        ushort l2 = (ushort)((BitConverter.GetBytes(m)[2]) + (BitConverter.GetBytes(m)[3] << 8));

                        byte[] sl = BitConverter.GetBytes(m);
                        ch.Args["m"] = m + "";
                        ch.Args["c"] = cs + "";


                        JalnoNor.Wizard.DataSaver ld = new JalnoNor.Wizard.DataSaver("LinearisationData");
                        ch.Nodes.Add(ld);
                        Console.WriteLine("        Linearization Data");
                        // The 51 linearisation words are copied unchanged into entries "L 0" to "L
                        // 50", the same keys restore reads.
                        for (int i = 0; i < 51; i++)
                        {
                            if (i % 10 == 0) Console.Write("\r\n            ");
                            Console.Write(data16[adrs + 4 + i] + ", ");
                            ld.Args["L " + i] = data16[adrs + 4 + i] + "";
                        }
                    }

                    string finalPrint = String.Join("\r\n", data16);
                    Console.WriteLine("");


                    if (Console.AskBool("Do you want to save this data?", "(Y)es", "(N)o", true))
                    {
                        // The file is named by the ID word from the EEPROM image, not by the
                        // property used in BackupCalib.
                        string outPath = Path.Combine(ConnectedHW.SharedResources.GetDataLocationRoot(), "Calibration Data", data16[EEP_DeviceIDOffset] + ".plf");
                        ConnectedHW.SharedResources.ConfirmDirectoryExists(Path.GetDirectoryName(outPath));
                        data2.Save(outPath);
                        Console.WriteLine("Data saved as \"" + Path.GetFileNameWithoutExtension(outPath) + "\"");
                    }
                }
            }
            else if (com.ToLower().Trim() == "restore")
            {
                if (ConnectedHW == null)
                {
                    Console.WriteLine("You need to connect to a logger first.");
                    return true;
                }

                // Firmware older than 16 restores the in-memory snapshot. Newer firmware rebuilds
                // a full 150-word EEPROM image from the saved file and writes it from address 0.
                if (int.Parse(ConnectedHW.quantities.Qs[0].getPropertyValue("ver")) < 16)
                {
                    RestoreCalib();
                }
                else
                {
                    // int.Parse throws if the ID property is not numeric.
                    int id = int.Parse(ConnectedHW.quantities.Qs[0].getPropertyValue("id"));
                    string inPath = Path.Combine(ConnectedHW.SharedResources.GetDataLocationRoot(), "Calibration Data", id + ".plf");

                    if (!File.Exists(inPath))
                    {
                        Console.WriteLine("Calibration backup for " + id + " does not exist");
                        // When the file for the logger's ID is missing, another ID may be entered,
                        // and 0 cancels. Word 0 later receives the ID in use, so restoring another
                        // logger's file also gives this logger that ID.
                        id = Console.ReadInt("Enter an ID manually (0 to cancel)", 0);
                        if (id == 0) return true;
                        inPath = Path.Combine(ConnectedHW.SharedResources.GetDataLocationRoot(), "Calibration Data", id + ".plf");
                        if (!File.Exists(inPath))
                        {
                            Console.WriteLine("Calibration backup for " + id + " does not exist");
                            return true;
                        }
                    }
                    JalnoNor.Wizard.DataSaver data = JalnoNor.Wizard.DataSaver.Read(inPath);

                    // Words not set below stay 0, including the PhysInstrument block at 148.
                    ushort[] data16 = new ushort[150];
                    data16[EEP_DeviceIDOffset] = (ushort)id;
                    // The DG flag is rebuilt from the "has dg444" argument: "True" becomes 1, and
                    // anything bool.Parse accepts as false becomes 0.
                    data16[EEP_ADCCalibDataBaseOffset] = (ushort)(bool.Parse(data.Args["has dg444"]) ? 1 : 0);


                    JalnoNor.Wizard.DataSaver ADCData = data.FindNode("ADC data");

                    Console.WriteLine("ADCs");
                    for (int c = 0; c < 4; c++)
                    {
                        Console.WriteLine("    Channel " + c);
                        JalnoNor.Wizard.DataSaver ch = ADCData.FindNode("Channel " + c);
                        for (int g = 0; g < 3; g++)
                        {
                            Console.WriteLine("        Gain " + g);
                            JalnoNor.Wizard.DataSaver gn = ch.FindNode("Gain " + g);
                            // Uses the same address arithmetic as the backup decoder, so a file
                            // written by "backup" round-trips to the same words.
                            int adrs = (int)(EEP_ADCCalibDataBaseOffset + 0x1 + (EEP_ADCCalibDataIndividualSize * c) + (g * 3));
                            float m = float.Parse(gn.Args["m"]);
                            short cs = short.Parse(gn.Args["c"]);
                            Console.Write("        m = " + m);
                            Console.WriteLine(", c = " + cs);
                            // The float slope is split into two words, low half first, mirroring
                            // the decode in the backup branch.
                            data16[adrs] = (ushort)((BitConverter.GetBytes(m)[0]) + (BitConverter.GetBytes(m)[1] << 8));
                            data16[adrs + 1] = (ushort)((BitConverter.GetBytes(m)[2]) + (BitConverter.GetBytes(m)[3] << 8));
                            // The cast keeps the two's-complement bits: -2048 is stored as 0xF800
                            // and reads back as -2048 through ToInt16.
                            data16[adrs + 2] = (ushort)(cs);
                        }
                    }


                    Console.WriteLine("\r\nDACs");
                    JalnoNor.Wizard.DataSaver DACData = data.FindNode("DAC data");
                    for (int c = 0; c < 2; c++)
                    {
                        Console.WriteLine("    Channel " + c);
                        JalnoNor.Wizard.DataSaver ch = DACData.FindNode("Channel " + c);
                        int adrs = (int)(EEP_DACCalibDataBaseOffset + (EEP_DACCalibDataIndividualSize * c));
                        float m = float.Parse(ch.Args["m"]);
                        float cs = float.Parse(ch.Args["c"]);
                        Console.Write("        m = " + m);
                        Console.WriteLine(", c = " + cs);
                        byte[] bm = BitConverter.GetBytes(m);
                        // The output slope and offset each take two words, low half first, in the
                        // order the backup branch reads them.
                        data16[adrs] = (ushort)((BitConverter.GetBytes(m)[0]) + (BitConverter.GetBytes(m)[1] << 8));
                        data16[adrs + 1] = (ushort)((BitConverter.GetBytes(m)[2]) + (BitConverter.GetBytes(m)[3] << 8));
                        data16[adrs + 2] = (ushort)((BitConverter.GetBytes(cs)[0]) + (BitConverter.GetBytes(cs)[1] << 8));
                        data16[adrs + 3] = (ushort)((BitConverter.GetBytes(cs)[2]) + (BitConverter.GetBytes(cs)[3] << 8));


                        JalnoNor.Wizard.DataSaver ld = ch.FindNode("LinearisationData");
                        Console.WriteLine("        Linearization Data");
                        for (int i = 0; i < 51; i++)
                        {
                            if (i % 10 == 0) Console.Write("\r\n            ");
                            Console.Write(ushort.Parse(ld.Args["L " + i]) + ", ");
                            // Linearisation values must parse as ushort (0 to 65535); a missing
                            // key or an out-of-range value throws.
                            data16[adrs + 4 + i] = ushort.Parse(ld.Args["L " + i]);
                        }
                    }

                    data16[EEP_PhysInstrumentBaseOffset] = (ushort)0x00;
                    string finalPrint = String.Join("\r\n", data16);
                    Console.WriteLine("\r\nWriting data16 to the EEPROM");
                    // The whole image goes out in one call, split into 10-word packets by
                    // WriteEEPROM.
                    WriteEEPROM(0, data16);
                }
            }
            else if (com.ToLower().StartsWith("calib"))
            {
                // Opens the calibration menu. The combined choices clear the cached meter and DG
                // answers so both are asked afresh, calibrate output 1 and then output 0, and stop
                // if either fails. Inputs come last because CalibADC_new uses a DAC output as its
                // stimulus. The fast variant passes the quick flag to all three steps.
                if (ConnectedHW == null)
                {
                    Console.WriteLine("You need to connect to a logger first.");
                    return true;
                }

                Console.ReadOption("Choose a device to calibrate",
                    new KeyValuePair<string, Action>("ADC", () =>
                    {
                        CalibADCMenu();
                    }),
                    new KeyValuePair<string, Action>("DAC", () =>
                    {
                        CalibDACMenu();
                    }),
                    new KeyValuePair<string, Action>("Both ADC and DAC", () =>
                    {
                        DM3068 = null;
                        DGVersion = "";
                        if (!CalibDAC(1)) return;
                        if (!CalibDAC(0)) return;
                        CalibADC_new();
                    }),
                    new KeyValuePair<string, Action>("Both ADC and DAC (Fast)", () =>
                    {
                        DM3068 = null;
                        DGVersion = "";
                        if (!CalibDAC(1, true)) return;
                        if (!CalibDAC(0, true)) return;
                        CalibADC_new(true);
                    }),
                    new KeyValuePair<string, Action>("Dummy ADC and DAC value", () =>
                    {
                        // Writes fixed coefficients to outputs (cp0 to cp2) and inputs (cpc/cpm
                        // per gain) without measuring anything; the inputs' dg comes from the DG
                        // question.
                        beginPhysLogger();
                        Console.Write("Writting dummy calib data");
                        GetDG444();
                        for (int c = 0; c < 2; c++)
                        {
                            // Each output quantity gets the same three constants.
                            LoggerTerminalQuantity q = ConnectedHW.quantities.Qs.FindAll(q => (ClassIDs.Defined)q.ClassID == ClassIDs.Defined.DACOutput)[c];

                            float[] dummySet = new float[] {
                                (504.9497f),
                                (43.4709f),
                                (0.0023f)
                            };

                            for (int cx = 0; cx < 3; cx++)
                            {
                                q.setPropertyValue("cp" + cx, dummySet[cx] + "");
                                Console.Write(".");
                            }
                        }


                        for (int c = 0; c < 4; c++)
                        {
                            float[] egE = new float[] {
                                (0.00486411f),
                                (0.00048583f),
                                (0.0000458026f)
                            };

                            float[] dummySet = new float[] {
                                (-2068),
                                (-2070),
                                (-2098)
                            };

                            LoggerTerminalQuantity q = ConnectedHW.quantities.Qs.FindAll(q => (ClassIDs.Defined)q.ClassID == ClassIDs.Defined.ADCInput)[c];

                            // The cached DG answer is written to every input before its per-gain
                            // values.
                            q.setPropertyValue("dg", DGVersion);


                            for (int g = 0; g < 3; g++)
                            {
                                q.setPropertyValue("cpc" + g, dummySet[g] + "");
                                q.setPropertyValue("cpm" + g, egE[g] + "");
                                Console.Write(".");
                            }
                        }
                    }),
                    new KeyValuePair<string, Action>("PhysLoad", () =>
                    {
                        CalibPhysLoad();
                    }),
                    new KeyValuePair<string, Action>("PhysDisp", () =>
                    {
                        CalibPhysDisp();
                    })
                );
            }
            else if (com.ToLower().StartsWith("tcp server"))
            {
                // Syntax is "tcp server" with port 5959 by default, "tcp server <port>", or "tcp
                // server stop". The text after the first 10 characters, "tcp server", is the
                // argument.
                int port = 5959;

                string c = com.Substring(10).Trim();

                // Stop only raises the flag; the accept thread and the client threads see it on
                // their next 30 ms poll.
                if (c.ToLower() == "stop")
                {
                    StopTCPRequest = true;
                    return true;
                }

                if (c.Length > 0) port = int.Parse(c);

                // Only one server runs at a time; TCPServer is cleared by the accept thread when
                // it stops.
                if (TCPServer != null)
                {
                    Console.WriteLine("Server is already running...");
                    return true;
                }

                TCPServer = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp);
                // Binds to every IPv4 interface on the chosen port.
                TCPServer.Bind(new IPEndPoint(IPAddress.Any, port));
                streamClientMre = new ManualResetEvent(false);

                // The accept loop runs on its own thread so the console keeps reading commands.
                // Each pass issues BeginAccept and waits in 30 ms slices for AcceptCallback's
                // signal, checking the stop flag between slices.
                new Thread(() =>
                {
                    // The listen backlog is 100 pending connections.
                    TCPServer.Listen(100);
                    streamClientMre.Reset();
                    TCPServer.BeginAccept(new AsyncCallback(AcceptCallback), TCPServer);
                    Console.WriteLine("Server started...");
                    while (true)
                    {
                        streamClientMre.Reset();
                        TCPServer.BeginAccept(new AsyncCallback(AcceptCallback), TCPServer);
                        while (!streamClientMre.WaitOne(30))
                        {
                            if (StopTCPRequest)
                            {
                                Console.WriteLine("Server stopped...");
                                TCPServer = null;
                                return;
                            }
                        }
                    }
                }).Start();
            }
            else if (com.ToLower() == "test")
            {
                // Asks inputs or outputs and then a channel; "All" (-1) clears the cached meter
                // and DG answers and tests both outputs or all inputs. A cancelled menu ends the
                // command as handled.
                bool isOutput = false;
                if (!Console.ReadOption("Choose what to test", new KeyValuePair<string, Action>("Inputs", () => isOutput = false), new KeyValuePair<string, Action>("Outputs", () => isOutput = true)))
                    return true;

                int channel = -1;

                List<KeyValuePair<string, Action>> channelActions = new List<KeyValuePair<string, Action>>();

                // Outputs offer two channels and inputs four; the closure copies c to finalI so
                // each entry keeps its own index.
                for (int c = 0; c < (isOutput ? 2 : 4); c++)
                {
                    int finalI = c;
                    channelActions.Add(new KeyValuePair<string, Action>("Channel " + (char)(c + 65), () => channel = finalI));
                }

                channelActions.Add(new KeyValuePair<string, Action>("All", () => channel = -1));

                if (!Console.ReadOption("Select a channel", channelActions.ToArray())) return true;

                if (channel == -1)
                {
                    DM3068 = null;
                    DGVersion = "";
                    float[] y1 = new float[3];
                    if (isOutput)
                    {
                        for (int c = 0; c < 2; c++)
                            TestDAC(c);
                    }
                    else TestADC(-1);
                    return true;
                }

                // Any index other than 0 to 3 reports the command as not handled.
                if (channel < 0 || channel > 3)
                    return false;

                if (isOutput)
                    return TestDAC(channel);

                return TestADC(channel);
            }
            else if (com.ToLower() == "list qs")
            {
                Console.WriteLine("Initializing quantities");

                for (int c = 0; c < ConnectedHW.quantities.Qs.Count; c++)
                {
                    LoggerTerminalQuantity q = ConnectedHW.quantities.Qs[c];
                    // Lists each quantity's index, class ID name, class ID byte and title.
                    Console.WriteLine($"qind = {q.QIndex}, cid = {q.ClassID} ({((byte)q.ClassID).ToString()}), title ({q.Title})");
                }
            }
            else if (com.ToLower() == "self test")
            {
                Console.WriteLine("Initializing...");

                // For each input channel and gain, output 0 sweeps -9.5 to 9.5 V in 0.5 V steps
                // (39 points), and each point's deviation (input reading minus setpoint) feeds a
                // min, a max and a sum.
                beginPhysLogger();

                for (int c = 0; c < 4; c++)
                {
                    LoggerTerminalQuantity dacQ = ConnectedHW.quantities.Qs.FindAll(q => (ClassIDs.Defined)q.ClassID == ClassIDs.Defined.DACOutput)[0];
                    LoggerTerminalQuantity adcQ = ConnectedHW.quantities.Qs.FindAll(q => (ClassIDs.Defined)q.ClassID == ClassIDs.Defined.ADCInput)[c];
                    for (int i = 0; i < 3; i++)
                    {
                        // "sr" selects the gain index 0, 1 or 2 on the input.
                        adcQ.setPropertyValue("sr", i.ToString());

                        float deviationSum = 0f;
                        float min = float.MaxValue;
                        float max = float.MinValue;
                        bool isFirst = true;

                        for (float voltage = -9.5f; voltage <= 9.5f; voltage += 0.5f)
                        {
                            dacQ.setValue(voltage);

                            // The 100 ms pause lets the output settle before the input is read.
                            Thread.Sleep(100);

                            float aRead = adcQ.makeValueNTimes(100, 1);

                            float deviation = aRead - voltage;

                            if (deviation > max) max = deviation;
                            if (deviation < min) min = deviation;

                            // The first point's deviation is left out of the sum.
                            if (!isFirst)
                                deviationSum += deviation;
                            isFirst = false;
                        }

                        Console.Write("Input Channel " + (c + 1) + ", gain " + (Math.Pow(10, i)) + "x: ");
                        Console.Write("DNL:" + (max > 0 ? "+" : "") + max + " " + (min > 0 ? "+" : "") + min + " V");
                        // Dividing by 10^-i multiplies by 10^i, rescaling volts for the gain: at
                        // gain 1 a 0.01 V deviation prints as 0.1.
                        max /= (float)(1 / (Math.Pow(10, i)));
                        min /= (float)(1 / (Math.Pow(10, i)));
                        Console.WriteLine(" (" + (max > 0 ? "+" : "") + max.ToString("F2") + " " + (min > 0 ? "+" : "") + min.ToString("F2") + " FS)");
                        Console.Write("INL: " + deviationSum + " V");
                        deviationSum /= (float)(1 / (Math.Pow(10, i)));
                        Console.WriteLine("INL: " + deviationSum + " FS");
                    }

                    dacQ.setValue(0);
                }
            }
            else if (com.ToLower().StartsWith("h")) Console.ReadOption("Choose a command", presetActions.ToArray());
            else if (com.ToLower() == "stopfire")
            {
                // stopfire and beginfire send the Stop and Start commands directly; the replies
                // are not shown.
                string resp = ConnectedHW.CommModule.getStringResponse(LoggerCommands.Stop, null, 1000, 3);
            }
            else if (com.ToLower() == "beginfire")
            {
                string resp = ConnectedHW.CommModule.getStringResponse(LoggerCommands.Start, null, 1000, 3);
            }
            else if (com.ToLower().StartsWith("testcloud2")) TestCloud2(com);
            else if (com.ToLower().StartsWith("testcloud1")) TestCloud1(com);
            else if (com.ToLower().StartsWith("loggertest3")) Test3(com);
            else if (com.ToLower().StartsWith("loggertest2")) Test2(com);
            else if (com.ToLower().StartsWith("loggertest1")) Test1(com);
            else return false;

            // Every matched branch ends here as handled, except those that returned earlier.
            return true;
        }

        /// <summary>
        /// Lets the user pick a serial device. For a SerialDevice it checks the hex file under the
        /// application folder, waits for a key, closes any open port on the chosen COM port, and
        /// uploads as an Arduino Nano R3 board, echoing uploader progress. Choices that are not
        /// serial devices do nothing.
        /// </summary>
        void flashAVR(string file)
        {
            Console.ReadOption("Select a USB-Serial device to use", AllSerialDevices.Select(d => new KeyValuePair<string, Action>(d.CurrentName + (d.InstrumentName != "" ? " (" + d.InstrumentName + ")" : ""), () =>
            {
                if (d is SerialDevice)
                {
                    SerialDevice selectedDevice = (SerialDevice)d;

                    string execPath = Path.Combine(Application.StartupPath, file);

                    if (File.Exists(execPath))
                    {
                        Console.WriteLine("Flashin the file: " + execPath);
                        // The file's last-write time is shown so the operator can confirm which
                        // build will be flashed.
                        Console.WriteLine("Datestamp: " + File.GetLastWriteTime(execPath).ToString("MMM dd, yyyy, hh:mm:ss"));
                    }
                    else
                    {
                        Console.WriteLine("HEX was not found: " + execPath);
                        return;
                    }
                    Console.WriteLine("Connect the FTDI to Arduino ProMini flash port");
                    Console.WriteLine("Press any key when ready.");
                    Console.ReadKey();

                    Console.WriteLine("Please wait for the process to finish...");

                    // Every known device whose open port matches the chosen COM port is closed
                    // first, since the uploader needs that port.
                    foreach (Device dev in AllSerialDevices)
                    {
                        if (dev is SerialDevice)
                        {
                            SerialDevice device = (SerialDevice)dev;
                            if (device.SerialPort != null)
                            {
                                if (device.SerialPort.PortName == selectedDevice.ComPortName)
                                    if (device.SerialPort.IsOpen)
                                        device.SerialPort.Close();
                            }
                        }
                    }

                    ArduinoSketchUploader.UploaderMain uploader = new ArduinoSketchUploader.UploaderMain();
                    uploader.OnProgressUpdate += (args) => Console.Write(args);
                    uploader.Upload(execPath, ArduinoModel.NanoR3, selectedDevice.ComPortName);
                }
            }
            )).ToArray());
        }

        /// <summary>
        /// Handles one command for the selected quantity and returns false for an unknown command
        /// or a "set" without '='. "get value" reads one value and "get &lt;prop&gt;" any property.
        /// "dep&lt;n&gt;" shows dependency n, while "dep&lt;n&gt;=q&lt;k&gt;" links quantity k and
        /// "dep&lt;n&gt;=&lt;number&gt;" sets a constant.
        /// </summary>
        bool HandleQCom(LoggerTerminalQuantity q, string com)
        {
            if (com.StartsWith("get"))
            {
                if (com.Substring(3).Trim() == "value") Console.WriteLine("Value:" + q.makeValueNTimes(1, 0));
                else Console.WriteLine("Resp:" + q.getPropertyValue(com.Substring(3).Trim()));
            }
            else if (com.StartsWith("dep"))
            {
                // All spaces are removed first, so "dep 0 = q1" becomes "dep0=q1".
                com = com.Replace(" ", "");
                try
                {
                    if (com.Contains("="))
                    {
                        string value = com.Split('=')[1];
                        com = com.Split('=')[0];

                        int index = int.Parse(com.Substring(3));

                        if (value.StartsWith("q"))
                        {
                            try
                            {
                                int valueInt = int.Parse(value.Substring(1));
                                // The linked quantity is looked up in the hardware's list by
                                // index; a bad index is reported as a failure to set the dynamic
                                // dependency.
                                q.setDependency(index, q.HW.quantities.Qs[valueInt]);
                            }
                            catch
                            {
                                Console.WriteLine("Couldn't set dynamic dependency");
                            }
                        }
                        else
                        {
                            try
                            {
                                float valueFloat = float.Parse(value);
                                q.setDependency(index, valueFloat);
                            }
                            catch
                            {
                                Console.WriteLine("Couldn't set constant dependency");
                            }
                        }
                    }
                    else
                    {
                        // Reads which kind of dependency slot n holds and prints the linked index
                        // or the constant from the quantity's caches.
                        int index = int.Parse(com.Substring(3));
                        var type = q.GetDependencyType(index);
                        Console.WriteLine("Type: " + type.ToString());

                        if (type == LoggerTerminalQuantity.DependencyType.Dynamic) Console.WriteLine("Dep Q Ind: " + q.DynamicDependencyCache[index].QIndex);
                        else if (type == LoggerTerminalQuantity.DependencyType.Constant) Console.WriteLine("Value: " + q.ConstantDependencyCache[index]);
                    }
                }
                catch
                {
                    Console.WriteLine("Unsupported dependency command format");
                    Console.WriteLine("    > dep0 = q1");
                    Console.WriteLine("    > dep0 = 123.4");
                }
            }
            else if (com.StartsWith("set"))
            {
                // Syntax is "set prop=value", split at the first '=' only, so the value may
                // contain '='. Spaces beside '=' stay in the name and the value, so "set a = b"
                // sets property "a " to " b".
                if (com.Contains("="))
                {
                    string prop = com.Substring(3).Trim().Split(new char[] { '=' }, 2)[0];
                    string value = com.Substring(3).Trim().Split(new char[] { '=' }, 2)[1];
                    // "value" is special-cased: it is parsed as a float and sent through setValue.
                    if (prop == "value")
                    {
                        Console.WriteLine("Set value:" + float.Parse(value));
                        q.setValue(float.Parse(value));
                    }
                    else
                    {
                        if (q.setPropertyValue(prop, value)) Console.WriteLine("\r\nProperty set");
                        else Console.WriteLine("\r\nSet property failed");
                    }
                }
                else
                {
                    Console.WriteLine("Incorrect command format. Use \"set prop=value\"");
                    return false;
                }
            }
            else return false;

            return true;
        }

        /// <summary>
        /// Most routines call this before touching quantities, so the list is populated and matched
        /// to the logger.
        /// </summary>
        void beginPhysLogger()
        {
            ConnectedHW.begin(false);
        }

        /// <summary>
        /// Runs a program without a window, collects its standard output line by line until the
        /// stream closes, and returns the text; it blocks until the program closes its output.
        /// </summary>
        string GetResponseFromProcess(string fileName, string args)
        {
            Process process = new Process();
            process.StartInfo = new ProcessStartInfo
            {
                FileName = fileName,

                Arguments = args,

                UseShellExecute = false,

                RedirectStandardOutput = true,

                CreateNoWindow = true
            };

            process.Start();

            StringBuilder result = new StringBuilder();
            while (!process.StandardOutput.EndOfStream)
            {
                string line = process.StandardOutput.ReadLine();
                result.AppendLine(line);
            }

            return result.ToString();
        }

        /// <summary>
        /// Runs "dfu-util -l" up to timeout times, about one second apart, and succeeds when the
        /// lower-cased listing mentions the stm32duino bootloader; a dot is printed per failed try.
        /// </summary>
        bool FindDFU(int timeout = 5)
        {
            Console.Write("Searching for a DFU target");

            DateTime start = DateTime.Now;

            do
            {
                if (GetResponseFromProcess("hardware\\stm32tools\\dfu-util.exe", "-l").ToLower().Contains("stm32duino bootloader"))
                {
                    Console.WriteLine("");
                    return true;
                }
                Thread.Sleep(1000);
                Console.Write(".");
                timeout--;

            }
            while (timeout > 0);


            Console.WriteLine("");
            return false;
        }

        /// <summary>
        /// Flashes a binary over USB DFU, escalating if no device is seen: 3 tries, then a software
        /// reset and 8 tries, then a request to replug and 15 tries. Output is echoed live, and the
        /// connected logger is given 10 seconds to re-enumerate. If "finished" is absent from the
        /// output, the upload is repeated with one retry fewer; retries below 1 return false.
        /// </summary>
        bool dfu_uploadSTM32F103(string file, int retries = 5)
        {
            if (retries < 1) return false;

            string execPath = Path.Combine(Application.StartupPath, file);

            if (File.Exists(execPath))
            {
                Console.WriteLine("Updating using the file: " + execPath);
                Console.WriteLine("Datestamp: " + File.GetLastWriteTime(execPath).ToString("MMM dd, yyyy, hh:mm:ss"));
            }
            else
            {
                Console.WriteLine("PhysLogger binary was not found: " + execPath);
            }

            if (!FindDFU(3))
            {
                Console.WriteLine("DFU device NOT found. Resetting the device through software");

                ConnectedHW?.HWReset(false);

                if (!FindDFU(8))
                {
                    Console.WriteLine("DFU device NOT found. Hardware reset might be required. Plug out the USB cable from PhysLogger and plug in again.");
                    if (!FindDFU(15))
                    {
                        Console.WriteLine("PhysLogger USB uploader was not found. Try again later or use the Serial uploader.");
                        return false;
                    }
                }

            }
            Console.WriteLine("Found a DFU device. Flashing now...");

            Process dfu_util = new Process();
            dfu_util.StartInfo = new ProcessStartInfo("hardware\\stm32tools\\dfu-util.exe");
            dfu_util.StartInfo.UseShellExecute = false;
            dfu_util.StartInfo.RedirectStandardOutput = true;
            dfu_util.StartInfo.RedirectStandardError = true;
            dfu_util.StartInfo.CreateNoWindow = true;
            dfu_util.StartInfo.WindowStyle = ProcessWindowStyle.Hidden;

            // Arguments: alt setting 2, USB ID 1EAF:0003, reset after download (-R), and the file
            // to download (-D).
            dfu_util.StartInfo.Arguments = "-a 2 -d 1EAF:0003 -R -D \"" + execPath + "\"";

            dfu_util.Start();
            StringBuilder sb = new StringBuilder();
            // Output is read a character at a time in bursts of at most about 100 ms, so progress
            // text appears as it comes instead of waiting for whole lines.
            while (!dfu_util.StandardOutput.EndOfStream)
            {
                string line = "";
                int chr = dfu_util.StandardOutput.Read();
                DateTime reference = DateTime.Now;
                while (chr >= 0)
                {
                    line += (char)chr;
                    chr = dfu_util.StandardOutput.Read();
                    if ((DateTime.Now - reference).TotalMilliseconds > 100) { if (chr >= 0) line += (char)chr; break; }
                }
                sb.Append(line);
                Console.Write(line);
                System.Threading.Thread.Sleep(30);
            }

            if (ConnectedHW != null)
            {
                // A connected logger that fails to re-enumerate within 10000 ms makes the method
                // return false before the output check.
                if (!((SerialDevice)ConnectedHW.BaseDevice).WaitToReenumerate(10000, true)) return false;

                Console.WriteLine("We need to update this");
            }

            string finalOutput = sb.ToString();

            if (!sb.ToString().Contains("finished"))
            {
                dfu_uploadSTM32F103(file, retries - 1);
            }

            return true;
        }

        /// <summary>
        /// Flashes an STM32 binary through the serial bootloader script. It asks the user to enter
        /// the bootloader with BOOT0 and reset, closes the connected logger's port if it is open,
        /// draws a progress bar from the script's output, and reopens the port afterwards. It
        /// returns true only once a non-progress line follows the progress lines.
        /// </summary>
        bool serial_uploadSTM32F103(string file, string port = null)
        {
            // With no port given, the connected logger's COM port is used.
            if (port == null) port = ((SerialDevice)ConnectedHW.BaseDevice).ComPortName;

            bool done = false;

            string execPath = Path.Combine(Application.StartupPath, file);

            if (File.Exists(execPath))
            {
                Console.WriteLine("Updating using the file: " + execPath);
                Console.WriteLine("Datestamp: " + File.GetLastWriteTime(execPath).ToString("MMM dd, yyyy, hh:mm:ss"));
            }
            else
            {
                Console.WriteLine("PhysLogger binary was not found: " + execPath);
            }

            Console.WriteLine("Hold BOOT0 and presss Reset once. Release both both of the buttons afterwards and press anykey on the keyboard when done...");
            Console.ReadKey();

            Process dfu_util = new Process();
            dfu_util.StartInfo = new ProcessStartInfo("hardware\\stm32tools\\serial_upload.bat");
            dfu_util.StartInfo.UseShellExecute = false;
            dfu_util.StartInfo.RedirectStandardOutput = true;
            dfu_util.StartInfo.RedirectStandardError = true;
            dfu_util.StartInfo.CreateNoWindow = true;
            dfu_util.StartInfo.WindowStyle = ProcessWindowStyle.Hidden;

            // The script receives the port and the quoted file path.
            dfu_util.StartInfo.Arguments = port + " \"" + execPath + "\"";

            bool wasOpen = false;

            if (ConnectedHW != null)
            {
                if (((SerialDevice)ConnectedHW.BaseDevice).SerialPort.IsOpen)
                {
                    ((SerialDevice)ConnectedHW.BaseDevice).SerialPort.Close();
                    wasOpen = true;
                }
            }

            string finalOutput = null;

            dfu_util.Start();


            int progress = -1;
            while (!dfu_util.StandardOutput.EndOfStream)
            {
                dfu_util.StandardOutput.BaseStream.Flush();
                string l = dfu_util.StandardOutput.ReadLine();

                if (l == null) l = "";

                // Progress lines carry the percentage as the fourth space-separated token, e.g.
                // "(45.5%)". Stripping the brackets and the sign gives 45.5, and halving it gives
                // 22, so the bar is drawn up to 22 '#' marks of 50.
                if (l.StartsWith("Wrote address "))
                {
                    if (progress < 0)
                    {
                        // The first progress line also starts a thread that waits on the console's
                        // ReadLine.
                        new Thread(() =>
                        {
                            Console.ReadLine(null);
                        }).Start();

                        System.Threading.Thread.Sleep(30);

                        Console.Write("[");
                        progress = 0;
                    }
                    int prog = (int)(float.Parse(l.Split(' ')[3].Replace("(", "").Replace("%", "").Replace(")", "")) / 2f);
                    while (prog > progress)
                    {
                        Console.Write("#");
                        progress++;
                    }
                }
                else if (progress >= 0)
                {
                    // The first ordinary line after progress closes the bar and marks the upload
                    // done.
                    Console.Write("]");
                    done = true;
                }
                else Console.WriteLine(l);
            }

            dfu_util.WaitForExit();

            // A non-zero exit code is reported with the code.
            if (dfu_util.ExitCode != 0)
            {
                StringBuilder sb = new StringBuilder();

                if (!string.IsNullOrEmpty(finalOutput))
                {
                    sb.AppendLine(finalOutput);
                }
                Console.WriteLine("\r\nThe process finished with exit code = " + dfu_util.ExitCode + ": " + (sb) + "");
                Console.WriteLine("\r\nThe upload process has finished.");
            }

            // The port is reopened only if this method closed it.
            if (wasOpen) ((SerialDevice)ConnectedHW.BaseDevice).SerialPort.Open();

            return done;
        }

        /// <summary>
        /// Lists the non-virtual serial devices and uploads the PhysWatt binary over the serial
        /// bootloader to the one chosen; cancelling the menu returns without flashing.
        /// </summary>
        void flashPhysWatt()
        {
            bool success = false;

            string port = "";

            Console.WriteLine("Select the FTDI serial port: ");

            // Entries are keyed by their display label, so two devices with the same label keep
            // only the later action.
            Dictionary<string, Action> allDeviceActions = new Dictionary<string, Action>();

            foreach (var device in AllSerialDevices)
            {
                if (device is VirtualDevice)
                {
                    continue;
                }
                else
                {
                    var sDevice = (SerialDevice)device;
                    string consoleString = (sDevice.ComPortName == port) ? "[Console] " : "";
                    consoleString += device.CurrentName;
                    if (sDevice.InstrumentName != sDevice.CurrentName && sDevice.InstrumentName != "") consoleString += " (" + sDevice.InstrumentName + ")";
                    // Each action records the chosen device's COM port in the local port variable,
                    // which the upload then uses.
                    allDeviceActions[consoleString] = () =>
                    {
                        port = sDevice.ComPortName;
                    };
                }
            }

            //Set the resp device to one from user selection
            if (!Console.ReadOption("Select a USB-Serial device to use", allDeviceActions.ToArray())) return;

            //Upload new firmware to the PhysWatt
            success = serial_uploadSTM32F103("hardware\\PhysWatt.bin", port);

            if (!success)
            {
                Console.WriteLine("The upload process has failed. Kindly try again...");
            }
        }

        /// <summary>
        /// Three paths. FTDIFirmware uploads the FTDI build over serial to the connected logger.
        /// BootLoader first writes the bootloader to a chosen serial port, then Firmware writes the
        /// main build over DFU. Firmware alone goes straight to DFU. Virtual loggers are refused,
        /// and OnFlashCompleted is raised only on overall success.
        /// </summary>
        bool flashPhysLogger(FlashOption flashOption)
        {
            bool success = false;

            if (flashOption.HasFlag(FlashOption.FTDIFirmware))
            {
                if (ConnectedHW.BaseDevice is VirtualDevice)
                {
                    Console.WriteLine("You don't need to flash a virtual PhysLogger");
                    return false;
                }

                success = serial_uploadSTM32F103("hardware\\PhysLoggerG2FT.bin");
            }
            else
            {
                if (flashOption.HasFlag(FlashOption.BootLoader))
                {
                    if (ConnectedHW != null)
                    {
                        if (ConnectedHW.BaseDevice is VirtualDevice)
                        {
                            Console.WriteLine("You don't need to flash a virtual PhysLogger");
                            return false;
                        }
                    }

                    //Ask the port to upload to...
                    string port = "";

                    // The connected logger's port is recorded so its entry is marked "[Console]"
                    // in the list.
                    if (ConnectedHW != null) port = ((SerialDevice)ConnectedHW.BaseDevice).ComPortName;

                    Console.WriteLine("Select the FTDI serial port: ");

                    Dictionary<string, Action> allDeviceActions = new Dictionary<string, Action>();

                    foreach (var device in AllSerialDevices)
                    {
                        if (device is VirtualDevice)
                        {
                            continue;
                        }
                        else
                        {
                            var sDevice = (SerialDevice)device;
                            string consoleString = (sDevice.ComPortName == port) ? "[Console] " : "";
                            consoleString += device.CurrentName;
                            if (sDevice.InstrumentName != sDevice.CurrentName && sDevice.InstrumentName != "") consoleString += " (" + sDevice.InstrumentName + ")";
                            allDeviceActions[consoleString] = () =>
                            {
                                port = sDevice.ComPortName;
                            };
                        }
                    }

                    //Set the resp device to one from user selection
                    if (!Console.ReadOption("Select a USB-Serial device to use", allDeviceActions.ToArray())) return false;


                    success = serial_uploadSTM32F103("hardware\\naze32_boot20.bin", port);
                }
                else success = true;

                // Firmware runs only if the earlier step succeeded; without the Firmware flag the
                // result is set to failure.
                if (flashOption.HasFlag(FlashOption.Firmware) & success)
                    success = dfu_uploadSTM32F103("hardware\\PhysLoggerG2.bin");
                else success = false;
            }

            if (!success)
            {
                Console.WriteLine("The upload process has failed. Kindly try again...");
            }
            else
            {
                OnFlashCompleted?.Invoke(this, new EventArgs());
            }

            return success;
        }

        /// <summary>
        /// Flag values are distinct bits, so they combine: BootLoader | Firmware is 3.
        /// </summary>
        enum FlashOption
        {
            BootLoader = 0x01,
            Firmware = 0x02,
            FTDIFirmware = 0x04
        }

        /// <summary>
        /// Prints a C/X grid per gain for all four inputs (chi &lt; 0) or one input. It reads the
        /// slope and offset from quantities at positions 1 + channel, not by searching class IDs. A
        /// gain passes when codes 0 and 4095 reach the ±full scale and neither goes 1.2 times
        /// beyond it.
        /// </summary>
        void PrintADCParametersError(int chi)
        {
            if (chi < 0)
            {
                beginPhysLogger();

                Console.WriteLine("Reading calibration data");

                List<float[]> ms = new List<float[]>();
                List<float[]> cs = new List<float[]>();
                for (int c = 0; c < 4; c++)
                {
                    float[] m = new float[3];
                    float[] cc = new float[3];
                    for (int g = 0; g < 3; g++)
                    {
                        Console.Write(".");
                        m[g] = float.Parse(ConnectedHW.quantities.Qs[1 + c].getPropertyValue("cpm" + g));
                        Console.Write(".");
                        cc[g] = float.Parse(ConnectedHW.quantities.Qs[1 + c].getPropertyValue("cpc" + g));
                    }
                    ms.Add(m);
                    cs.Add(cc);
                }

                Console.WriteLine("\nG0  G1  G2");
                for (int c = 0; c < 4; c++)
                {
                    for (int g = 0; g < 3; g++)
                    {
                        float expectedGainError = (float)(10 / (Math.Pow(10, g)));
                        float expectedGainError_min = -expectedGainError;

                        float gainError = cs[c][g];
                        float expectedGainError_exp = ms[c][g];

                        float min = (0f + gainError) * expectedGainError_exp;
                        float max = (4095f + gainError) * expectedGainError_exp;

                        // For example, at gain 1 (full scale 1 V), cpm = 0.00049 and cpc = -2048
                        // give -1.0035 and 1.0030, inside the 1.2 V limit, so it prints C.
                        if (min <= expectedGainError_min && max >= expectedGainError)
                        {
                            double uncalibWindow = 1.2;

                            if (min <= expectedGainError_min * uncalibWindow || max >= expectedGainError * uncalibWindow) Console.Write("X   "); else Console.Write("C   ");
                        }
                        else Console.Write("X   ");
                    }
                    Console.WriteLine("");
                }
            }
            else
            {
                beginPhysLogger();

                Console.WriteLine("Reading calibration data");

                float[] m = new float[3];
                float[] cc = new float[3];
                for (int g = 0; g < 3; g++)
                {
                    Console.Write(".");
                    m[g] = float.Parse(ConnectedHW.quantities.Qs[1 + chi].getPropertyValue("cpm" + g));
                    Console.Write(".");
                    cc[g] = float.Parse(ConnectedHW.quantities.Qs[1 + chi].getPropertyValue("cpc" + g));
                }

                Console.WriteLine("\nG0  G1  G2");
                for (int g = 0; g < 3; g++)
                {
                    float expectedGainError = (float)(10 / (Math.Pow(10, g)));
                    float expectedGainError_min = -expectedGainError;

                    float gainError = cc[g];
                    float expectedGainError_exp = m[g];

                    float min = (0f + gainError) * expectedGainError_exp;
                    float max = (4095f + gainError) * expectedGainError_exp;

                    if (min <= expectedGainError_min && max >= expectedGainError)
                    {
                        double uncalibWindow = 1.2;

                        if (min <= expectedGainError_min * uncalibWindow || max >= expectedGainError * uncalibWindow) Console.Write("X   "); else Console.Write("C   ");
                    }
                    else Console.Write("X   ");
                }
            }
        }

        /// <summary>
        /// Calibrates one output. After the meter and DG questions, the user sets the calibration
        /// switch and the logger runs its own linearisation. The channel's mapping is then reset to
        /// identity, raw setpoints are written, and the measured volts are fitted. The line raw = c
        /// + m*V is stored as cpc and cpm. Returns false if the linearisation gets no reply or
        /// fails, or if a meter is wanted but missing.
        /// </summary>
        bool CalibDAC(int chi, bool forceQuickCalib = false)
        {
            beginPhysLogger();

            if (!GetDM3068(false)) return false;

            GetDG444();

            Console.Write("\r\nCalibrating analog output ");
            Console.WriteLine(((char)(chi + 65)).ToString());
            Console.WriteLine("");

            beginPhysLogger();

            List<LoggerTerminalQuantity> DACOutputs = ConnectedHW.quantities.Qs.FindAll(q => (ClassIDs.Defined)q.ClassID == ClassIDs.Defined.DACOutput);

            LoggerTerminalQuantity q = DACOutputs[chi];

            Console.WriteLine("Switch the calibration switch to " + (char)(chi + 65) + ".");
            Console.WriteLine("Press any key when ready...");
            Console.ReadKey();
            Console.WriteLine("Running V13 DAC linearization algorithm. This may take a while...");

            // The payload is the channel index and a flag byte from GetDG444's return value; 15000
            // is passed for the long on-logger run.
            string resp = ConnectedHW.CommModule.getStringResponse(LoggerCommands.DacLinearize, new byte[] { (byte)chi, (byte)(GetDG444() ? 0x00 : 0x01) }, 15000, 1);
            // A null reply and a "res" other than "1" are reported separately; the second shows
            // the logger's "res" and "msg" arguments.
            if (resp == null)
            {
                Console.WriteLine("No response received. Are you sure the logger is on firmware 12+?");
                return false;
            }
            else if (CommModule.GetArg(resp, "res") != "1")
            {
                Console.WriteLine("Calibration failed. Result = [" + CommModule.GetArg(resp, "res") + "], Message = [" + CommModule.GetArg(resp, "msg") + "]");
                return false;
            }

            // The quantity is disabled and set to cpc = 0, cpm = 1, so setValue passes raw
            // setpoints while measuring.
            q.IsEnabled = false;
            Console.WriteLine("Preparing the channel for calibration");
            q.setPropertyValue("cpc", "0");
            q.setPropertyValue("cpm", "1");

            // Five raw setpoints, or only the two ends in quick mode; at least two are needed for
            // the degree-1 fit.
            double[] Y = new double[] { 180, 450, 500, 550, 900 };
            if (forceQuickCalib)
            {
                Y = new double[] { 180, 900 };
            }
            double[] X = new double[Y.Length];
            for (int i = 0; i < Y.Length; i++)
            {
                q.setValue((int)Y[i]);
                X[i] = ReadFromUserOrDM3068("Measure output in volts", 0f);
            }
            // Least squares fits raw setpoint against measured volts; MathNet returns the
            // coefficients lowest order first. If 180 measures -6 V and 900 measures 6 V, then m =
            // 720/12 = 60 and c = 540.
            var resultPoly = Fit.Polynomial(X, Y, 1, DirectRegressionMethod.QR);
            double c = resultPoly[0];
            double m = resultPoly[1];

            q.setPropertyValue("cpc", ((float)c) + "");
            q.setPropertyValue("cpm", ((float)m) + "");


            Console.Write("PWMOut(V) = ");
            Console.Write(c, 4);
            Console.Write(" + ");
            Console.Write(m, 4);
            Console.WriteLine("*V");

            q.setValue(0);

            // Without a meter the user may test, recalibrate or continue.
            if (DM3068 == null)
            {
                Console.ReadOption("Choose an option", new KeyValuePair<string, Action>("Test output", () => TestDAC(chi)), new KeyValuePair<string, Action>("Recalibrate", () => CalibDAC(chi)), new KeyValuePair<string, Action>("Continue", () =>
                { }));
            }

            Console.WriteLine(string.Concat((char)(chi + 65), "o calibration done."));
            return true;
        }

        /// <summary>
        /// Older output calibration: measures two setpoints, then solves a quadratic raw = c2 +
        /// c1*V + c0*V² through an explicit 3x3 inverse made of cofactors divided by the
        /// determinant. It stores the constant, linear and squared terms as cp0, cp1 and cp2.
        /// </summary>
        bool CalibDAC_Old(int chi)
        {
            Console.Write("\r\nCalibrating analog output ");
            Console.WriteLine(((char)(chi + 65)).ToString());

            if (DM3068 != null)
            {
                Console.Write("\nKindly attach the +ive terminal of DM3068 to the output channel " + (char)(chi + 65) + "(Pin " + (char)(chi + 51) + ") and press any key when ready...");
                Console.ReadKey();
            }

            float[] Ys = new float[] { 496, 900 };
            float[][] Xs = new float[][] { new float[2], new float[2] };

            beginPhysLogger();

            List<LoggerTerminalQuantity> DACOutputs = ConnectedHW.quantities.Qs.FindAll(q => (ClassIDs.Defined)q.ClassID == ClassIDs.Defined.DACOutput);

            LoggerTerminalQuantity q = DACOutputs[chi];

            Console.WriteLine("Preparing the channel for calibration");
            q.setPropertyValue("cpc", "0");
            q.setPropertyValue("cpm", "1");

            // Uses the row of Xs matching the channel index.
            float[] x = Xs[chi];

            for (int c = 0; c < 2; c++)
            {
                q.setValue((int)Ys[c]);

                Thread.Sleep(200);

                x[c] = ReadFromUserOrDM3068("Measure output in volts", 0f);

                // Leaving a prompt through its exit request ends the calibration without writing
                // coefficients.
                if (Console.ReadValueWantedToExit) return true;
            }

            //Step 2. Solve the original calibration
            float[][] mat = new float[][] { new float[] { x[0] * x[0], x[0], 1 }, new float[] { x[1] * x[1], x[1], 1 }, new float[] { x[2] * x[2], x[2], 1 } };
            // Determinant by expansion along the first row of the [V², V, 1] matrix.
            double det = mat[0][0] * (mat[1][1] * mat[2][2] - mat[2][1] * mat[1][2]) - mat[0][1] * (mat[1][0] * mat[2][2] - mat[1][2] * mat[2][0]) + mat[0][2] * (mat[1][0] * mat[2][1] - mat[1][1] * mat[2][0]);

            var i = 1 / det;
            double[][] inv = new double[][] { new double[3], new double[3], new double[3] };
            inv[0][0] = (mat[1][1] * mat[2][2] - mat[2][1] * mat[1][2]) * i;
            inv[0][1] = (mat[0][2] * mat[2][1] - mat[0][1] * mat[2][2]) * i;
            inv[0][2] = (mat[0][1] * mat[1][2] - mat[0][2] * mat[1][1]) * i;
            inv[1][0] = (mat[1][2] * mat[2][0] - mat[1][0] * mat[2][2]) * i;
            inv[1][1] = (mat[0][0] * mat[2][2] - mat[0][2] * mat[2][0]) * i;
            inv[1][2] = (mat[1][0] * mat[0][2] - mat[0][0] * mat[1][2]) * i;
            inv[2][0] = (mat[1][0] * mat[2][1] - mat[2][0] * mat[1][1]) * i;
            inv[2][1] = (mat[2][0] * mat[0][1] - mat[0][0] * mat[2][1]) * i;
            inv[2][2] = (mat[0][0] * mat[1][1] - mat[1][0] * mat[0][1]) * i;



            // Multiplying the inverse by the setpoints gives the squared, linear and constant
            // coefficients in that order.
            double c0 = Ys[0] * inv[0][0] + Ys[1] * inv[0][1] + Ys[2] * inv[0][2];
            double c1 = Ys[0] * inv[1][0] + Ys[1] * inv[1][1] + Ys[2] * inv[1][2];
            double c2 = Ys[0] * inv[2][0] + Ys[1] * inv[2][1] + Ys[2] * inv[2][2];

            q.setPropertyValue("cp0", ((float)c2) + "");
            q.setPropertyValue("cp1", ((float)c1) + "");
            q.setPropertyValue("cp2", ((float)c0) + "");

            Console.Write("PWMOut(V) = ");
            Console.Write(c2, 4);
            Console.Write(" + ");
            Console.Write(c1, 4);
            Console.Write("*V + ");
            Console.Write(c0, 4);
            Console.WriteLine("*V^2");

            q.setValue(0);

            if (DM3068 == null)
            {
                Console.ReadOption("Choose an option", new KeyValuePair<string, Action>("Test output", () => TestDAC(chi)), new KeyValuePair<string, Action>("Recalibrate", () => CalibDAC(chi)), new KeyValuePair<string, Action>("Continue", () =>
                { }));
            }

            return true;
        }

        /// <summary>
        /// Repeatedly asks for a voltage and sets output chi to it, reading the meter back after
        /// 500 ms when one is set. Entering the default 100 or leaving the prompt ends the test,
        /// and the output is returned to 0 on the normal exit.
        /// </summary>
        bool ManualDACTest(int chi)
        {
            beginPhysLogger();
            List<LoggerTerminalQuantity> DACOutputs = ConnectedHW.quantities.Qs.FindAll(q => (ClassIDs.Defined)q.ClassID == ClassIDs.Defined.DACOutput);

            LoggerTerminalQuantity q = DACOutputs[chi];

            float voltage = 0;

            Console.Write("pwm = ");
            Console.Write(q.getPropertyValue("cpm") + " * v +");
            Console.WriteLine(q.getPropertyValue("cpc"));

            while (voltage <= 10000f && voltage >= -10f)
            {
                float v2 = Console.ReadFloat("Enter a test voltage in [-10, 10] V", 100f, null);

                if (Console.ReadValueWantedToExit) return true;
                if (v2 == 100f)
                {
                    break;
                }
                voltage = v2;

                q.setValue(voltage);

                if (DM3068 != null)
                {
                    Thread.Sleep(500);
                    Console.WriteLine("DM3068: " + ReadFromDM3068() + " V");
                }
            }

            q.setValue(0);
            return true;
        }

        /// <summary>
        /// Sweeps output chi from -10 to 10 V in 0.1 V steps with the meter reading each point.
        /// Each point's error (meter minus setpoint) is recorded as DNL, and a running INL is
        /// shifted by the first point's error. The arrays are rewritten to "Output&lt;letter&gt;
        /// INL-DNL.txt" in the working directory after every point, so an interrupted run leaves
        /// data behind.
        /// </summary>
        bool DACINL(int chi)
        {
            if (!GetDM3068(false)) return false;

            beginPhysLogger();
            List<LoggerTerminalQuantity> DACOutputs = ConnectedHW.quantities.Qs.FindAll(q => (ClassIDs.Defined)q.ClassID == ClassIDs.Defined.DACOutput);

            LoggerTerminalQuantity q = DACOutputs[chi];

            // Prints the stored cp0 to cp2 coefficients as a quadratic.
            Console.Write("pwm = ");
            Console.Write(q.getPropertyValue("cp0"));
            Console.Write(" + ");
            Console.Write(q.getPropertyValue("cp1") + " * v");
            Console.Write(" + ");
            Console.WriteLine(q.getPropertyValue("cp2") + " * v^2");


            var x = new List<float>();
            var y = new List<float>();
            var INL = new List<float>();
            var DNL = new List<float>();

            float curINL = 0;
            float prevDnl = 0;

            for (float voltage = -10f; voltage <= 10f; voltage += 0.1f)
            {
                q.setValue(voltage);
                Thread.Sleep(500);
                float dm3068 = ReadFromDM3068(0, true);
                float dnl = dm3068 - voltage;
                curINL += dnl;

                // prevDnl is taken as minus the first error and added at every step. Errors of
                // 0.02 then 0.03 give INL values of 0 and 0.01.
                if (INL.Count == 0) prevDnl = -dnl;
                curINL += prevDnl;

                Console.Write("X = " + voltage);
                Console.Write(", Y = " + dm3068);
                Console.Write(", INL = " + curINL);
                Console.WriteLine(", DNL = " + dnl);

                x.Add(voltage);
                y.Add(dm3068);
                INL.Add(curINL);
                DNL.Add(dnl);

                File.WriteAllText("Output" + (char)(chi + 65) + " INL-DNL.txt", "X = [" + String.Join(", ", x) + "];\r\n" +
                                                                                  "Y = [" + String.Join(", ", y) + "];\r\n" +
                                                                                  "INL = [" + String.Join(", ", INL) + "];\r\n" +
                                                                                  "DNL = [" + String.Join(", ", DNL) + "];");

                if (Console.SomeKeyIsDown)
                {
                }
            }

            return true;
        }

        /// <summary>
        /// Creates a new Generator quantity whose frequency, amplitude and offset (defaults 10, 800
        /// and 100) are constant dependencies, links it as dependency 0 of output chi, enables the
        /// output, and waits for a key.
        /// </summary>
        bool DACSawTooth(int chi)
        {
            beginPhysLogger();
            List<LoggerTerminalQuantity> DACOutputs = ConnectedHW.quantities.Qs.FindAll(q => (ClassIDs.Defined)q.ClassID == ClassIDs.Defined.DACOutput);

            LoggerTerminalQuantity q = DACOutputs[chi];

            LoggerTerminalQuantity gen = ConnectedHW.MakeNewQuantity(ClassIDs.Defined.Generator, false);

            gen.setDependency(0, Console.ReadFloat("Frequency", 10f, null));
            gen.setDependency(1, Console.ReadFloat("Amplitude", 800f, null));
            gen.setDependency(2, Console.ReadFloat("Offset", 100f, null));

            q.setDependency(0, gen);
            q.IsEnabled = true;
            q.setDependency(0, 0f);

            Console.Write("Press any key to clear and return");
            Console.ReadKey();
            return true;
        }

        /// <summary>
        /// Returns false if the menu is cancelled; otherwise it returns the chosen test's result.
        /// </summary>
        bool TestDAC(int chi)
        {
            bool resp = false;
            if (!Console.ReadOption("Choose an option",
                new KeyValuePair<string, Action>("Test Points", () =>
                {
                    resp = ManualDACTest(chi);
                }),
                new KeyValuePair<string, Action>("INL/DNL", () =>
                {
                    resp = DACINL(chi);
                }),
                new KeyValuePair<string, Action>("Saw Tooth", () =>
                {
                    resp = DACSawTooth(chi);
                })
                )) return false;
            return resp;
        }

        /// <summary>
        /// Reads one voltage from the meter source. Without a meter the user is asked. A serial
        /// reader has its COM port opened at 9600 on each call and is polled every 30 ms. Readings
        /// that parse are skipped extraReadingswaitForReadings times (default 3, so the fourth is
        /// returned), and the twelfth unparseable reply throws. An ArduinoReader-based reader waits
        /// 2 seconds and reads its quantity once. discrete suppresses the echo.
        /// </summary>
        float ReadFromDM3068(int extraReadingswaitForReadings = 3, bool discrete = false)
        {
            if (DM3068 == null) return ReadFromUserOrDM3068("Read voltage", 0f);
            else if (DM3068 is JalnoNor.Hardware.Serial_DM3608Reader)
            {
                var _device = (SerialDevice)((JalnoNor.Hardware.Serial_DM3608Reader)DM3068).Device;

                SerialPortW serPort = new SerialPortW(_device.ComPortName, 9600);
                serPort.Open();

                int timesCalled = 0;
                int extraReadingswaitForReadingsCurrent = 0;
                while (true)
                {
                    Thread.Sleep(30);
                    string resp = serPort.ReadExisting();
                    if (string.IsNullOrEmpty(resp)) continue;
                    try
                    {
                        float out3068 = float.Parse(resp.Trim());
                        // With 1, the first parsed value is dropped and the second returned; with
                        // 0, the first is returned.
                        if (extraReadingswaitForReadingsCurrent++ < extraReadingswaitForReadings) continue;
                        if (!discrete) Console.WriteLine(out3068, 4);
                        serPort.Close();
                        return out3068;
                    }
                    catch
                    {
                        if (timesCalled++ > 10) throw new Exception("Too many retiries");
                    }
                }
            }
            else
            {
                // The 2-second wait comes before the reading is taken.
                Thread.Sleep(2000);
                //Get the voltage from the resp probe
                float out3068 = ((JalnoNor.Hardware.PhysInstrument_DM3608Reader)DM3068).Quantity.makeValueNTimes(1, 1);
                if (!discrete) Console.WriteLine(out3068, 4);
                return out3068;
            }
        }

        /// <summary>
        /// Clears the exit flag, then either waits 1 second and reads the meter or asks the user
        /// with a default. Any exception from the meter read makes it retry by calling itself, with
        /// no limit on retries.
        /// </summary>
        float ReadFromUserOrDM3068(string message, float defaultValue)
        {
            Console.ReadValueWantedToExit = false;

            if (DM3068 != null)
            {
                Thread.Sleep(1000);
                try
                {
                    Console.Write(message + ": ");
                    return ReadFromDM3068();
                }
                catch
                {
                    return ReadFromUserOrDM3068(message, defaultValue);
                }
            }
            else return Console.ReadFloat(message, defaultValue, null);
        }

        /// <summary>
        /// Calibrates all four inputs at once, using the first DAC output as the stimulus and the
        /// meter reading as the true voltage for every input. Inputs are reset to identity (cpc 0,
        /// cpm 1), so they return raw codes. For each gain, a few setpoints are read by the meter
        /// and by all inputs. A line volts = c + m*code is fitted per channel and stored as cpc =
        /// round(c/m) and cpm = m.
        /// </summary>
        bool CalibADC_new(bool forceQuickCalib = false)
        {
            //We need the DG444 version and if its available, the DM3068
            GetDG444();

            if (!GetDM3068(false)) return false;

            Console.Write("\r\nCalibrating analog inputs ");
            Console.WriteLine("Preparing for calibration");
            beginPhysLogger();
            // Find returns the first DACOutput in list order; that output drives the inputs'
            // stimulus here.
            LoggerTerminalQuantity generator = ConnectedHW.quantities.Qs.Find(q => (ClassIDs.Defined)q.ClassID == ClassIDs.Defined.DACOutput);

            Console.Write("Resetting previous calibration data");
            // Every input also receives the cached DG version.
            foreach (LoggerTerminalQuantity a in ConnectedHW.quantities.Qs.FindAll(q => (ClassIDs.Defined)q.ClassID == ClassIDs.Defined.ADCInput))
            {
                a.setPropertyValue("dg", DGVersion);
                for (int g = 0; g < 3; g++)
                {
                    a.setPropertyValue("cpc" + g, "0");
                    a.setPropertyValue("cpm" + g, "1");
                    Console.Write(".");
                }
            }
            Console.WriteLine("");

            List<float>[] Xs = new List<float>[3];
            // Setpoints per gain: ±8 V and 0 for gain 0, ±0.8 V and 0 for gain 1, and for gain 2
            // starting values that the search below may replace.
            float[][] setGenValues = new float[][]
            {
                new float[] { -8, 0, 8 },
                new float[] { -0.8f, 0, 0.8f },
                new float[] { -0.08f, 0.05f, 0.08f }
            };

            // Quick mode uses two points per gain. Output 0 steps from -0.03 V by 0.02 while below
            // 0.03, and may replace gain 2's second setpoint with a step whose meter reading is
            // within ±15 mV and smaller in size than the first setpoint; a reading of 15 mV or
            // more stops the search.
            if (forceQuickCalib)
            {
                setGenValues = new float[][]
                {
                    new float[] { 0, 8 },
                    new float[] { 0, 0.8f },
                    new float[] { -0.03f, 0.06f }
                };

                Console.WriteLine("Finding DAC values for 0 Offset");
                for (float v = -0.03f; v < 0.03; v += 0.02f)
                {
                    generator.setValue(v);
                    Thread.Sleep(300);
                    float voltage = ReadFromDM3068(1, true);
                    if (voltage > -0.015f && voltage < 0.015f)
                    {
                        if (Math.Abs(v) < Math.Abs(setGenValues[2][0]))
                        {
                            setGenValues[2][1] = v;
                            Console.Write("Found mid: ");
                            Console.WriteLine(v.ToString());
                        }
                    }
                    else if (voltage >= 0.015f)
                    {
                        Console.Write("Final mid: " + setGenValues[2][0]);
                        break;
                    }
                }
            }
            else
            {
                Console.WriteLine("Finding DAC values for gain 2");
                bool foundLowerMid = false;
                // The full search steps the output from -0.15 V by 0.02 until 0.5 V. The first
                // step reading -0.1 to -0.07 V becomes the lower point. Steps reading within ±15
                // mV become the middle point when smaller in size than the current one, which
                // starts at 0.05. The first step reading above 0.07 up to 0.1 V becomes the upper
                // point and ends the search.
                for (float v = -0.15f; v < 0.5; v += 0.02f)
                {
                    generator.setValue(v);
                    Thread.Sleep(300);
                    float voltage = ReadFromDM3068(1, true);
                    if (voltage >= -0.1f && voltage < -0.07f && !foundLowerMid)
                    {
                        setGenValues[2][0] = v;
                        Console.Write("Found lower extreme: ");
                        Console.WriteLine(v.ToString());
                        foundLowerMid = true;
                    }
                    else if (voltage > -0.015f && voltage < 0.015f)
                    {
                        if (Math.Abs(v) < Math.Abs(setGenValues[2][1]))
                        {
                            setGenValues[2][1] = v;
                            Console.Write("Found mid: ");
                            Console.WriteLine(v.ToString());
                        }
                    }
                    else if (voltage > 0.07f && voltage <= 0.1f)
                    {
                        setGenValues[2][2] = v;
                        Console.Write("Found upper extreme: ");
                        Console.WriteLine(v.ToString());
                        break;
                    }
                }
            }

            Console.WriteLine("Recording test values");

            for (int gi = 0; gi < 3; gi++)
            {
                Console.WriteLine("Gain " + gi);

                // "sr" switches every input to gain gi before its points are taken.
                foreach (LoggerTerminalQuantity adc in ConnectedHW.quantities.Qs.FindAll(q => (ClassIDs.Defined)q.ClassID == ClassIDs.Defined.ADCInput)) adc.setPropertyValue("sr", gi.ToString());

                List<float> Y = new List<float>();
                List<float[]> X = new List<float[]>();

                foreach (float v_value in setGenValues[gi])
                {
                    generator.setValue(v_value);
                    Thread.Sleep(300);

                    float Yi = ReadFromDM3068(1, true);
                    // All four inputs are read at each setpoint, in ADCInput list order, so column
                    // i of X belongs to channel i.
                    float[] Xss = ConnectedHW.quantities.Qs.FindAll(q => (ClassIDs.Defined)q.ClassID == ClassIDs.Defined.ADCInput).Select(adc => adc.makeValueNTimes(300, 1)).ToArray();

                    X.Add(Xss);
                    Y.Add(Yi);


                    Console.WriteLine("X: " + (String.Join(",\t", Xss)) + ", Y: " + (Yi));
                }

                double[][] Xd = X.Select(va => va.Select(v => (double)v).ToArray()).ToArray();
                double[] Yd = Y.Select(v => (double)v).ToArray();

                for (int i = 0; i < 4; i++)
                {
                    LoggerTerminalQuantity q = ConnectedHW.quantities.Qs.FindAll(q => (ClassIDs.Defined)q.ClassID == ClassIDs.Defined.ADCInput)[i];

                    var xs = Xd.Select(xs => xs[i]).ToArray();

                    // Degree-1 fit of meter volts against the raw code; MathNet returns the
                    // intercept first, then the slope.
                    var result = Fit.Polynomial(xs, Yd, 1, DirectRegressionMethod.QR);
                    double c = result[0];
                    float m = (float)result[1];

                    float dc = m;
                    // The offset is stored as a whole number of codes: with m = 0.0049 and c =
                    // -10.03, c/m is -2046.9, which rounds to -2047, so V = (code - 2047) *
                    // 0.0049.
                    int intOffset = (int)Math.Round(c / dc);

                    Console.Write((char)(i + 65) + "i(g" + gi + ")" + ": V = (adc " + (intOffset > 0 ? "+ " + intOffset : "- " + (-intOffset)) + ") * " + dc);

                    double Vpp = dc * 10000 * Math.Pow(10, gi);

                    bool somethingsWrong = false;

                    float expectedGainError = (float)(10 / (Math.Pow(10, gi)));
                    float expectedGainError_min = -expectedGainError;
                    float expectedGainError_exp = dc;
                    float gainError = intOffset;

                    float min = (0f + gainError) * expectedGainError_exp;
                    float max = (4095f + gainError) * expectedGainError_exp;

                    if (min <= expectedGainError_min && max >= expectedGainError)
                    {
                        // The same range check as the sanity report, but gain 2 tolerates 3 times
                        // full scale instead of 1.2. The result only adds a warning; the values
                        // are stored either way.
                        float uncalibWindow = gi == 2 ? 3 : 1.2f;

                        if (min <= expectedGainError_min * uncalibWindow || max >= expectedGainError * uncalibWindow) somethingsWrong = true;
                    }
                    else somethingsWrong = true;

                    if (somethingsWrong) Console.Write(" >> Something is wrong here");
                    Console.WriteLine("");

                    q.setPropertyValue("cpc" + gi, intOffset + "");
                    q.setPropertyValue("cpm" + gi, dc + "");

                    string reading1 = q.getPropertyValue("cpc" + gi);
                    string reading2 = q.getPropertyValue("cpm" + gi);
                }
            }

            Console.WriteLine("Input calibration done.");
            return true;
        }

        /// <summary>
        /// Offers the all-channel calibration, normal or fast, with cached answers cleared, or the
        /// per-channel routine, which keeps any cached meter and DG answers and does not ask about
        /// the meter itself.
        /// </summary>
        void CalibADCMenu()
        {
            List<KeyValuePair<string, Action>> presets = new List<KeyValuePair<string, Action>>();
            presets.Add(new KeyValuePair<string, Action>("All Input channels", () =>
            {
                //Reset the DM3068 and DGVersion
                DM3068 = null;
                DGVersion = "";
                float[] y1 = new float[3];
                CalibADC_new();
            }));
            presets.Add(new KeyValuePair<string, Action>("All Input channels (Fast)", () =>
            {
                //Reset the DM3068 and DGVersion
                DM3068 = null;
                DGVersion = "";
                float[] y1 = new float[3];
                CalibADC_new(true);
            }));

            for (int c = 0; c < 4; c++)
            {
                int finalI = c;
                presets.Add(new KeyValuePair<string, Action>("Channel " + (char)(c + 65), () =>
                {
                    float[] y1 = new float[3];
                    CalibADC(finalI, y1);
                }));
            }
            Console.ReadOption("Select a channel to calibrate", presets.ToArray());
        }

        /// <summary>
        /// "Both output channels" clears the cached answers and calibrates output 1 and then 0,
        /// stopping at the first failure; single channels keep the cached answers.
        /// </summary>
        void CalibDACMenu()
        {
            List<KeyValuePair<string, Action>> presets = new List<KeyValuePair<string, Action>>();
            presets.Add(new KeyValuePair<string, Action>("Both output channels", () =>
            {
                //Reset the DM3068 and DGVersion
                DM3068 = null;
                DGVersion = "";
                if (!CalibDAC(1)) return;
                if (!CalibDAC(0)) return;
            }));

            for (int c = 0; c < 2; c++)
            {
                int finalI = c;
                presets.Add(new KeyValuePair<string, Action>("Channel " + (char)(c + 65), () =>
                {
                    if (!CalibDAC(finalI)) return;
                }));
            }
            Console.ReadOption("Select a channel to calibrate", presets.ToArray());
        }

        /// <summary>
        /// Calibrates a distance quantity that has two sensors. The coefficients are reset, and the
        /// user steps through positions and records both sensors' readings at each, with a
        /// quadratic fitted from reading to position for each sensor. "c" writes the current fit
        /// and "q" leaves without writing. Any failed property write is reported.
        /// </summary>
        void CalibPhysDisp(LoggerTerminalQuantity q = null)
        {
            beginPhysLogger();

            // Without a quantity argument the user picks one from the whole list.
            if (q == null)
            {
                if (!Console.ReadOption("Select PhysDisp Quantity", ConnectedHW.quantities.Qs.Select((Q) => new KeyValuePair<string, Action>(("Q" + Q.QIndex) + " " + (Console.IsOverlay ? "" : "> ") + Q.ClassID, () =>
                    q = Q
                )).ToArray())) return;
            }

            List<double> Xs = new List<double>();
            List<double> V68s = new List<double>();
            List<double> V53s = new List<double>();

            Console.WriteLine("Move PhysDisp to each displayed position and press anykey to record readings and press any key to start taking readings");

            Console.WriteLine("Removing previous calibration data");
            // The coefficients are reset to the identity (a1 = b1 = 1, the rest 0) so readings are
            // taken uncorrected; a0 to b2 mirror these until at least three positions exist.
            q.setPropertyValue("t0", "0");
            q.setPropertyValue("a0", "0");
            q.setPropertyValue("a1", "1");
            q.setPropertyValue("a2", "0");
            q.setPropertyValue("b0", "0");
            q.setPropertyValue("b1", "1");
            q.setPropertyValue("b2", "0");

            double a0 = 0, a1 = 1, a2 = 0, b0 = 0, b1 = 1, b2 = 0;

            // Positions are 10 to 150 mm in 20 mm steps, then 200 to 1150 mm in 50 mm steps.
            for (float X = 10; X < 1200; X += X < 150 ? 20 : 50)
            {
                float V68 = 0;
                float V53 = 0;
                Console.Write("Move to: " + X + "mm and press any key (c=Calibrate, q=quit)");
                string s = Console.ReadKey().ToLower();
                if (s == "c") break;
                if (s == "q") return;

                Console.Write("\r\nPlease wait...");

                // "r" selects the sensor: 1 for the first reading, 2 for the second, and 0
                // restores normal operation at the end; each switch is given 3 seconds before
                // reading.
                if (!q.setPropertyValue("r", "1"))
                {
                    Console.WriteLine("There was a communication error and calibration cannot continue.");
                    return;
                }

                Thread.Sleep(3000);
                // Readings are scaled by 1000 before fitting.
                V68 = q.makeValueNTimes(1, 1) * 1000f;
                Console.Write("\r\nVL6180 = " + V68 + ", ");

                if (!q.setPropertyValue("r", "2"))
                {
                    Console.WriteLine("There was a communication error and calibration cannot continue.");
                    return;
                }

                Thread.Sleep(3000);
                V53 = q.makeValueNTimes(1, 1) * 1000f;
                Console.WriteLine("\tVL53L0X = " + V53 + "\t");

                V68s.Add(V68);
                V53s.Add(V53);
                Xs.Add(X);

                var calibDataJson = new StringBuilder();

                calibDataJson.AppendLine("X = [" + String.Join(", ", Xs) + "]");
                calibDataJson.AppendLine("V53 = [" + String.Join(", ", V53s) + "]");
                calibDataJson.AppendLine("V68 = [" + String.Join(", ", V68s) + "]");

                string calibjson = calibDataJson.ToString();

                Thread caller = new Thread(() =>
                {
                });

                caller.TrySetApartmentState(ApartmentState.STA);
                caller.Start();

                // With three or more positions both fits are redone. The first sensor keeps only
                // positions below 150 mm and the second those below 1200 mm.
                if (Xs.Count > 2)
                {
                    double[] abc68 = fitPolynomial2(V68s, Xs, 30 * 5);
                    double[] abc53 = fitPolynomial2(V53s, Xs, 1200);

                    a0 = abc68[0];
                    a1 = abc68[1];
                    a2 = abc68[2];
                    b0 = abc53[0];
                    b1 = abc53[1];
                    b2 = abc53[2];
                }
            }

            // isSet accumulates every write, including the final "r" reset, so a single failure is
            // reported.
            bool isSet = q.setPropertyValue("a0", a0.ToString());
            isSet &= q.setPropertyValue("a1", a1.ToString());
            isSet &= q.setPropertyValue("a2", a2.ToString());
            isSet &= q.setPropertyValue("b0", b0.ToString());
            isSet &= q.setPropertyValue("b1", b1.ToString());
            isSet &= q.setPropertyValue("b2", b2.ToString());

            var fittedData = new StringBuilder();

            fittedData.AppendLine("X = [" + String.Join(", ", Xs) + "]");
            fittedData.AppendLine("V53_Fit = [" + String.Join(", ", V53s.Select(r => r * r * a2 + r * a1 + a0)) + "]");
            fittedData.AppendLine("V68_Fit = [" + String.Join(", ", V68s.Select(r => r * r * b2 + r * b1 + b0)) + "]");

            string finaljson = fittedData.ToString();

            Thread caller2 = new Thread(() =>
            {
            });

            caller2.TrySetApartmentState(ApartmentState.STA);
            caller2.Start();


            isSet &= q.setPropertyValue("r", "0");


            if (!isSet)
            {
                Console.WriteLine("Error while setting the calibration data. Try restarting PhysLogger.");
                return;
            }

            Console.WriteLine("\r\nCalibration data written successfully");
        }

        /// <summary>
        /// Fits Y as a degree-2 polynomial of X, using only the prefix of points up to the last Y
        /// below maxY, and returns the coefficients lowest order first. For positions 10, 30, ...
        /// 130, 150, 200 with maxY 150, the last Y below 150 is 130 at index 6, so seven points are
        /// used.
        /// </summary>
        internal static double[] fitPolynomial2(List<double> X, List<double> Y, double maxY)
        {
            int indexMaxHere = Y.FindLastIndex(yy => yy < maxY);
            X = X.GetRange(0, indexMaxHere + 1);
            Y = Y.GetRange(0, indexMaxHere + 1);


            var xy = Fit.Polynomial(X.ToArray(), Y.ToArray(), 2, DirectRegressionMethod.QR);
            return xy;
        }

        /// <summary>
        /// Calibrates a load cell quantity: tare with the stage empty, then a known mass entered by
        /// the user (default 728 g) is written through the "set grams" property. A failed tare or a
        /// failed final write offers a retry by calling the method again; any answer but "n"
        /// retries.
        /// </summary>
        void CalibPhysLoad(LoggerTerminalQuantity q = null)
        {
            beginPhysLogger();
            if (q == null)
            {
                if (!Console.ReadOption("Select PhysLoad Quantity", ConnectedHW.quantities.Qs.Select((Q) => new KeyValuePair<string, Action>(("Q" + Q.QIndex) + " > " + Q.ClassID, () =>
                    q = Q
                )).ToArray())) return;
            }

            Console.Write("Remove any loads from the stage and press any key to tare");
            Console.ReadKey();

            float mass;

            // Setting "tare" starts the tare, and the loop then queries it up to ten times for
            // "ready" or "timeout".
            if (q.setPropertyValue("tare", ""))
            {
                Console.Write("Tare in process");
                for (int c = 0; c < 10; c++)
                {
                    Console.Write(".");

                    if (q.getPropertyValue("tare") == "ready")
                    {
                        Console.WriteLine("");
                        Console.WriteLine("Tare completed successfully");
                        break;
                    }

                    if (q.getPropertyValue("tare") == "timeout")
                    {
                        Console.WriteLine("Tare timed out. Make sure that the loadcell is properly wired to the PCB.");
                        break;
                    }

                }
                Thread.Sleep(500);
            }
            else
            {
                Console.WriteLine("Tare failed. Make sure the PhysLogger is properly wired to the load cell PCB. Do you want to retry? (y/n)");
                if (Console.ReadLine(null).ToLower() == "n") return;
                CalibPhysLoad(q);
                return;
            }
            Console.WriteLine("Place a big load on the stage.");

            mass = 0;
            while (true)
            {
                // The mass is asked until the user confirms it; leaving the prompt ends
                // calibration without writing.
                mass = Console.ReadFloat("Enter the mass (in grams)", 728, null);
                if (Console.ReadValueWantedToExit) return;

                if (Console.AskBool("Do you want to calibrate using the value " + mass + "g?", "(Y)es", "(N)o", true))
                {
                    break;
                }
            }

            if (q.setPropertyValue("set grams", mass.ToString()))
                Console.WriteLine("Calibration completed successfully. Restart PhysLogger once to start using PhysLoad");
            else
            {
                Console.WriteLine("Calibration failed. Do you want to retry? (y/n)");
                if (Console.ReadLine(null).ToLower() == "n") return;
                CalibPhysLoad(q);
            }
        }

        /// <summary>
        /// Single-channel input calibration using output 0 as the stimulus. It measures the true
        /// voltage at 8, 0.8 and 0.08 V setpoints and at 0, by meter or by hand. Then, for each
        /// gain, it reads the input's raw level at 0 and at the gain's setpoint and derives a
        /// two-point line V = (code + c) * m. The user may leave at any prompt; that returns true
        /// without writing coefficients.
        /// </summary>
        bool CalibADC(int chi, float[] y1)
        {
            // The meter question is asked only for chi == -1; other channels use whatever reader
            // is cached.
            if (chi == -1) if (!GetDM3068(false)) return false;
            if (!GetDG444()) return false;
            if (Console.ReadValueWantedToExit) return false;
            Console.Write("\r\nCalibrating analog input ");
            beginPhysLogger();
            Console.WriteLine(((char)(chi + 65)).ToString());
            Console.WriteLine("Preparing for calibration");
            beginPhysLogger();

            //we should reset all the previous calibrations
            Console.Write("Resetting previous calibration data");
            List<LoggerTerminalQuantity> ADCs = ConnectedHW.quantities.Qs.FindAll(q => (ClassIDs.Defined)q.ClassID == ClassIDs.Defined.ADCInput);
            LoggerTerminalQuantity Q = ADCs[chi];
            // A cached DG answer is applied to the channel before its coefficients are reset.
            if (DGVersion != "")
            {
                //It is about to be recalibrated
                Q.setPropertyValue("dg", DGVersion);
            }
            LoggerTerminalQuantity dacGen = ConnectedHW.quantities.Qs.FindAll(q => (ClassIDs.Defined)q.ClassID == ClassIDs.Defined.DACOutput)[0];
            for (int i = 0; i < 3; i++)
            {
                Q.setPropertyValue("cpc" + i, "0");
                Q.setPropertyValue("cpm" + i, "1");
                Console.Write(".");
            }
            Console.WriteLine("");

            dacGen.setValue(8);
            Thread.Sleep(100);

            float[] offsetDACs = new float[3];
            // One stimulus per gain, scaled to that gain's range; y1 receives the true voltages
            // and, passed back in on recalibration, provides the defaults for manual entry.
            float[] ys = new float[] { 8, 0.8f, 0.08f };
            float[] DACGens = new float[3];

            for (int i = 0; i < 3; i++)
            {
                dacGen.setValue(ys[i]);
                // Prompts are labelled 1/4 to 3/4 here and 4/4 for the zero point below.
                y1[i] = (ReadFromUserOrDM3068((i + 1) + "/4 Measure output in Volts", y1[i]));

                Application.DoEvents();
                if (Console.ReadValueWantedToExit) return true;
            }

            dacGen.setValue(0);

            Console.Write("");

            // The zero-setpoint voltage is measured once and used as the low point for all three
            // gains.
            DACGens[0] = DACGens[1] = DACGens[2] = ReadFromUserOrDM3068("4/4 Measure output in Volts", DACGens[0]);

            if (Console.ReadValueWantedToExit) return true;

            if (DM3068 == null)
            {
                Console.WriteLine("Remove the DMM probe and press any key to continue...");
                Console.ReadKey();
            }

            Console.WriteLine("Calibration now...");
            for (int gain = 0; gain < 3; gain++)
            {
                // Selects the gain; the channel still has identity coefficients, so its readings
                // stand for raw codes.
                Q.setPropertyValue("sr", gain + "");//gain

                // offsetDACs stays at zero, so the low point is the output at 0.
                dacGen.setValue(offsetDACs[gain]);
                Thread.Sleep(100);
                float offset = Q.makeValueNTimes(500, 1);

                dacGen.setValue(ys[gain]);
                Thread.Sleep(100);
                float redGain = Q.makeValueNTimes(500, 1);

                float redExpected = y1[gain];
                // Two-point slope and intercept. Worked example: true 0.002 V at code 2048 and
                // 8.01 V at code 3683 give m = 8.008/1635 = 0.004898, intercept = 0.002 -
                // 0.004898*2048 = -10.029, and c = round(-10.029/0.004898) = round(-2047.6) =
                // -2048.
                float selInc = (redExpected - DACGens[gain]) / (redGain - offset);
                float intOffset = DACGens[gain] - selInc * offset;

                float m = selInc;
                int c = (int)Math.Round(intOffset / m);

                {
                    Console.Write((char)(chi + 65) + "i(g" + gain + ")" + ": V = (adc " + (c > 0 ? "+ " + c : "- " + (-c)) + ") * " + m);


                    double Vpp = m * 10000 * Math.Pow(10, gain);

                    bool somethingsWrong = false;

                    float expectedGainError = (float)(10 / (Math.Pow(10, gain)));
                    float expectedGainError_min = -expectedGainError;
                    float expectedGainError_exp = m;
                    float gainError = c;

                    float min = (0f + gainError) * expectedGainError_exp;
                    float max = (4095f + gainError) * expectedGainError_exp;

                    // Same range check as elsewhere with a 1.2 tolerance; a failure only adds a
                    // warning.
                    if (min <= expectedGainError_min && max >= expectedGainError)
                    {
                        double uncalibWindow = 1.2;

                        if (min <= expectedGainError_min * uncalibWindow || max >= expectedGainError * uncalibWindow) somethingsWrong = true;
                    }
                    else somethingsWrong = true;


                    if (somethingsWrong) Console.Write(" >> Something is wrong here");

                    Console.WriteLine("");

                    Q.setPropertyValue("cpc" + gain, c + "");
                    Q.setPropertyValue("cpm" + gain, m + "");

                    string reading1 = Q.getPropertyValue("cpc" + gain);
                    string reading2 = Q.getPropertyValue("cpm" + gain);
                }
            }

            if (DM3068 == null)
            {
                Console.ReadOption("Choose an option", new KeyValuePair<string, Action>("Test input", () => TestADC(chi)), new KeyValuePair<string, Action>("Recalibrate", () => CalibADC(chi, y1)), new KeyValuePair<string, Action>("Continue", () =>
                { }));
            }

            return true;
        }

        /// <summary>
        /// Sweeps output 0 across the chosen input range and compares the input with the meter at
        /// each point. Each error (input minus meter) is recorded as DNL, and the INL is shifted by
        /// the first error, as in DACINL. Results are rewritten to "Input&lt;letter&gt;
        /// INL-DNL.txt" after every point, and holding a key then answering yes aborts with false.
        /// </summary>
        bool ADCINL(int chi)
        {
            if (!GetDM3068(false)) return false;

            beginPhysLogger();

            Console.WriteLine((char)(chi + 65) + "i test.");

            beginPhysLogger();
            List<LoggerTerminalQuantity> DACOutputs = ConnectedHW.quantities.Qs.FindAll(q => (ClassIDs.Defined)q.ClassID == ClassIDs.Defined.DACOutput);
            LoggerTerminalQuantity dacGen = DACOutputs[0];

            List<LoggerTerminalQuantity> ADCInputs = ConnectedHW.quantities.Qs.FindAll(q => (ClassIDs.Defined)q.ClassID == ClassIDs.Defined.ADCInput);
            LoggerTerminalQuantity adc = ADCInputs[chi];

            Console.WriteLine("Enter the desired channel gain");
            int gi = 0;
            Console.ReadOption("Choose a test range", new KeyValuePair<string, Action>("[-10,10]V", () =>
            {
                gi = 0;
            }), new KeyValuePair<string, Action>("[-1,1]V", () =>
            {
                gi = 1;
            }), new KeyValuePair<string, Action>("[-100,100]mV", () =>
            {
                gi = 2;
            }));
            adc.setPropertyValue("sr", gi.ToString());
            Console.Write("V = (aRead + ");
            Console.Write(" + " + adc.getPropertyValue("cpc" + gi) + ") * ");
            Console.WriteLine(adc.getPropertyValue("cpm" + gi));


            var Y = new List<float>();
            var X = new List<float>();
            var INL = new List<float>();
            var DNL = new List<float>();

            float sumINL = 0;
            float DNLPrev = 0;
            float DNLLast = -100;

            for (float v = -9; v <= 9f; v += 0.2f)
            {
                // The -9 to 9 sweep is scaled to the range: gain 1 covers -0.9 to 0.9 V and gain 2
                // covers -0.09 to 0.09 V.
                float voltage = (float)(v / Math.Pow(10, gi));

                // Points closer than 0.05 V to the last one taken are skipped. At gain 0 every 0.2
                // V point is kept, at gain 1 (0.02 V steps) about every third, and at gain 2 far
                // fewer.
                if (voltage - DNLLast < 0.05) continue;

                DNLLast = voltage;

                dacGen.setValue(voltage);
                Thread.Sleep(500);

                float dm3068 = ReadFromDM3068(0, true);
                float sr = adc.makeValueNTimes(100, 1);
                float dnl = sr - dm3068;
                sumINL += dnl;

                if (INL.Count == 0) DNLPrev = -dnl;
                sumINL += DNLPrev;

                Console.Write("X = " + dm3068);
                Console.Write(", Y = " + sr);
                Console.Write(", INL = " + sumINL);
                Console.WriteLine(", DNL = " + dnl);

                X.Add(dm3068);
                Y.Add(sr);
                INL.Add(sumINL);
                DNL.Add(dnl);

                File.WriteAllText("Input" + (char)(chi + 65) + " INL-DNL.txt", "X = [" + String.Join(", ", X) + "];\r\n" +
                                                     "Y = [" + String.Join(", ", Y) + "];\r\n" +
                                                     "INL = [" + String.Join(", ", INL) + "];\r\n" +
                                                     "DNL = [" + String.Join(", ", DNL) + "];");

                // The abort question waits until the key is released, pumping window messages
                // meanwhile.
                if (Console.SomeKeyIsDown)
                {
                    while (Console.SomeKeyIsDown)
                    {
                        Thread.Sleep(30);
                        Application.DoEvents();
                    }
                    if (Console.AskBool("Do you want to abort?", "(Y)es", "(N)o", true)) return false;
                }
            }

            dacGen.setValue(0);
            return true;
        }

        /// <summary>
        /// Returns false if the menu is cancelled. "Test Points" with chi == -1 runs channels 0 to
        /// 3 and stops at the first false. "INL/DNL" always runs all four channels. The sanity
        /// check prints the grid for chi, with -1 meaning all.
        /// </summary>
        bool TestADC(int chi)
        {
            bool resp = false;
            if (!Console.ReadOption("Choose an option",
                new KeyValuePair<string, Action>("Test Points", () =>
                {
                    if (chi == -1)
                    {
                        for (int i = 0; i < 4; i++)
                        {
                            resp = TestPointsTestADC(i);
                            if (!resp) return;
                        }
                    }
                    else
                    {
                        resp = TestPointsTestADC(chi);
                    }
                }),
                new KeyValuePair<string, Action>("INL/DNL", () =>
                {
                    for (int i = 0; i < 4; i++)
                    {
                        resp = ADCINL(i);
                        if (!resp) return;
                    }
                }),
                new KeyValuePair<string, Action>("Calibration data sanity check", () =>
                {
                    PrintADCParametersError(chi);
                    resp = true;
                })
                )) return false;
            return resp;
        }

        /// <summary>
        /// Interactive test of one input: after a gain is chosen, each entered voltage is driven on
        /// output 0 and the input reading printed. With a meter, its reading and the error are
        /// shown in millivolts and percent. Entering 100 or leaving the prompt ends the test.
        /// </summary>
        private bool TestPointsTestADC(int chi)
        {
            Console.WriteLine((char)(chi + 65) + "i test.");

            beginPhysLogger();
            List<LoggerTerminalQuantity> DACOutputs = ConnectedHW.quantities.Qs.FindAll(q => (ClassIDs.Defined)q.ClassID == ClassIDs.Defined.DACOutput);
            LoggerTerminalQuantity dacGen = DACOutputs[0];

            List<LoggerTerminalQuantity> ADCInputs = ConnectedHW.quantities.Qs.FindAll(q => (ClassIDs.Defined)q.ClassID == ClassIDs.Defined.ADCInput);
            LoggerTerminalQuantity adc = ADCInputs[chi];

            Console.WriteLine("Enter the desired channel gain");
            int gi = 0;
            Console.ReadOption("Select a test range", new KeyValuePair<string, Action>("[-10,10]V", () =>
            {
                gi = 0;
            }), new KeyValuePair<string, Action>("[-1,1]V", () =>
            {
                gi = 1;
            }), new KeyValuePair<string, Action>("[-100,100]mV", () =>
            {
                gi = 2;
            }));
            adc.setPropertyValue("sr", gi.ToString());
            Console.Write("V = (aRead + ");
            Console.Write(" + " + adc.getPropertyValue("cpc" + gi) + ") * ");
            Console.WriteLine(adc.getPropertyValue("cpm" + gi));

            float voltage = 0;
            while (voltage <= 10f && voltage >= -10f)
            {
                float v2 = Console.ReadFloat("Enter a test voltage in [-10, 10] V", 0f, null);

                if (Console.ReadValueWantedToExit) return true;
                if (v2 == 100f) return true;

                voltage = v2;

                dacGen.setValue(voltage);
                Thread.Sleep(100);

                float sr = adc.makeValueNTimes(100, 1);

                Console.WriteLine("\tADC reading (V): " + sr);

                if (DM3068 != null)
                {
                    Thread.Sleep(500);
                    float dm3068 = ReadFromDM3068(0, true);

                    Console.WriteLine("\t     DM3068 (V): " + dm3068);
                    // Error is meter minus input: meter 1.000 V and input 0.995 V print 5 mV and
                    // 0.5 %. A meter reading of 0 makes the percentage divide by zero, which float
                    // arithmetic prints as infinity or NaN.
                    Console.WriteLine("\t     Error (mV): " + ((dm3068 - sr) * 1000f));
                    Console.WriteLine("\t      Error (%): " + ((dm3068 - sr) / dm3068 * 100f));
                }
            }

            dacGen.setValue(0);
            return true;
        }

        /// <summary>
        /// The float overload converts to double and defers to the double overload, which prints
        /// the top-left 3x3 block to four places.
        /// </summary>
        void PrintMat(float[][] mat, string title) => PrintMat(mat.Select(row => row.Select(v => (double)v).ToArray()).ToArray(), title);

        void PrintMat(double[][] mat, string title)
        {
            Console.Write(title);
            Console.WriteLine(" =");
            for (int c = 0; c < 3; c++)
            {
                Console.Write("|\t");
                for (int g = 0; g < 3; g++)
                {
                    Console.Write(mat[c][g], 4);
                    Console.Write(",\t");
                }
                Console.WriteLine("|");
            }
        }

        /// <summary>
        /// Timing and round-trip test, run as "loggertest1 &lt;iterations&gt;". It turns off the
        /// "p" property on quantity 0, counts data packets for 3 seconds to get a baseline rate,
        /// then cycles a property on remote index qtyIndex through 0, 1, 2. Each value is set with
        /// SetProp and read back with GetProp, and matches are counted. Afterwards it prints the
        /// rate during the run and tallies of the CommModule statistics.
        /// </summary>
        void Test1(string com, int qtyIndex = 4, string prop = "sr")
        {
            bool changeTic = ConnectedHW.quantities.Qs[0].setPropertyValue("p", "0");
            Console.WriteLine("Active QS: " + ConnectedHW.quantities.FiringQIndices.Count);
            packets = 0;
            // The handler is subscribed for the whole test and removed at the end, so packets
            // counts only this test's traffic.
            ConnectedHW.CommModule.onQuantityDataReceived += CountPackets;

            DateTime start = DateTime.Now;
            Thread.Sleep(3000);
            DateTime end = DateTime.Now;
            double testTIme = end.Subtract(start).TotalSeconds;
            double samplingRate = packets / testTIme;

            Console.WriteLine("Packets: " + packets);
            Console.WriteLine("Time: " + testTIme);
            Console.WriteLine("Initial SamplingRate: " + samplingRate + " samples/second");

            // Statistics are cleared after the baseline, so the tallies cover only the set/get
            // cycle.
            ConnectedHW.CommModule.Stats.Clear();
            packets = 0;

            int trueSets = 0;
            int qInd = 0;
            int iterations = int.Parse(com.Split(' ')[1]);
            start = DateTime.Now;

            for (int i = 0; i < iterations; i++)
            {
                Console.WriteLine("");
                Console.WriteLine("-----Iteration " + i + "-----");

                string pty = prop;

                qInd = i % 3;

                string val = qInd.ToString();

                int qq = qtyIndex;
                List<string> debInfo = new List<string>() { qq.ToString(), pty, val };

                Console.WriteLine("SET");

                string resp = SetProp(pty, val, qq, debInfo);

                Console.WriteLine("set resp: " + resp);

                Thread.Sleep(200);

                Console.WriteLine("GET");

                resp = GetProp(pty, qq, debInfo);

                // The value read back is the text after the last '=', compared with i % 3; an
                // empty or non-numeric reply does not count.
                string[] splits = resp.Split('=');
                string o = splits[splits.Length - 1];

                try
                {
                    if (!string.IsNullOrEmpty(o))
                        if (int.Parse(o) == i % 3) trueSets++;
                }
                catch
                {
                }
                Console.WriteLine("get resp: " + resp);


                Thread.Sleep(200);
            }

            end = DateTime.Now;
            testTIme = end.Subtract(start).TotalSeconds;
            samplingRate = packets / testTIme;

            Console.WriteLine("");
            Console.WriteLine("\n~Packets: " + packets);
            Console.WriteLine("~Time: " + testTIme);
            Console.WriteLine("~SamplingRate: " + (samplingRate) + " samples/second");

            //Statistics

            Dictionary<int, int> tries = new Dictionary<int, int>();
            Dictionary<int, int> calls = new Dictionary<int, int>();

            Console.WriteLine("");
            Console.WriteLine("----------STATISTICS----------");
            Console.WriteLine("");
            Console.WriteLine("Successful set commands: " + trueSets + "/" + iterations);
            // Each statistics entry is a dictionary. Half its entry count is tallied as "tries",
            // and the sum of the values at odd positions as "calls"; each tally maps a count to
            // how many commands had it.
            foreach (Dictionary<string, int> stat in ConnectedHW.CommModule.Stats)
            {
                int t = stat.Count / 2;
                int c = 0;
                for (int i = 1; i < stat.Count; i += 2) c += stat.Values.ToList()[i];

                try
                {
                    tries[t]++;
                }
                catch (KeyNotFoundException)
                {
                    tries.Add(t, 1);
                }

                try
                {
                    calls[c]++;
                }
                catch (KeyNotFoundException)
                {
                    calls.Add(c, 1);
                }
            }

            Console.WriteLine("");
            Console.WriteLine("Tries Tally:");
            foreach (KeyValuePair<int, int> t in tries) Console.WriteLine(t.Key + ": " + t.Value);

            Console.WriteLine("");
            Console.WriteLine("Calls Tally:");
            foreach (KeyValuePair<int, int> t in calls) Console.WriteLine(t.Key + ": " + t.Value);

            ConnectedHW.CommModule.onQuantityDataReceived -= CountPackets;
        }

        /// <summary>
        /// Activation test, run as "loggertest2 &lt;iterations&gt; &lt;count&gt;". It deactivates
        /// and then reactivates count quantities starting at qtyindex, counting a success when the
        /// number of firing quantities drops or rises by exactly one, and reports accuracy and
        /// packet rate.
        /// </summary>
        void Test2(string com, int qtyindex = 1)
        {
            ConnectedHW.quantities.Qs[0].setPropertyValue("p", "0");
            int iterations = int.Parse(com.Split(' ')[1]);
            int qties = int.Parse(com.Split(' ')[2]);
            Console.WriteLine("Active QS: " + ConnectedHW.quantities.FiringQIndices.Count);
            ConnectedHW.CommModule.onQuantityDataReceived += CountPackets;
            packets = 0;
            int trueSets = 0;
            int currentQS = 0;


            DateTime start = DateTime.Now;
            Thread.Sleep(3000);
            DateTime end = DateTime.Now;
            double testTIme = end.Subtract(start).TotalSeconds;
            double samplingRate = packets / testTIme;

            Console.WriteLine("Packets: " + packets);
            Console.WriteLine("Time: " + testTIme);
            Console.WriteLine("Initial SamplingRate: " + samplingRate + " samples/second");

            packets = 0;
            start = DateTime.Now;

            for (int i = 0; i < iterations; i++)
            {
                for (int j = qtyindex; j < qties + qtyindex; j++)
                {
                    currentQS = ConnectedHW.quantities.FiringQIndices.Count;
                    ConnectedHW.quantities.Qs[j].setPropertyValue("active", "0");
                    if (currentQS - 1 == ConnectedHW.quantities.FiringQIndices.Count) trueSets++;

                    Console.WriteLine("Active QS: " + ConnectedHW.quantities.FiringQIndices.Count);
                    Thread.Sleep(200);

                }
                for (int j = qtyindex; j < qties + qtyindex; j++)
                {
                    currentQS = ConnectedHW.quantities.FiringQIndices.Count;
                    ConnectedHW.quantities.Qs[j].setPropertyValue("active", "1");
                    if (currentQS + 1 == ConnectedHW.quantities.FiringQIndices.Count) trueSets++;

                    Console.WriteLine("Active QS: " + ConnectedHW.quantities.FiringQIndices.Count);
                    Thread.Sleep(200);

                }
            }

            end = DateTime.Now;
            testTIme = end.Subtract(start).TotalSeconds;
            samplingRate = packets / testTIme;

            // Each iteration sends two commands per quantity: 3 quantities over 5 iterations is 30
            // commands, and 27 successes print 90%.
            int totalSets = qties * 2 * iterations;
            double accuracy = (100 * trueSets) / (double)(totalSets);

            Console.WriteLine("");
            Console.WriteLine("Commands sent: " + totalSets);
            Console.WriteLine("Accuracy: " + accuracy + "%");
            Console.WriteLine("");
            Console.WriteLine("Packets: " + packets);
            Console.WriteLine("Time: " + testTIme);
            Console.WriteLine("SamplingRate: " + samplingRate + " samples/second");

            ConnectedHW.CommModule.onQuantityDataReceived -= CountPackets;
        }

        /// <summary>
        /// Dependency test, run as "loggertest3 &lt;iterations&gt;", on quantities 5 and 6. Each
        /// half gives one a constant dependency and links the other to it, then counts a success
        /// when both report the same value; accuracy is over 2 × iterations checks.
        /// </summary>
        void Test3(string com)
        {
            bool changeTic = ConnectedHW.quantities.Qs[0].setPropertyValue("p", "0");
            int iterations = int.Parse(com.Split(' ')[1]);
            Console.WriteLine("Active QS: " + ConnectedHW.quantities.FiringQIndices.Count);
            int trueSets = 0;
            for (int i = 0; i < iterations; i++)
            {
                ConnectedHW.quantities.Qs[6].setDependency(0, 20);
                ConnectedHW.quantities.Qs[5].setDependency(0, ConnectedHW.quantities.Qs[6]);
                Console.WriteLine("Q1: " + ConnectedHW.quantities.Qs[5].getValue());
                Console.WriteLine("Q2: " + ConnectedHW.quantities.Qs[6].getValue());

                if (ConnectedHW.quantities.Qs[6].getValue() == ConnectedHW.quantities.Qs[5].getValue()) trueSets++;

                Thread.Sleep(250);

                ConnectedHW.quantities.Qs[5].setDependency(0, 40);
                ConnectedHW.quantities.Qs[6].setDependency(0, ConnectedHW.quantities.Qs[5]);
                Console.WriteLine("Q1: " + ConnectedHW.quantities.Qs[5].getValue());
                Console.WriteLine("Q2: " + ConnectedHW.quantities.Qs[6].getValue());

                if (ConnectedHW.quantities.Qs[6].getValue() == ConnectedHW.quantities.Qs[5].getValue()) trueSets++;

                Thread.Sleep(250);
            }
            double accuracy = (100 * trueSets) / (double)(2 * iterations);

            Console.WriteLine("Accuracy: " + accuracy + "%");
        }

        /// <summary>
        /// Finds the CloudHeader quantity, takes its list index minus 8 as the remote index, sets
        /// its "name" to "2", and runs Test1 on that index with property "name".
        /// </summary>
        private void TestCloud1(string com)
        {
            LoggerTerminalQuantity CloudManager = ConnectedHW.quantities.Qs.ToList().Find(x => (ClassIDs.Defined)x.ClassID == ClassIDs.Defined.CloudHeader);
            int CloudManagerIndex = ConnectedHW.quantities.Qs.ToList().FindIndex(x => x == CloudManager) - 8;
            string track = SetProp("name", "2", CloudManagerIndex, new List<string>() { CloudManagerIndex.ToString(), "name", "2" });

            Console.WriteLine("initial setting to 2: " + track);
            Test1(com, CloudManagerIndex, "name");
        }

        /// <summary>
        /// Same setup as TestCloud1 but runs Test2 from that index; the debug list passed to
        /// SetProp carries "Hola" while the value sent is "2".
        /// </summary>
        private void TestCloud2(string com)
        {
            LoggerTerminalQuantity CloudManager = ConnectedHW.quantities.Qs.ToList().Find(x => (ClassIDs.Defined)x.ClassID == ClassIDs.Defined.CloudHeader);
            int CloudManagerIndex = ConnectedHW.quantities.Qs.ToList().FindIndex(x => x == CloudManager) - 8;
            string track = SetProp("name", "2", CloudManagerIndex, new List<string>() { CloudManagerIndex.ToString(), "name", "Hola" });

            Console.WriteLine("initial setting to 2: " + track);
            Test2(com, CloudManagerIndex);
        }

        /// <summary>
        /// Subscribed to onQuantityDataReceived by the tests; counts packets and ignores their
        /// values.
        /// </summary>
        private void CountPackets(float[] qs)
        {
            packets++;
        }

        /// <summary>
        /// Builds a property-set frame: remote index, name length, name bytes, value length, value
        /// bytes. For index 4, "sr" and "1" that is {4, 2, 's', 'r', 1, '1'}, six bytes. Lengths
        /// are single bytes taken from the strings' character counts, which match the UTF-8 byte
        /// counts for ASCII text.
        /// </summary>
        private string SetProp(string property, string value, int remoteindex, List<string> debugList)
        {
            byte[] bytes = new byte[property.Length + 2 + value.Length + 1];
            bytes[0] = (byte)remoteindex;
            bytes[1] = (byte)(property.Length);
            bytes[property.Length + 2] = (byte)(value.Length);
            Buffer.BlockCopy(new UTF8Encoding().GetBytes(property), 0, bytes, 2, property.Length);
            Buffer.BlockCopy(new UTF8Encoding().GetBytes(value), 0, bytes, 3 + property.Length, value.Length);

            return ConnectedHW.CommModule.getStringResponse(LoggerCommands.QSetProp, bytes, 1000, 3, debugList);

        }

        /// <summary>
        /// Property-get frame: remote index, name length, name bytes; the reply string is returned
        /// as received.
        /// </summary>
        private string GetProp(string property, int remoteindex, List<string> debugList)
        {
            byte[] bytes = new byte[property.Length + 2];
            bytes[0] = (byte)remoteindex;
            bytes[1] = (byte)(property.Length);
            Buffer.BlockCopy(new UTF8Encoding().GetBytes(property), 0, bytes, 2, property.Length);

            return ConnectedHW.CommModule.getStringResponse(LoggerCommands.QGetProp, bytes, 1000, 3, debugList);

        }

        /// <summary>
        /// Completes one pending accept and wakes the accept loop so it can issue the next. Each
        /// accepted client gets its own thread that waits for the logger's data-packet event and
        /// sends one text snapshot per packet: a "qCount=N" line, then "q&lt;c&gt;=&lt;value&gt;"
        /// for every quantity. The thread ends on the stop flag or when a send fails.
        /// </summary>
        internal static void AcceptCallback(IAsyncResult result)
        {
            // Signal the main thread to continue.
            streamClientMre.Set();

            // Get the socket that handles the client request.
            Socket listener = (Socket)result.AsyncState;
            Socket handler = listener.EndAccept(result);

            new Thread(() =>
            {
                Socket client = handler;

                while (!StopTCPRequest)
                {
                    // The 30 ms wait slices let the stop flag end the thread even when no data
                    // arrives.
                    while (!ConnectedHW.DataPacketReceivedMRE.WaitOne(30))
                    {
                        if (StopTCPRequest) return;
                    }
                    // The event is reset after each wake-up, so the next wait blocks until a new
                    // packet is signalled.
                    ConnectedHW.DataPacketReceivedMRE.Reset();
                    StringBuilder sb = new StringBuilder();
                    sb.AppendLine($"qCount={ConnectedHW.quantities.Qs.Count}");

                    for (int c = 0; c < ConnectedHW.quantities.Qs.Count; c++)
                    {
                        sb.AppendLine($"q{c}=" + (ConnectedHW.quantities.Qs[c].getValue().ToString()));
                    }
                    // A client that has gone away is dropped; the others are served on.
                    try { client.Send(new UTF8Encoding().GetBytes(sb.ToString())); }
                    catch (SocketException) { client.Close(); return; }
                }
            }).Start();
        }
    }
}

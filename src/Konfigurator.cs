/*
 * Lets the user configure, monitor and update the firmware of Modbus I/O modules from one window.
 * The constructor builds each module's controls, restores the saved language, and attaches
 * handlers to a ModbusModule. That module raises events from its reader, and the handlers move the
 * values read into controls on the UI thread through Invoke. A BackgroundWorker compares a remote
 * firmware list with the copy kept under the user's application data folder. It downloads new or
 * differing firmware files, rewrites that local list and reports the outcome through a
 * TaskbarNotifier. ParseFirmwares fills both the remote and local dictionaries, keyed by module
 * type name.
 */
using Microsoft.Win32;
using EVMEMEX.ModulyModbus.Konfigurator.Modules;
using EVMEMEX.ModulyModbus.Konfigurator.OKnieModulu;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Net;
using System.Reflection;
using System.Resources;
using System.Windows.Forms;
using System.Xml;
using System.Xml.Linq;

namespace EVMEMEX.ModulyModbus.Konfigurator
{
    public partial class Konfigurator : Form
    {
        /// <summary>
        /// Set back to true each time the device is removed, so that only the first type
        /// recognition after a connection switches to that module's tab.
        /// </summary>
        private bool firstRecognition = true;

        private ToolTip openToolTip = new ToolTip();
        private ToolTip saveToolTip = new ToolTip();
        private ToolTip uploadToolTip = new ToolTip();
        private ToolTip downloadToolTip = new ToolTip();
        private ToolTip onlineTooltip = new ToolTip();

        private BackgroundWorker firmwareChecker = new BackgroundWorker();

        private TaskbarNotifier taskbarNotifier = new TaskbarNotifier();

        /// <summary>
        /// Both maps are keyed by the ModbusModuleType name. They are refilled by ParseFirmwares,
        /// where a later entry of the same type replaces an earlier one.
        /// </summary>
        private Dictionary<String, Firmware> remoteFirmwares = new Dictionary<string, Firmware>();
        private Dictionary<String, Firmware> localFirmwares = new Dictionary<string, Firmware>();

        private ModbusModule module;
        // Static, as _() is.
        private static ResourceManager rm;
        /// <summary>
        /// The language picked last in LangComboBox. It is written to the registry so the next
        /// start can restore it.
        /// </summary>
        private LanguageType language;
        /// <summary>
        /// Read by ShowUSBStatus whenever the language changes, so the status text can be redrawn
        /// in the new language.
        /// </summary>
        private USBStatusType USBStatusValue;

        public Konfigurator()
        {
            InitializeComponent();
            USBStatus.Text = "";
            DeviceType.Text = "";

            currentDeviceCombo.SelectedIndex = 0;

            // The firmware check downloads files into this folder and assumes it is there, so it
            // is created before anything is loaded or downloaded.
            if (!Directory.Exists(Application.UserAppDataPath + "/Firmware/"))
            {
                Directory.CreateDirectory(Application.UserAppDataPath + "/Firmware");
            }
            LoadLocalFirmwares();


            firmwareChecker.DoWork += FirmwareChecker_DoWork;
            // This also runs when DoWork throws part way through, for example on a failed
            // download. DoWork then never reaches its own line that enables the button, so this is
            // the only place it gets enabled again.
            firmwareChecker.RunWorkerCompleted += (sender, args) =>
            {
                // A list or file that could not be downloaded ends the check.
                if (args.Error != null) taskbarNotifier.Show("update", _("MSG_ERROR"), 1000, 2000, 1000);
                checkFirmwareButton.Enabled = true;
            };
            // Nothing in this class calls CancelAsync, so a check that has started runs until it
            // finishes or throws.
            firmwareChecker.WorkerSupportsCancellation = true;

            softwareVersion.Text = Assembly.GetExecutingAssembly().GetName().Version.ToString();

            //groupBoxes click
            groupBox4.Click += (sender, args) =>
            {
                (sender as Control).Focus();
            };
            groupBox5.Click += (sender, args) =>
            {
                (sender as Control).Focus();
            };

            // Opens the window on the last tab.
            tabControl1.SelectedIndex = tabControl1.TabCount - 1;


            //
            // Modbus tab
            //
            baudrateCmb.SelectedIndex = 3;
            parityCmb.SelectedIndex = 0;
            dataBitsCmb.SelectedIndex = 1;
            stopBitsCmb.SelectedIndex = 0;
            modbusTypeCmb.SelectedIndex = 0;


            //---------------------Modules creation

            MOD8DI8DO.CreateComponentsInputs(groupBox8DI8DOIn);
            MOD8DI8DO.CreateComponentsOutputs(groupBox8DI8DOOut);
            MOD8DI8RO.CreateComponentsInputs(groupBox8DI8ROIn);
            MOD8DI8RO.CreateComponentsOutputs(groupBox8DI8ROOut);
            MOD16DI.CreateComponents(groupBox16DI);
            MOD6RO.CreateComponentsOutputs(groupBox6RO);
            MOD16DO.CreateComponentsOutputs(groupBox16DO);
            MOD16RO.CreateComponentsOutputs(groupBox16RO);
            MOD6TI.CreateComponents(groupBox6TI);
            MOD8AI2DO.CreateComponents(groupBox8AI2DO);
            MOD8AO.CreateComponents(groupBox8AO);
            MOD8TO.CreateComponentsOutputs(groupBox8TO);
            MOD4DI.CreateComponents(groupBox4DI);
            MOD4DO.CreateComponentsOutputs(groupBox4DO);
            MOD2I2O.CreateComponentsInputs(groupBox2I2OIn);
            MOD2I2O.CreateComponentsOutputs(groupBox2I2OOut);
            MOD1AI.CreateComponents(groupBox1AI);
            MOD1AO.CreateComponentsInputs(groupBox1AOIn);
            MOD1AO.CreateComponentsOutputs(groupBox1AOut);
            MOD1TI1DO.CreateComponents(groupBox1TI1DO);
            MODETH.CreateComponentsInputs(modEthInputGroup);
            MODETH.CreateComponentsOutputs(modEthOutputGroup);


            // Runs after every group box has been filled with controls, because the language
            // change that follows sets tooltips and texts on existing controls.
            InitialTranslate();

            module = new ModbusModule();
            // Handlers are attached before CheckDevicePresent runs, so any arrival or recognition
            // event it raises already reaches them.
            module.OnSpecifiedDeviceArrived += new EventHandler(Module_OnSpecifiedDeviceArrived);
            module.OnSpecifiedDeviceRemoved += new EventHandler(Module_OnSpecifiedDeviceRemoved);
            module.OnModbusModuleRecognizedType += new ModbusModuleRecognizedTypeEventHandler(Module_OnModbusModuleRecognizedType);
            module.OnModbusModuleRead8DI8DO += new ModbusModuleRead8DI8DOEventHandler(Module_OnModbusModuleRead8DI8DO);
            module.OnModbusModuleRead8DI8RO += new ModbusModuleRead8DI8ROEventHandler(module_OnModbusModuleRead8DI8RO);
            module.OnModbusModuleRead16DI += new ModbusModuleRead16DIEventHandler(Module_OnModbusModuleRead16DI);
            module.OnModbusModuleRead6RO += new ModbusModuleRead6ROEventHandler(module_OnModbusModuleRead6RO);
            module.OnModbusModuleRead16DO += new ModbusModuleRead16DOEventHandler(Module_OnModbusModuleRead16DO);
            module.OnModbusModuleRead16RO += new ModbusModuleRead16ROEventHandler(module_OnModbusModuleRead16RO);
            module.OnModbusModuleRead6TI += new ModbusModuleRead6TIEventHandler(module_OnModbusModuleRead6TI);
            module.OnModbusModuleRead8AI2DO += new ModbusModuleRead8AI2DOEventHandler(Module_OnModbusModuleRead8AI2DO);
            module.OnModbusModuleRead8AO += new ModbusModuleRead8AOEventHandler(module_OnModbusModuleRead8AO);
            module.OnModbusModuleRead8TO += new ModbusModuleRead8TOEventHandler(Module_OnModbusModuleRead8TO);
            module.OnModbusModuleRead4DI += new ModbusModuleRead4DIEventHandler(Module_OnModbusModuleRead4DI);
            module.OnModbusModuleRead4DO += new ModbusModuleRead4DOEventHandler(Module_OnModbusModuleRead4DO);
            module.OnModbusModuleRead2I2O += new ModbusModuleRead2I2OEventHandler(Module_OnModbusModuleRead2I2O);
            module.OnModbusModuleRead1AI += new ModbusModuleRead1AIEventHandler(Module_OnModbusModuleRead1AI);
            module.OnModbusModuleRead1AO += new ModbusModuleRead1AOEventHandler(module_OnModbusModuleRead1AO);
            module.OnModbusModuleRead1TI1DO += new ModbusModuleRead1TI1DOEventHandler(Module_OnModbusModuleRead1TI1DO);
            module.OnModbusModuleReadETH += new ModbusModuleReadETHEventHandler(Module_OnModbusModuleReadETH);
            this.CenterToScreen();
            // The reader reports progress on this event; see Update_ProgressChanged.
            module.backgroundReader.ProgressChanged += new ProgressChangedEventHandler(Update_ProgressChanged);

            module.window = this;

            module.CheckDevicePresent();

            new SoftwareChecker();
        }

        private void LangComboBox_SelectedIndexChanged(object sender, EventArgs e)
        {
            // The combo's item order must match the order of the cases: 0 is Polish, 1 English, 2
            // German, 3 Russian and 4 Czech. Any other index keeps the previous language and
            // resource manager, but that language is still saved.
            switch (LangComboBox.SelectedIndex)
            {
                case 0:
                    language = LanguageType.Polski;
                    rm = new ResourceManager("EVMEMEX.ModulyModbus.Konfigurator.Resources.Lang.polish", Assembly.GetExecutingAssembly());
                    break;
                case 1:
                    language = LanguageType.English;
                    rm = new ResourceManager("EVMEMEX.ModulyModbus.Konfigurator.Resources.Lang.english", Assembly.GetExecutingAssembly());
                    break;
                case 2:
                    language = LanguageType.Deutsch;
                    rm = new ResourceManager("EVMEMEX.ModulyModbus.Konfigurator.Resources.Lang.german", Assembly.GetExecutingAssembly());
                    break;
                case 3:
                    language = LanguageType.Русский;
                    rm = new ResourceManager("EVMEMEX.ModulyModbus.Konfigurator.Resources.Lang.russian", Assembly.GetExecutingAssembly());
                    break;
                case 4:
                    language = LanguageType.Český;
                    rm = new ResourceManager("EVMEMEX.ModulyModbus.Konfigurator.Resources.Lang.czech", Assembly.GetExecutingAssembly());
                    break;
            }
            // CreateSubKey opens the key under HKEY_CURRENT_USER, creating it the first time. The
            // language is stored as its enum name, which InitialTranslate parses back.
            using (RegistryKey key = Registry.CurrentUser.CreateSubKey(@"Software\EVMEMEX\Konfigurator Modbus"))
                key.SetValue("Language", language.ToString());

            ChangeLanguage();
        }

        /// <summary>Picks the language saved in the registry, Polski when none is.</summary>
        void InitialTranslate()
        {
            object saved;
            using (RegistryKey key = Registry.CurrentUser.CreateSubKey(@"Software\EVMEMEX\Konfigurator Modbus"))
                saved = key.GetValue("Language", LanguageType.Polski.ToString());
            // The enum's numeric value is used as the combo index, so LanguageType's members must
            // be declared in the combo's item order. A stored name that is not an enum member
            // makes Enum.Parse throw.
            LangComboBox.SelectedIndex = (int)Enum.Parse(typeof(LanguageType), saved.ToString());
        }

        void ChangeLanguage()
        {
            saveToolTip.SetToolTip(saveButton, _("SAVE"));
            uploadToolTip.SetToolTip(sendToDevice, _("SEND"));
            downloadToolTip.SetToolTip(connectButton, _("RELOAD"));
            onlineTooltip.SetToolTip(connectionButton, _("ONLINE"));
            checkFirmwareButton.Text = _("CHECK_FIRMWARE");
            tabPageTransmisja.Text = _("TRANSMISSION");
            // Redraws the status label, because its text also comes from the resources that were
            // just swapped.
            ShowUSBStatus();
        }

        void ShowUSBStatus()
        {
            // Only the NotFound and Connected states set a text. Any other value leaves the label
            // as it is, which is empty at startup.
            switch (USBStatusValue)
            {
                case USBStatusType.NotFound:
                    USBStatus.Text = _("DEVICE_NOT_FOUND");
                    break;
                case USBStatusType.Connected:
                    USBStatus.Text = _("DEVICE_CONNECTED");
                    break;
            }
        }

        /// <summary>
        /// Looks a key up in the current language. When a key has no entry the key itself is
        /// returned, so a missing translation shows up in the UI as its key. rm must already have
        /// been set by a language selection, or the lookup fails.
        /// </summary>
        public static string _(string key)
        {
            var result = rm.GetString(key);
            return result ?? key;
        }

        /// <summary>
        /// Raised from the module's reader, not the UI thread, so every control write is wrapped in
        /// Invoke on that control. Invoke blocks until the lambda has run. That keeps the shared
        /// loop variable i at the current iteration's value inside the lambda; a non-blocking call
        /// would see i after the loop had moved on.
        /// </summary>
        void Module_OnModbusModuleRead4DI(object sender, MOD4DIData args)
        {
            for (int i = 0; i < 0x04; i++)
            {
                // Names use the index in hex, so the four LEDs are MOD4DIcbDI0 to MOD4DIcbDI3.
                // Controls.Find searches all nested children, and [0] throws if the control is
                // missing. Bit i of Inputs drives LED i: Inputs 0b0101 turns on LEDs 0 and 2.
                groupBox4DI.Controls.Find("MOD4DIcbDI" + string.Format("{0:X}", i), true)[0].Invoke((Action)(() =>
                {
                    (groupBox4DI.Controls.Find("MOD4DIcbDI" + string.Format("{0:X}", i), true)[0] as LED.LED).Active = Convert.ToBoolean(args.Inputs & (1 << i));
                }));
            }

            for (int i = 0; i < 0x04; i++)
            {
                groupBox4DI.Controls["tlpi"].Controls["MOD4DIif" + string.Format("{0:X}", i)].Invoke((Action)(() =>
                {
                    // Every field below is copied only when its read succeeded, so a failed read
                    // leaves the last value on screen. The raw input bits above are always shown.
                    if (args.InputsFilterState == ReadState.Success)
                    {
                        (groupBox4DI.Controls["tlpi"].Controls["MOD4DIif" + string.Format("{0:X}", i)] as CheckBox).Checked = Convert.ToBoolean(args.InputsFilter & (1 << i));
                    }
                }));
            }




            for (int i = 0; i < 0x04; i++)
            {
                groupBox4DI.Controls["tlp"].Controls["MOD4DIcnt" + string.Format("{0:X}", i)].Invoke((Action)(() =>
                {
                    // Counters carry one read state for each channel, so one counter can update
                    // while another keeps its old text.
                    if (args.CounterState[i] == ReadState.Success)
                    {
                        groupBox4DI.Controls["tlp"].Controls["MOD4DIcnt" + string.Format("{0:X}", i)].Text = args.Counter[i].ToString();
                    }
                }));
            }

            for (int i = 0; i < 0x04; i++)
            {
                groupBox4DI.Controls["tlp"].Controls["MOD4DIccnt" + string.Format("{0:X}", i)].Invoke((Action)(() =>
                {
                    if (args.CCounterState[i] == ReadState.Success)
                    {
                        groupBox4DI.Controls["tlp"].Controls["MOD4DIccnt" + string.Format("{0:X}", i)].Text = args.CCounter[i].ToString();
                    }
                }));
            }

            for (int i = 0; i < 0x04; i++)
            {
                groupBox4DI.Controls["tlp"].Controls["MOD4DIcc" + string.Format("{0:X}", i)].Invoke((Action)(() =>
                {
                    if (args.CaptureState == ReadState.Success)
                    {
                        (groupBox4DI.Controls["tlp"].Controls["MOD4DIcc" + string.Format("{0:X}", i)] as CheckBox).Checked = Convert.ToBoolean(args.Capture & (1 << i));
                    }
                }));
            }

            for (int i = 0; i < 0x04; i++)
            {
                groupBox4DI.Controls["tlp"].Controls["MOD4DIcs" + string.Format("{0:X}", i)].Invoke((Action)(() =>
                {
                    if (args.StatusState == ReadState.Success)
                    {
                        (groupBox4DI.Controls["tlp"].Controls["MOD4DIcs" + string.Format("{0:X}", i)] as CheckBox).Checked = Convert.ToBoolean(args.Status & (1 << i));
                    }
                }));
            }


            // The counter configuration is written to MOD4DI's data and not to a control, so it
            // needs no Invoke.
            for (int i = 0; i < 0x04; i++)
            {
                if (args.CounterCfgState[i] == ReadState.Success)
                {
                    MOD4DI.Data.CounterCfg[i] = args.CounterCfg[i];
                }
            }
        }

        void Module_OnSpecifiedDeviceArrived(object sender, EventArgs e)
        {
            // Device events arrive off the UI thread. The status change and the resumption of
            // polling are therefore both marshalled onto it.
            Invoke((Action)(() =>
            {
                USBStatusValue = USBStatusType.Connected;
                ShowUSBStatus();
                PauseModule(false);
            }));
        }

        void Module_OnSpecifiedDeviceRemoved(object sender, EventArgs e)
        {
            Invoke((Action)(() =>
            {
                USBStatusValue = USBStatusType.NotFound;
                DeviceType.Text = "";
                // A device connected later counts as new, so its recognition selects its tab
                // again.
                firstRecognition = true;
                ShowUSBStatus();
                PauseModule(true);
            }));
        }

        void Module_OnModbusModuleRecognizedType(object sender, ModbusModuleType type)
        {
            Invoke((Action)(() =>
            {
                DeviceType.Text = _(type.ToString());
                // Tab switching happens only once per connection. Later recognitions refresh just
                // the type label, so a tab the user has chosen stays selected.
                if (firstRecognition)
                {
                    firstRecognition = false;
                    ShowModuleTab(ModuleTab(type));
                }
                // Passes the current static pause flag back in, so the controls for the newly
                // recognised module reflect whether polling is paused.
                PauseModule(ModbusModule.Paused);
            }));
        }

        void Update_ProgressChanged(object sender, ProgressChangedEventArgs e)
        {
            // While polling is paused, progress reports leave the transmission controls as they
            // are.
            if (!ModbusModule.Paused)
            {
                RestoreTransmissionControls();
            }
        }

        void Module_OnModbusModuleRead8DI8DO(object sender, MOD8DI8DOData args)
        {
            ModuleWindow.SetBits(groupBox8DI8DOIn, "MOD8DI8DOcbDI", args.Inputs);
            ModuleWindow.SetBits(groupBox8DI8DOOut, "MOD8DI8DOcbDO", args.Outputs);
        }

        void module_OnModbusModuleRead8DI8RO(object sender, MOD8DI8ROData args)
        {
            ModuleWindow.SetBits(groupBox8DI8ROIn, "MOD8DI8ROcbDI", args.Inputs);
            ModuleWindow.SetBits(groupBox8DI8ROOut, "MOD8DI8ROcbDO", args.Outputs);
        }

        void Module_OnModbusModuleRead16DI(object sender, MOD16DIData args)
        {
            ModuleWindow.SetBits(groupBox16DI, "MOD16DIcbDI", args.Inputs);
            ModuleWindow.SetBits(groupBox16DI, "MOD16DIif", args.InputsFilter);
        }

        void module_OnModbusModuleRead6RO(object sender, MOD6ROData args) => ModuleWindow.SetBits(groupBox6RO, "MOD6ROcbDO", args.Outputs);

        void Module_OnModbusModuleRead16DO(object sender, MOD16DOData args) => ModuleWindow.SetBits(groupBox16DO, "MOD16DOcbDO", args.Outputs);

        void module_OnModbusModuleRead16RO(object sender, MOD16ROData args) => ModuleWindow.SetBits(groupBox16RO, "MOD16ROcbDO", args.Outputs);

        void module_OnModbusModuleRead6TI(object sender, MOD6TIData args)
        {
            // Each raw temperature is converted to text in degrees before it is shown; see
            // Degrees.
            ModuleWindow.Set(groupBox6TI, "MOD6TIval", args.Values.Select(Degrees));
            ModuleWindow.SetBits(groupBox6TI, "MOD6TIif", args.InputsFilter);
        }

        void Module_OnModbusModuleRead8AI2DO(object sender, MOD8AI2DOData args)
        {
            ModuleWindow.Set(groupBox8AI2DO, "MOD8AI2DOval", args.Values);
            ModuleWindow.SetBits(groupBox8AI2DO, "MOD8AI2DOif", args.InputsFilter);
            ModuleWindow.SetBits(groupBox8AI2DO, "MOD8AI2DOcbDO", args.Outputs);
        }

        void module_OnModbusModuleRead8AO(object sender, MOD8AOData args) => ModuleWindow.Set(groupBox8AO, "MOD8AOao", args.Values);

        void Module_OnModbusModuleRead8TO(object sender, MOD8TOData args) => ModuleWindow.SetBits(groupBox8TO, "MOD8TOcbDO", args.Outputs);

        void Module_OnModbusModuleRead4DO(object sender, MOD4DOData args) => ModuleWindow.SetBits(groupBox4DO, "MOD4DOcbDO", args.Outputs);

        void Module_OnModbusModuleRead2I2O(object sender, MOD2I2OData args)
        {
            ModuleWindow.SetBits(groupBox2I2OIn, "MOD2I2OcbDI", args.Inputs);
            ModuleWindow.SetBits(groupBox2I2OOut, "MOD2I2OcbDO", args.Outputs);
        }

        void Module_OnModbusModuleRead1AI(object sender, MOD1AIData args)
        {
            // Single-channel modules wrap their one value in an array so they can use the same Set
            // helper as the multi-channel ones.
            ModuleWindow.Set(groupBox1AI, "MOD1AIval", new[] { args.Value });
            ModuleWindow.SetBits(groupBox1AI, "MOD1AIif", args.InputsFilter);
        }

        void module_OnModbusModuleRead1AO(object sender, MOD1AOData args)
        {
            ModuleWindow.Set(groupBox1AOIn, "MOD1AOval", new[] { args.Input });
            ModuleWindow.Set(groupBox1AOut, "MOD1AOao", new[] { args.Output });
        }

        void Module_OnModbusModuleRead1TI1DO(object sender, MOD1TI1DOData args)
        {
            ModuleWindow.Set(groupBox1TI1DO, "MOD1TI1DOval", new[] { Degrees(args.Value) });
            ModuleWindow.SetBits(groupBox1TI1DO, "MOD1TI1DOcbDO", args.Outputs);
        }

        void Module_OnModbusModuleReadETH(object sender, MODETHData args)
        {
            ModuleWindow.SetBits(modEthInputGroup, "MODETHcbDI", args.Inputs);
            ModuleWindow.SetBits(modEthOutputGroup, "MODETHcbDO", args.Outputs);
        }

        // Temperatures come in tenths of a degree.
        static string Degrees(short value)
        {
            // Dividing by 10.0 keeps the fraction that integer division would drop. For example,
            // 235 gives "23.5" and -5 gives "-0.5", with the current culture's decimal separator.
            return (value / 10.0).ToString("0.0");
        }

        void CheckFirmwareButton_Click(object sender, EventArgs e)
        {
            // The checker enables the button again when it is done.
            checkFirmwareButton.Enabled = false;
            // RunWorkerAsync throws InvalidOperationException if the worker is already busy, and
            // the disabled button keeps a second click from reaching it.
            firmwareChecker.RunWorkerAsync();
        }

        /// <summary>
        /// Runs on a worker thread, so the notifier and the button are only touched through Invoke.
        /// The remote list is read first, and a failure there throws out of this method. Each
        /// remote entry is then either added, upgraded, refreshed or left alone. The names of every
        /// module whose file was fetched are collected in updatedFirmwares for the final message.
        /// </summary>
        void FirmwareChecker_DoWork(object sender, DoWorkEventArgs e)
        {
            String updatedFirmwares = "";
            // Reloads the local list here as well, so that edits made by the previous check are
            // picked up before anything is compared.
            LoadLocalFirmwares();
            //download remote xml
            remoteFirmwares.Clear();
            XmlTextReader reader = new XmlTextReader(Branding.FirmwareXMLLocation);
            ParseFirmwares(reader, remoteFirmwares);
            reader.Close();
            if (File.Exists(Application.UserAppDataPath + "/Firmware/firmwares.xml"))
            {
                reader = new XmlTextReader(Application.UserAppDataPath + "/Firmware/firmwares.xml");
                ParseFirmwares(reader, localFirmwares);
                reader.Close();
                // Only remote entries are visited. A type that exists only in the local list is
                // kept and never checked.
                foreach (var fwr in remoteFirmwares)
                {
                    if (localFirmwares.ContainsKey(fwr.Key))
                    {
                        // Compares with System.Version, field by field: 1.10 is newer than 1.9.
                        if (fwr.Value.version > localFirmwares[fwr.Key].version)
                        {
                            updatedFirmwares += _(fwr.Key) + ", ";
                            Console.WriteLine("sciagam " + fwr.Key);
                            WebClient client = new WebClient();
                            client.DownloadFile(fwr.Value.url, Application.UserAppDataPath + "/Firmware/" + Path.GetFileName(fwr.Value.url));
                            XDocument doc = XDocument.Load(Application.UserAppDataPath + "/Firmware/firmwares.xml");
                            // Finds every module element whose type text equals this type's name
                            // and rewrites its version and file path in place. The path is stored
                            // relative to the user's application data folder.
                            IEnumerable<XElement> modules = from el in doc.Descendants("module") where (string)el.Element("type") == fwr.Value.type.ToString() select el;
                            foreach (XElement el in modules)
                            {
                                el.SetElementValue("version", fwr.Value.version);
                                el.SetElementValue("url", "/Firmware/" + Path.GetFileName(fwr.Value.url));
                            }
                            doc.Save(Application.UserAppDataPath + "/Firmware/firmwares.xml");
                        }
                        else
                        {
                            Console.WriteLine(_(fwr.Key) + " aktualny");
                            // The recorded path is relative, for example /Firmware/name, so it is
                            // appended to the application data folder before the check.
                            if (!File.Exists(Application.UserAppDataPath + localFirmwares[fwr.Key].url))
                            {
                                Console.WriteLine("Brakuje pliku, ściągam");
                                var client = new WebClient();
                                client.DownloadFile(fwr.Value.url, Application.UserAppDataPath + "/Firmware/" + Path.GetFileName(fwr.Value.url));
                                updatedFirmwares += _(fwr.Key) + ", ";
                            }
                            else
                            {
                                var client = new WebClient();
                                // At the same version, the remote file is fetched into memory and
                                // compared byte by byte with the local copy. The file is written
                                // again only when the two differ.
                                byte[] remoteData = client.DownloadData(fwr.Value.url);
                                byte[] localData = File.ReadAllBytes(Application.UserAppDataPath + "/Firmware/" + Path.GetFileName(fwr.Value.url));
                                if (ArraysEqual<byte>(remoteData, localData) == false)
                                {
                                    Console.WriteLine("Błędny plik, ściągam");
                                    client.DownloadFile(fwr.Value.url, Application.UserAppDataPath + "/Firmware/" + Path.GetFileName(fwr.Value.url));
                                    updatedFirmwares += _(fwr.Key) + ", ";
                                }
                            }
                        }
                    }
                    else
                    {
                        Console.WriteLine("dodaje " + fwr.Key);
                        WebClient client = new WebClient();
                        client.DownloadFile(fwr.Value.url, Application.UserAppDataPath + "/Firmware/" + Path.GetFileName(fwr.Value.url));
                        updatedFirmwares += _(fwr.Key) + ", ";
                        // Adds a module element for the new type to the end of the existing list,
                        // using the same relative path form as the other entries.
                        XDocument doc = XDocument.Load(Application.UserAppDataPath + "/Firmware/firmwares.xml");
                        doc.Element("firmwares").Add(new XElement("module",
                           new XElement("type", fwr.Value.type),
                           new XElement("version", fwr.Value.version),
                           new XElement("url", "/Firmware/" + Path.GetFileName(fwr.Value.url))
                       ));
                        doc.Save(Application.UserAppDataPath + "/Firmware/firmwares.xml");
                    }
                }
            }
            else
            {
                // With no local list, every remote firmware is downloaded and a new list is built
                // from them, so each one is reported as updated.
                XDocument filesDoc = new XDocument(new XDeclaration("1.0", "utf-8", null));
                XElement firmwaresEl = new XElement("firmwares");
                filesDoc.Add(firmwaresEl);
                foreach (var fwr in remoteFirmwares)
                {
                    WebClient client = new WebClient();
                    client.DownloadFile(fwr.Value.url, Application.UserAppDataPath + "/Firmware/" + Path.GetFileName(fwr.Value.url));
                    filesDoc.Element("firmwares").Add(new XElement("module",
                     new XElement("type", fwr.Value.type),
                     new XElement("version", fwr.Value.version),
                     new XElement("url", "/Firmware/" + Path.GetFileName(fwr.Value.url))
                 ));
                    updatedFirmwares += _(fwr.Key) + ", ";
                }
                filesDoc.Save(Application.UserAppDataPath + "/Firmware/firmwares.xml");
                // Reads the list just written into localFirmwares, so the in-memory copy matches
                // the file.
                reader = new XmlTextReader(Application.UserAppDataPath + "/Firmware/firmwares.xml");
                ParseFirmwares(reader, localFirmwares);
                reader.Close();
            }
            if (updatedFirmwares.Length > 0)
            {
                // Each name was followed by ", ", so Remove trims the last two characters. For
                // example "A, B, " becomes "A, B", and then "." is appended.
                taskbarNotifier.Invoke(
                              (Action)(() => { taskbarNotifier.Show("update", _("NEW_FIRMWARE_AVAILABLE") + updatedFirmwares.Remove(updatedFirmwares.Length - 2) + ".", 1000, 2000, 1000); }));
            }
            else
            {
                taskbarNotifier.Invoke(
                              (Action)(() => { taskbarNotifier.Show("update", _("NO_NEW_FIRMWARE"), 1000, 2000, 1000); }));
            }
            checkFirmwareButton.Invoke((Action)(() => { checkFirmwareButton.Enabled = true; }));
            LoadLocalFirmwares();
        }

        /// <summary>
        /// Streams the XML and tracks the name of the last element that was opened. Text found
        /// under version, type or url is stored on the current Firmware. Each new module element
        /// stores the previous Firmware under its type name, and the last one is stored after the
        /// loop, so an entry of the same type that comes later replaces an earlier one.
        /// </summary>
        void ParseFirmwares(XmlTextReader reader, Dictionary<String, Firmware> firmwares)
        {
            // With no resolver, the reader fetches no external resources such as DTDs while the
            // list is parsed.
            reader.XmlResolver = null;
            // A local list that can't be read counts as none; a remote one fails the check.
            try
            {
                reader.MoveToContent();
            }
            catch when (firmwares != remoteFirmwares)
            {
                return;
            }
            Firmware fw = null;
            string elementName = "";
            while (reader.Read())
            {
                if (reader.NodeType == XmlNodeType.Element)
                {
                    elementName = reader.Name;

                    if (elementName == "module")
                    {
                        if (fw != null)
                        {
                            // Remove followed by Add gives the same result as assigning through
                            // the indexer: the last entry for a type wins.
                            if (!firmwares.ContainsKey(fw.type.ToString()))
                            {
                                firmwares.Add(fw.type.ToString(), fw);
                            }
                            else
                            {
                                firmwares.Remove(fw.type.ToString());
                                firmwares.Add(fw.type.ToString(), fw);
                            }
                        }

                        fw = new Firmware();

                    }

                }
                else if (reader.NodeType == XmlNodeType.Text)
                {
                    if (reader.HasValue)
                    {
                        // Whitespace between elements has its own node type and is never seen
                        // here. Text is taken only while the last opened element is one of these
                        // three names.
                        switch (elementName)
                        {
                            case "version":
                                // The Version constructor throws on text it cannot parse, which
                                // fails the whole parse.
                                fw.version = new Version(reader.Value);
                                break;
                            case "type":
                                try
                                {
                                    // The match ignores case. A type name that is not recognised
                                    // becomes Unknown, so all such entries share one key and only
                                    // the last of them is kept.
                                    fw.type = (ModbusModuleType)Enum.Parse(typeof(ModbusModuleType), reader.Value, true);
                                }
                                catch
                                {
                                    fw.type = ModbusModuleType.Unknown;
                                }
                                break;
                            case "url":
                                fw.url = reader.Value;
                                break;
                        }
                    }
                }
            }

            // The last module has no following module element to trigger its storage, so it is
            // stored here.
            if (fw != null)
            {
                if (!firmwares.ContainsKey(fw.type.ToString()))
                {
                    firmwares.Add(fw.type.ToString(), fw);
                }
                else
                {
                    firmwares.Remove(fw.type.ToString());
                    firmwares.Add(fw.type.ToString(), fw);
                }
            }
        }

        static bool ArraysEqual<T>(T[] a1, T[] a2)
        {
            // This also returns true when both arrays are null.
            if (ReferenceEquals(a1, a2))
                return true;

            if (a1 == null || a2 == null)
                return false;

            if (a1.Length != a2.Length)
                return false;

            // The default comparer compares bytes by value. For example, {1,2} equals {1,2}, while
            // {1,2} and {1,3} differ at index 1.
            EqualityComparer<T> comparer = EqualityComparer<T>.Default;
            for (int i = 0; i < a1.Length; i++)
            {
                if (!comparer.Equals(a1[i], a2[i])) return false;
            }
            return true;
        }

        private void LoadLocalFirmwares()
        {
            // With no local list, localFirmwares keeps whatever it already holds, which is empty
            // at startup.
            if (File.Exists(Application.UserAppDataPath + "/Firmware/firmwares.xml"))
            {
                XmlTextReader reader = new XmlTextReader(Application.UserAppDataPath + "/Firmware/firmwares.xml");
                ParseFirmwares(reader, localFirmwares);
                reader.Close();
            }
        }
    }
}

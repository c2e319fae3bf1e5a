/*
 * Drives the real configurator window end to end. Each test posts its body to one shared STA
 * thread, and UsbHidPort answers the window from a register file named by STUB_MODULE, which the
 * tests write and read. Private controls are reached by reflection. Until keeps pumping messages
 * while it polls, so background reads and dialogs can progress. Tests run one at a time because
 * they share that thread, the environment variable, ModbusModule's static state and a fixed HTTP
 * port.
 */
using EVMEMEX.LED;
using EVMEMEX.ModulyModbus.Konfigurator;
using EVMEMEX.ModulyModbus.Konfigurator.Modules;
using EVMEMEX.ModulyModbus.Konfigurator.Properties;
using Microsoft.Win32;
using System;
using System.Collections.Concurrent;
using System.ComponentModel;
using System.Configuration;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Reflection;
using System.Runtime.ExceptionServices;
using System.Threading;
using System.Windows.Forms;
using System.Xml.Linq;
using Xunit;

// One window thread for all the tests, as the program has one.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

public class KonfiguratorTests : IDisposable
{
    /// <summary>
    /// GetTempFileName creates the file; the constructor deletes it so that a test starts with no
    /// module plugged.
    /// </summary>
    readonly string module = Path.GetTempFileName();
    /// <summary>
    /// Queue of work for the single window thread; Run adds to it and the static constructor's
    /// thread drains it.
    /// </summary>
    static readonly BlockingCollection<Action> window = new BlockingCollection<Action>();

    static KonfiguratorTests()
    {
        // Loops forever over the queue. As a background thread it does not keep the test process
        // alive.
        Thread thread = new Thread(() => { foreach (Action action in window.GetConsumingEnumerable()) action(); }) { IsBackground = true };
        // STA is needed by Windows Forms, including the save file dialog that Save drives.
        thread.SetApartmentState(ApartmentState.STA);
        thread.Start();
    }

    public KonfiguratorTests()
    {
        File.Delete(module);
        // UsbHidPort reads this variable on every transfer, so the file's presence alone decides
        // whether a module is plugged.
        Environment.SetEnvironmentVariable("STUB_MODULE", module);
    }

    public void Dispose() => File.Delete(module);

    // Plugs a module holding "address=value ...".
    void Plug(string registers) => File.WriteAllText(module, registers.Replace(' ', '\n'));

    /// <summary>
    /// Unplugs, waits until the window shows no device type, then plugs again, so the window sees a
    /// new module rather than changed registers.
    /// </summary>
    void Replug(Konfigurator k, string registers)
    {
        File.Delete(module);
        Until(() => Text(k, "DeviceType") == "");
        Plug(registers);
        Until(() => Text(k, "DeviceType") != "");
    }

    /// <summary>
    /// UsbHidPort writes only nonzero registers, so Single fails for a register that was written as
    /// 0.
    /// </summary>
    int Register(string address) => File.ReadAllLines(module).Where(l => l.StartsWith(address + "=")).Select(l => int.Parse(l.Split('=')[1])).Single();

    /// <summary>
    /// Builds, shows and disposes a fresh window on the window thread, while the calling thread
    /// blocks on done.
    /// </summary>
    static void Run(Action<Konfigurator> test)
    {
        ExceptionDispatchInfo error = null;
        ManualResetEventSlim done = new ManualResetEventSlim();
        window.Add(() =>
        {
            using (Konfigurator k = new Konfigurator())
            {
                k.Show();
                // The exception is captured here and rethrown on the test thread with its original
                // stack, so xUnit reports it there.
                try { test(k); } catch (Exception e) { error = ExceptionDispatchInfo.Capture(e); }
            }
            done.Set();
        });
        done.Wait();
        // Null when the test passed.
        error?.Throw();
    }

    /// <summary>
    /// Polls every 20 ms for up to 15 s, calling DoEvents so that the window's messages and timers
    /// keep running on this thread.
    /// </summary>
    static void Until(Func<bool> condition)
    {
        for (DateTime end = DateTime.Now.AddSeconds(15); !condition(); Thread.Sleep(20))
        {
            Assert.True(DateTime.Now < end, "timed out");
            Application.DoEvents();
        }
    }

    /// <summary>
    /// Reuses Until so the window stays responsive while waiting.
    /// </summary>
    static void Wait(double seconds)
    {
        DateTime end = DateTime.Now.AddSeconds(seconds);
        Until(() => DateTime.Now > end);
    }

    /// <summary>
    /// Reads a private instance field of Konfigurator by name; a wrong name makes GetField return
    /// null and the call throw.
    /// </summary>
    static T F<T>(Konfigurator k, string name) => (T)typeof(Konfigurator).GetField(name, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(k);
    static string Text(Konfigurator k, string name) => F<Control>(k, name).Text;
    static void Click(Konfigurator k, string name) => F<Button>(k, name).PerformClick();
    static TabPage[] Pages(Konfigurator k) => F<TabControl>(k, "tabControl1").TabPages.Cast<TabPage>().ToArray();

    /// <summary>
    /// Turns a control into the string the assertions compare: Active for a LED, Checked for a
    /// check box, Value for a number, otherwise Text, matching the kinds ModuleWindow.Set writes.
    /// </summary>
    static string State(Konfigurator k, string name)
    {
        Control c = k.Controls.Find(name, true)[0];
        return c is LED led ? led.Active.ToString() : c is CheckBox box ? box.Checked.ToString() : c is NumericUpDown number ? number.Value.ToString() : c.Text;
    }

    // Clicks save, then saves as file in the file dialog, or closes the modal window that opens instead. Gives its title.
    static string Save(Konfigurator k, string file = null)
    {
        string title = null;
        // The timer ticks on this thread inside the modal loop that PerformClick enters, so it can
        // act on a dialog that is already open.
        System.Windows.Forms.Timer timer = new System.Windows.Forms.Timer { Interval = 300, Enabled = true };
        timer.Tick += (sender, e) =>
        {
            // The last open modal form is the dialog the save click opened.
            Form dialog = Application.OpenForms.Cast<Form>().LastOrDefault(f => f.Modal);
            if (dialog == null) return;
            timer.Dispose();
            title = dialog.Text;
            if (file == null) dialog.Close();
            else
            {
                // The exact ComboBox type with DropDown style is the dialog's editable file name
                // box.
                dialog.Controls.OfType<ComboBox>().First(c => c.GetType() == typeof(ComboBox) && c.DropDownStyle == ComboBoxStyle.DropDown).Text = file;
                dialog.Controls.OfType<Button>().First(b => b.Text == "Save").PerformClick();
            }
        };
        Click(k, "saveButton");
        // The click returns only after the modal dialog has closed, so title is already set here.
        return title;
    }

    [Fact]
    public void StartShowsInfoVersionAndNoDevice()
    {
        // Written before the window starts so that it opens in Polish, whose not-found status text
        // is expected below.
        Registry.CurrentUser.CreateSubKey(@"Software\EVMEMEX\Konfigurator Modbus").SetValue("Language", "Polski");
        Run(k =>
        {
            // With no module, the last page is selected at start.
            Assert.Same(Pages(k).Last(), F<TabControl>(k, "tabControl1").SelectedTab);
            Assert.Equal(typeof(Konfigurator).Assembly.GetName().Version.ToString(), Text(k, "softwareVersion"));
            Assert.Equal("Nie znaleziono urządzenia", Text(k, "USBStatus"));
        });
    }

    [Fact]
    public void LanguageChangesTextsAndIsKept()
    {
        Run(k =>
        {
            ComboBox languages = F<ComboBox>(k, "LangComboBox");
            // Each of the five languages must give a distinct combination of the three texts.
            Assert.Equal(5, Enumerable.Range(0, 5).Select(i => { languages.SelectedIndex = i; return Text(k, "USBStatus") + Text(k, "checkFirmwareButton") + Text(k, "tabPageTransmisja"); }).Distinct().Count());
            // Left selected so that the second window, started at the next Run, must show that
            // language's text.
            languages.SelectedIndex = 2;
        });
        Run(k => Assert.Equal("Modul-Firmware prüfen", Text(k, "checkFirmwareButton")));
    }

    [Fact]
    public void PlugAndUnplugShowTheModule()
    {
        // Register 0 is the device type; 11 is MOD4DI in the family table below.
        Plug("0=11");
        Run(k =>
        {
            Until(() => Text(k, "DeviceType") == "MMT_4DI");
            Assert.Equal(Konfigurator._("DEVICE_CONNECTED"), Text(k, "USBStatus"));
            // A connected module shows only its page plus the transmission and info pages, and the
            // device combo is locked.
            Assert.Equal(new[] { "tabPageMOD4DI", "tabPageTransmisja", "tabPageInfo" }.Select(p => F<TabPage>(k, p)), Pages(k));
            Assert.False(F<ComboBox>(k, "currentDeviceCombo").Enabled);
            Replug(k, "0=3");
            Assert.Same(F<TabPage>(k, "tabPageMOD16DI"), Pages(k)[0]);
            File.Delete(module);
            Until(() => Text(k, "USBStatus") == Konfigurator._("DEVICE_NOT_FOUND"));
            // After unplugging, both sending and reloading are disabled.
            Assert.False(F<Button>(k, "sendToDevice").Enabled || F<Button>(k, "connectButton").Enabled);
        });
    }

    [Fact]
    public void OfflineChoiceShowsOnlyItsPage()
    {
        Run(k =>
        {
            TabPage[] all = Pages(k);
            // Offline choice i shows page i - 1, followed by the transmission and info pages.
            for (int i = 1; i <= 17; i++)
            {
                F<ComboBox>(k, "currentDeviceCombo").SelectedIndex = i;
                Assert.Equal(new[] { all[i - 1], all[17], all[18] }, Pages(k));
            }
            // Index 0 brings every page back and selects the info page.
            F<ComboBox>(k, "currentDeviceCombo").SelectedIndex = 0;
            Assert.Equal(all, Pages(k));
            Assert.Same(all[18], F<TabControl>(k, "tabControl1").SelectedTab);
        });
    }

    [Fact]
    public void FourInputsModuleShowsEachFieldGroup()
    {
        // 16=5 sets bits 0 and 2, so cbDI0 is True and cbDI1 is False.
        Plug("0=11 16=5 18=2 19=1 20=8 24=120 27=65535 28=100 32=1 35=4");
        Run(k =>
        {
            // Waits for the last value so that the whole register read has reached the page.
            Until(() => State(k, "MOD4DIcnt3") == "65535");
            Assert.Equal("True False False True 120 100 True False True", string.Join(" ", "cbDI0 cbDI1 if0 if1 cnt0 ccnt0 cc0 cs0 cs3".Split(' ').Select(c => State(k, "MOD4DI" + c))));
            // Matches registers 32 to 35, read as 1, 0, 0 and 4.
            Assert.Equal(new ushort[] { 1, 0, 0, 4 }, MOD4DI.Data.CounterCfg);
        });
    }

    [Fact]
    public void PauseOffersReadAndSendAndStopsReading()
    {
        Plug("0=4 17=1");
        Run(k =>
        {
            // Waits until reading is live and register 17=1 shows as output 0.
            Until(() => F<Button>(k, "connectionButton").BackgroundImage == Resources.online && State(k, "MOD16DOcbDO0") == "True");
            Assert.False(F<Button>(k, "sendToDevice").Enabled || F<Button>(k, "connectButton").Enabled);
            Click(k, "connectionButton");
            Assert.True(ModbusModule.Paused && F<Button>(k, "sendToDevice").Enabled && F<Button>(k, "connectButton").Enabled);
            Assert.Same(Resources.offline, F<Button>(k, "connectionButton").BackgroundImage);
            // While paused, the module changes its outputs to 2; after 1.5 s the page must still
            // show the old value.
            Plug("0=4 17=2");
            Wait(1.5);
            Assert.Equal("True", State(k, "MOD16DOcbDO0"));
            Click(k, "connectionButton");
            // Resuming reads again, so 17=2 now shows as output 1.
            Until(() => State(k, "MOD16DOcbDO1") == "True");
        });
    }

    [Fact]
    public void EveryFamilyShowsSendsAndSavesItsSettings()
    {
        // Type, class, what it shows of inputs 0101, outputs 0010, filters 0100, values 215 and -50 (a name alone: True),
        // the control then changed, the register it is sent to and its value, the element it is saved in.
        string[] families =
        {
            "1 MOD8DI8DO cbDI0,cbDO1 cbDO0 17=3 Outputs", "2 MOD8DI8RO cbDI0,cbDO1 cbDO0 17=3 Outputs", "3 MOD16DI cbDI2,if2 if0 18=5 InputsFilter",
            "4 MOD16DO cbDO1 cbDO0 17=3 Outputs", "5 MOD6RO cbDO1 cbDO0 17=3 Outputs", "6 MOD16RO cbDO1 cbDO0 17=3 Outputs", "7 MOD6TI val0=21.5,val1=-5.0,if2 if0 18=5 InputsFilter",
            "8 MOD8AI2DO val0=215,if2,cbDO1 if0 18=5 InputsFilter", "9 MOD8AO ao0=215 ao0 24=1 Values", "10 MOD8TO cbDO1 cbDO0 17=3 Outputs", "11 MOD4DI cbDI0,if2 cc0 19=1 Capture",
            "12 MOD4DO cbDO1 cbDO0 17=3 Outputs", "13 MOD2I2O cbDI0,cbDO1 cbDO0 17=3 Outputs", "14 MOD1TI1DO val0=21.5 cbDO0 17=1 Outputs", "15 MOD1AI val0=215 if0 18=1 InputsFilter",
            "16 MOD1AO ao0=215,val0=65486 ao0 24=1 Output", "17 MODETH cbDI2,cbDO1 cbDO0 17=3 Outputs"
        };
        // Target of every save.
        string file = Path.GetTempFileName();
        Run(k =>
        {
            // Saves to file and wraps its elements in one root, since the saved text is parsed as
            // a list of elements.
            XElement Saved()
            {
                File.Delete(file);
                Save(k, file);
                return XElement.Parse("<r>" + File.ReadAllText(file) + "</r>");
            }
            Until(() => F<Button>(k, "connectButton").BackgroundImage != null);
            // Saving with no module chosen opens a modal box titled MSG_ERROR, which Save closes.
            Assert.Equal(Konfigurator._("MSG_ERROR"), Save(k));
            F<ComboBox>(k, "currentDeviceCombo").SelectedIndex = 5;
            // Offline choice 5 is MOD6RO, whose settings are saved with the transmission settings.
            Assert.Equal("MOD6RO Transmission", string.Join(" ", Saved().Elements().Select(e => e.Name)));
            foreach (string[] f in families.Select(f => f.Split(' ')))
            {
                // 16=5 gives inputs 0101, 17=2 outputs 0010 and 18=4 filters 0100; 25=65486 is -50
                // as a 16-bit two's complement value.
                Replug(k, "0=" + f[0] + " 16=5 17=2 18=4 24=215 25=65486");
                // An entry with no '=' expects True, because appending "=True" and taking the part
                // after the first '=' gives either the given value or True. A '.' becomes the
                // culture's decimal separator, which is read from 0.5 formatted as "0.0". For
                // example, val0=21.5 expects "21,5" under a comma culture.
                Until(() => f[2].Split(',').All(c => State(k, f[1] + c.Split('=')[0]) == (c + "=True").Split('=')[1].Replace(".", (0.5).ToString("0.0").Substring(1, 1))));
                // Pauses reading so that the next read does not overwrite the control changed
                // below.
                Click(k, "connectionButton");
                Control control = k.Controls.Find(f[1] + f[3], true)[0];
                if (control is CheckBox box) box.Checked = true; else ((NumericUpDown)control).Value = 1;
                F<ComboBox>(k, "baudrateCmb").SelectedIndex = 6;
                Click(k, "sendToDevice");
                string[] sent = f[4].Split('=');
                // For example, ticking cbDO0 on outputs 2 gives 17=3, and ticking if0 on filters 4
                // gives 18=5. Register 2 receives baud rate choice 6.
                Assert.Equal(sent[1] + " 6", Register(sent[0]) + " " + Register("2"));
                // Waits until the window's copy of the header has taken the new baud rate.
                Until(() => ModbusModule.modbusHeader.registers[2] == 6 && F<ComboBox>(k, "baudrateCmb").SelectedIndex == 6);
                XElement saved = Saved();
                Assert.Equal(sent[1], saved.Element(f[1]).Element(f[5]).Value.Split(',')[0]);
                // Baud rate choice 6 is saved as 115200.
                Assert.Equal("115200", saved.Element("Transmission").Element("Baudrate").Value);
            }
        });
        File.Delete(file);
    }

    [Fact]
    public void ReloadPutsBackTheModulesTransmission()
    {
        // Registers 2 to 6 feed the five combos in order; register 4 is absent, so it reads 0.
        Plug("0=11 2=5 3=2 5=1 6=1");
        Run(k =>
        {
            ComboBox[] combos = "baudrateCmb parityCmb dataBitsCmb stopBitsCmb modbusTypeCmb".Split(' ').Select(c => F<ComboBox>(k, c)).ToArray();
            Until(() => combos[0].SelectedIndex == 5);
            Click(k, "connectionButton");
            // While paused, these choices must survive a read interval.
            foreach (ComboBox combo in combos) combo.SelectedIndex = 1;
            Wait(1);
            Assert.Equal(1, combos[0].SelectedIndex);
            Click(k, "connectButton");
            // The reload button puts back the module's values and resumes reading.
            Assert.Equal(new[] { 5, 2, 0, 1, 1 }, combos.Select(c => c.SelectedIndex));
            Assert.False(ModbusModule.Paused);
        });
    }

    [Fact]
    public void RegistersTravelAsModbusRtuFrames()
    {
        // The CRC is returned with its low byte sent first, as UsbHidPort compares it.
        Assert.Equal(0x0A84, ModbusModule.Crc(new byte[] { 1, 3, 0, 0, 0, 1 }, 6));
        ushort[] values = new ushort[2];
        // No module file means no answer.
        Assert.Equal(ReadState.Error, ModbusModule.ReadRegisters(0, values));
        Plug("0=11 63=7");
        // Two registers from 63 run past the 64-register table, so the module answers with an
        // exception.
        Assert.Equal(ReadState.Error, ModbusModule.ReadRegisters(63, values));
        Assert.Equal(ReadState.Success, ModbusModule.WriteRegisters(62, 9));
        Assert.Equal(ReadState.Success, ModbusModule.ReadRegisters(62, values));
        // The value written at 62 comes back together with 63=7.
        Assert.Equal(new ushort[] { 9, 7 }, values);
    }

    // The update server stand-in, serving a copy of stubs/server.
    class Server : IDisposable
    {
        /// <summary>
        /// A random folder, so each server starts from a fresh copy of the files.
        /// </summary>
        public readonly string Folder = Path.GetTempPath() + Path.GetRandomFileName() + "/";
        readonly Process process;

        public Server()
        {
            Directory.CreateDirectory(Folder);
            // The path climbs four folders from the test binaries to reach stubs/server.
            foreach (string file in Directory.GetFiles(AppDomain.CurrentDomain.BaseDirectory + "/../../../../stubs/server")) File.Copy(file, Folder + Path.GetFileName(file));
            // The port and address are fixed, so only one server can run at a time.
            process = Process.Start(new ProcessStartInfo("python3", "-m http.server 8000 --bind 127.0.0.1 --directory " + Folder) { UseShellExecute = false, RedirectStandardError = true });
            // Returns only once software.xml can be downloaded.
            Until(() => { try { return new WebClient().DownloadString("http://127.0.0.1:8000/software.xml") != null; } catch (WebException) { return false; } });
        }

        public void Dispose()
        {
            // Dispose can run twice, as the firmware test stops the server early, so only a live
            // process is killed.
            if (!process.HasExited) process.Kill();
            process.WaitForExit();
        }
    }

    [Fact]
    public void FirmwareCheckDownloadsWhatIsNewOrChanged()
    {
        // Deleted so that the first check finds every firmware new.
        string local = Application.UserAppDataPath + "/Firmware/";
        if (Directory.Exists(local)) Directory.Delete(local, true);
        using (Server server = new Server())
        {
            Run(k =>
            {
                string Check()
                {
                    Click(k, "checkFirmwareButton");
                    // The check is over when the button is enabled again and the worker is idle;
                    // the notifier's first control holds the text.
                    Until(() => F<Button>(k, "checkFirmwareButton").Enabled && !F<BackgroundWorker>(k, "firmwareChecker").IsBusy);
                    return F<TaskbarNotifier>(k, "taskbarNotifier").Controls[0].Text;
                }
                // The first check lists both firmwares and stores their files locally.
                Assert.Equal(Konfigurator._("NEW_FIRMWARE_AVAILABLE") + "MMT_4DI, MMT_6TE.", Check());
                Assert.Equal(File.ReadAllText(server.Folder + "MMT_6TE.hex"), File.ReadAllText(local + "MMT_6TE.hex"));
                Assert.Equal(Konfigurator._("NO_NEW_FIRMWARE"), Check());
                // Raising the version in firmwares.xml makes only MMT_6TE new again.
                File.WriteAllText(server.Folder + "firmwares.xml", File.ReadAllText(server.Folder + "firmwares.xml").Replace("2.0", "2.1"));
                Assert.Equal(Konfigurator._("NEW_FIRMWARE_AVAILABLE") + "MMT_6TE.", Check());
                File.Delete(server.Folder + "MMT_4DI.hex");
                // A missing firmware file on the server ends in MSG_ERROR, as does a stopped
                // server.
                Assert.Equal(Konfigurator._("MSG_ERROR"), Check());
                server.Dispose();
                Assert.Equal(Konfigurator._("MSG_ERROR"), Check());
            });
        }
    }

    [Fact]
    public void NewerProgramVersionIsTold()
    {
        // Looks for a visible notifier whose label shows the translated message with this version.
        bool Told(string version) => Application.OpenForms.OfType<TaskbarNotifier>().Any(n => n.Visible && n.Controls[0].Text == Konfigurator._("NEW_SOFTWARE_AVAILABLE") + version);
        using (Server server = new Server())
        {
            File.WriteAllText(server.Folder + "software.xml", "<software><version>9.9</version></software>");
            // The window starts the version check on its own; 9.9 must be told.
            Run(k => Until(() => Told("9.9")));
            File.WriteAllText(server.Folder + "software.xml", "<software><version>0.9</version></software>");
            Run(k =>
            {
                // Gives the check time to finish before asserting that 0.9 is not told.
                Wait(2);
                Assert.False(Told("0.9"));
            });
        }
    }

    [Fact]
    public void LinksShowTheirLabels()
    {
        // Each link label shows the text of its entry in the application settings.
        Run(k => Assert.Equal(new[] { "Link1Label", "Link2Label" }.Select(l => ConfigurationManager.AppSettings[l]), new[] { Text(k, "linkLabel1"), Text(k, "linkLabel2") }));
    }
}

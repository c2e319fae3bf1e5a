using EVMEMEX.ModulyModbus.Konfigurator.Modules;
using System.Drawing;
using System.Windows.Forms;

namespace EVMEMEX.ModulyModbus.Konfigurator
{
    partial class Konfigurator
    {
        private System.ComponentModel.IContainer components = null;

        private Button saveButton = ToolButton(), connectButton = ToolButton(), sendToDevice = ToolButton(), connectionButton = ToolButton();
        private Button checkFirmwareButton = new Button { AutoSize = true };
        private ComboBox currentDeviceCombo = Combo("-", "MMT-8I8O", "MMT-8I8RO", "MMT-16I", "MMT-16O", "MMT-6RO", "MMT-16RO", "MMT-6TE", "MMT-8AI2DO", "MMT-8AO", "MMT-8TR", "MMT-4DI", "MMT-4DO", "MMT-2I2O", "MMT-1TE", "MMT-1AI", "MMT-1AO", "MMT-ETH");
        private ComboBox baudrateCmb = Combo("2400", "4800", "9600", "19200", "38400", "57600", "115200"), parityCmb = Combo("None", "Even", "Odd"), dataBitsCmb = Combo("7", "8"), stopBitsCmb = Combo("1", "2"), modbusTypeCmb = Combo("RTU", "ASCII");
        private ComboBox LangComboBox = Combo("Polski", "English", "Deutsch", "Русский", "Český");
        private Label USBStatus = new Label { AutoSize = true }, DeviceType = new Label { AutoSize = true }, softwareVersion = new Label { AutoSize = true };
        private RadioButton radioButton1 = new RadioButton { Text = "radioButton1", AutoSize = true };
        private LinkLabel linkLabel1 = new LinkLabel { AutoSize = true }, linkLabel2 = new LinkLabel { AutoSize = true };
        private TabControl tabControl1 = new TabControl { Dock = DockStyle.Fill };
        private TabPage tabPageMOD8DI8DO = new TabPage("MMT-8I8O"), tabPageMOD8DI8RO = new TabPage("MMT-8I8RO"), tabPageMOD16DI = new TabPage("MMT-16I"), tabPageMOD16DO = new TabPage("MMT-16O"),
            tabPageMOD6RO = new TabPage("MMT-6RO"), tabPageMOD16RO = new TabPage("MMT-16RO"), tabPageMOD6TI = new TabPage("MMT-6TE"), tabPageMOD8AI2DO = new TabPage("MMT-8AI2DO"),
            tabPageMOD8AO = new TabPage("MMT-8AO"), tabPageMOD8TO = new TabPage("MMT-8TR"), tabPageMOD4DI = new TabPage("MMT-4DI"), tabPageMOD4DO = new TabPage("MMT-4DO"),
            tabPageMOD2I2O = new TabPage("MMT-2I2O"), tabPageMOD1TI1DO = new TabPage("MMT-1TE"), tabPageMOD1AI = new TabPage("MMT-1AI"), tabPageMOD1AO = new TabPage("MMT-1AO"),
            tabPageMODETH = new TabPage("MMT-ETH"), tabPageTransmisja = new TabPage(), tabPageInfo = new TabPage("Info");
        private GroupBox groupBox8DI8DOIn = Box(), groupBox8DI8DOOut = Box(), groupBox8DI8ROIn = Box(), groupBox8DI8ROOut = Box(), groupBox16DI = Box(), groupBox6RO = Box(), groupBox16DO = Box(), groupBox16RO = Box(),
            groupBox6TI = Box(), groupBox8AI2DO = Box(), groupBox8AO = Box(), groupBox8TO = Box(), groupBox4DI = Box(), groupBox4DO = Box(), groupBox2I2OIn = Box(), groupBox2I2OOut = Box(),
            groupBox1AI = Box(), groupBox1AOIn = Box(), groupBox1AOut = Box(), groupBox1TI1DO = Box(), modEthInputGroup = Box(), modEthOutputGroup = Box(), groupBox4 = Box(), groupBox5 = Box();

        private void InitializeComponent()
        {
            components = new System.ComponentModel.Container();
            Text = "Konfigurator Modbus";
            ClientSize = new Size(900, 600);

            // Module pages in the order that ShowModuleTab inserts them, then Transmisja and Info.
            Page(tabPageMOD8DI8DO, groupBox8DI8DOIn, groupBox8DI8DOOut);
            Page(tabPageMOD8DI8RO, groupBox8DI8ROIn, groupBox8DI8ROOut);
            Page(tabPageMOD16DI, groupBox16DI);
            Page(tabPageMOD16DO, groupBox16DO);
            Page(tabPageMOD6RO, groupBox6RO);
            Page(tabPageMOD16RO, groupBox16RO);
            Page(tabPageMOD6TI, groupBox6TI);
            Page(tabPageMOD8AI2DO, groupBox8AI2DO);
            Page(tabPageMOD8AO, groupBox8AO);
            Page(tabPageMOD8TO, groupBox8TO);
            Page(tabPageMOD4DI, groupBox4DI);
            Page(tabPageMOD4DO, groupBox4DO);
            Page(tabPageMOD2I2O, groupBox2I2OIn, groupBox2I2OOut);
            Page(tabPageMOD1TI1DO, groupBox1TI1DO);
            Page(tabPageMOD1AI, groupBox1AI);
            Page(tabPageMOD1AO, groupBox1AOIn, groupBox1AOut);
            Page(tabPageMODETH, modEthInputGroup, modEthOutputGroup);
            Page(tabPageTransmisja, new TableLayoutPanel
            {
                ColumnCount = 2,
                AutoSize = true,
                Controls = { Caption("Baudrate"), baudrateCmb, Caption("Parity"), parityCmb, Caption("Data bits"), dataBitsCmb, Caption("Stop bits"), stopBitsCmb, Caption("Modbus"), modbusTypeCmb, radioButton1 }
            });
            Page(tabPageInfo, groupBox4, groupBox5);
            groupBox4.Controls.Add(new FlowLayoutPanel { Location = new Point(6, 18), AutoSize = true, FlowDirection = FlowDirection.TopDown, Controls = { LangComboBox, softwareVersion } });
            groupBox5.Controls.Add(new FlowLayoutPanel { Location = new Point(6, 18), AutoSize = true, FlowDirection = FlowDirection.TopDown, Controls = { checkFirmwareButton, linkLabel1, linkLabel2 } });

            Controls.Add(tabControl1);
            Controls.Add(new FlowLayoutPanel { Dock = DockStyle.Top, AutoSize = true, Controls = { saveButton, connectButton, sendToDevice, connectionButton, currentDeviceCombo } });
            Controls.Add(new FlowLayoutPanel { Dock = DockStyle.Bottom, AutoSize = true, Controls = { USBStatus, DeviceType } });

            Load += Konfigurator_Load;
            saveButton.Click += SaveButton_Click;
            connectButton.Click += ConnectButton_Click;
            sendToDevice.Click += SendToDevice_Click;
            connectionButton.Click += (sender, e) => PauseModule(!ModbusModule.Paused);
            currentDeviceCombo.SelectedIndexChanged += OfflineDeviceCombo_SelectedIndexChanged;
            LangComboBox.SelectedIndexChanged += LangComboBox_SelectedIndexChanged;
            checkFirmwareButton.Click += CheckFirmwareButton_Click;
            linkLabel1.LinkClicked += LinkLabel1_LinkClicked;
            linkLabel2.LinkClicked += linkLabel2_LinkClicked;
        }

        private void Page(TabPage page, params Control[] controls)
        {
            FlowLayoutPanel panel = new FlowLayoutPanel { Dock = DockStyle.Fill, AutoScroll = true };
            panel.Controls.AddRange(controls);
            page.Controls.Add(panel);
            tabControl1.TabPages.Add(page);
        }

        private static Button ToolButton() => new Button { Size = new Size(40, 40), BackgroundImageLayout = ImageLayout.Stretch };
        private static ComboBox Combo(params string[] items)
        {
            ComboBox combo = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList };
            combo.Items.AddRange(items);
            return combo;
        }
        private static GroupBox Box() => new GroupBox { AutoSize = true, AutoSizeMode = AutoSizeMode.GrowAndShrink };
        private static Label Caption(string text) => new Label { Text = text, AutoSize = true, Anchor = AnchorStyles.Left };
    }
}

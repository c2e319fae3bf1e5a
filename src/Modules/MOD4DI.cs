using EVMEMEX.ModulyModbus.Konfigurator.OKnieModulu;
using System.Windows.Forms;
using System.Xml;

namespace EVMEMEX.ModulyModbus.Konfigurator.Modules
{
    // Each field group is read on its own; its state tells whether that read succeeded.
    public class MOD4DIData
    {
        public ushort Inputs, InputsFilter, Capture, Status;
        public ReadState InputsFilterState, CaptureState, StatusState;
        public ushort[] Counter = new ushort[4], CCounter = new ushort[4], CounterCfg = new ushort[4];
        public ReadState[] CounterState = new ReadState[4], CCounterState = new ReadState[4], CounterCfgState = new ReadState[4];
    }

    public delegate void ModbusModuleRead4DIEventHandler(object sender, MOD4DIData args);

    public static class MOD4DI
    {
        // The counter configuration has no control: the last one read is kept here, to be saved and sent back.
        public static MOD4DIData Data = new MOD4DIData();
        static GroupBox box;

        public static void CreateComponents(GroupBox box)
        {
            ModuleWindow.Create(MOD4DI.box = box, "tlpi", "MOD4DI", 4, "cbDI", "if");
            ModuleWindow.Create(box, "tlp", "MOD4DI", 4, "cnt", "ccnt", "cc", "cs");
        }
        public static void WriteConfiguration(XmlWriter writer) => ModuleWindow.WriteElement(writer, "MOD4DI", "InputsFilter", ModuleWindow.GetBits(box, "MOD4DIif"), "Capture", ModuleWindow.GetBits(box, "MOD4DIcc"), "CounterCfg", Data.CounterCfg);
        public static void WriteModuleControls()
        {
            ModbusModule.WriteRegisters(18, ModuleWindow.GetBits(box, "MOD4DIif"), ModuleWindow.GetBits(box, "MOD4DIcc"));
            ModbusModule.WriteRegisters(32, Data.CounterCfg);
        }
    }
}

/*
 * Sets up the MODETH page with four inputs and four outputs in separate group boxes; only the
 * output box is stored, so both writers need CreateComponentsOutputs to have run first.
 */
using EVMEMEX.ModulyModbus.Konfigurator.OKnieModulu;
using System.Windows.Forms;
using System.Xml;

namespace EVMEMEX.ModulyModbus.Konfigurator.Modules
{
    public class MODETHData { public ushort Inputs, Outputs; }

    public delegate void ModbusModuleReadETHEventHandler(object sender, MODETHData args);

    public static class MODETH
    {
        static GroupBox outputs;

        public static void CreateComponentsInputs(GroupBox box) => ModuleWindow.Create(box, "tlpi", "MODETH", 4, "cbDI");
        public static void CreateComponentsOutputs(GroupBox box) => ModuleWindow.Create(outputs = box, "tlp", "MODETH", 4, "cbDO");
        public static void WriteConfiguration(XmlWriter writer) => ModuleWindow.WriteElement(writer, "MODETH", "Outputs", ModuleWindow.GetBits(outputs, "MODETHcbDO"));
        /// <summary>
        /// Register 17 is read back by ReadModule as Outputs.
        /// </summary>
        public static void WriteModuleControls() => ModbusModule.WriteRegisters(17, ModuleWindow.GetBits(outputs, "MODETHcbDO"));
    }
}

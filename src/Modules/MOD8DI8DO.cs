/*
 * Sets up the MOD8DI8DO page with eight inputs and eight outputs in separate group boxes; only the
 * output box is stored, so both writers need CreateComponentsOutputs to have run first.
 */
using EVMEMEX.ModulyModbus.Konfigurator.OKnieModulu;
using System.Windows.Forms;
using System.Xml;

namespace EVMEMEX.ModulyModbus.Konfigurator.Modules
{
    /// <summary>
    /// Inputs and Outputs are registers 16 and 17 as polled.
    /// </summary>
    public class MOD8DI8DOData { public ushort Inputs, Outputs; }

    public delegate void ModbusModuleRead8DI8DOEventHandler(object sender, MOD8DI8DOData args);

    public static class MOD8DI8DO
    {
        static GroupBox outputs;

        public static void CreateComponentsInputs(GroupBox box) => ModuleWindow.Create(box, "tlpi", "MOD8DI8DO", 8, "cbDI");
        public static void CreateComponentsOutputs(GroupBox box) => ModuleWindow.Create(outputs = box, "tlp", "MOD8DI8DO", 8, "cbDO");
        public static void WriteConfiguration(XmlWriter writer) => ModuleWindow.WriteElement(writer, "MOD8DI8DO", "Outputs", ModuleWindow.GetBits(outputs, "MOD8DI8DOcbDO"));
        /// <summary>
        /// Only outputs are written; ReadModule reports register 17 back as Outputs.
        /// </summary>
        public static void WriteModuleControls() => ModbusModule.WriteRegisters(17, ModuleWindow.GetBits(outputs, "MOD8DI8DOcbDO"));
    }
}

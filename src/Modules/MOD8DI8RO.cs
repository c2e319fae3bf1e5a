/*
 * Sets up the MOD8DI8RO page with eight inputs and eight outputs in separate group boxes; only the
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
    public class MOD8DI8ROData { public ushort Inputs, Outputs; }

    public delegate void ModbusModuleRead8DI8ROEventHandler(object sender, MOD8DI8ROData args);

    public static class MOD8DI8RO
    {
        static GroupBox outputs;

        public static void CreateComponentsInputs(GroupBox box) => ModuleWindow.Create(box, "tlpi", "MOD8DI8RO", 8, "cbDI");
        public static void CreateComponentsOutputs(GroupBox box) => ModuleWindow.Create(outputs = box, "tlp", "MOD8DI8RO", 8, "cbDO");
        public static void writeConfiguration(XmlWriter writer) => ModuleWindow.WriteElement(writer, "MOD8DI8RO", "Outputs", ModuleWindow.GetBits(outputs, "MOD8DI8ROcbDO"));
        /// <summary>
        /// Only outputs are written; ReadModule reports register 17 back as Outputs.
        /// </summary>
        public static void writeModuleControls() => ModbusModule.WriteRegisters(17, ModuleWindow.GetBits(outputs, "MOD8DI8ROcbDO"));
    }
}

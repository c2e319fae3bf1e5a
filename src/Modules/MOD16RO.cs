/*
 * Sets up the MOD16RO page's 16 output controls and carries polled state to handlers;
 * CreateComponentsOutputs must run first, as both writers take output bits from the group box it
 * stores.
 */
using EVMEMEX.ModulyModbus.Konfigurator.OKnieModulu;
using System.Windows.Forms;
using System.Xml;

namespace EVMEMEX.ModulyModbus.Konfigurator.Modules
{
    public class MOD16ROData { public ushort Outputs; }

    public delegate void ModbusModuleRead16ROEventHandler(object sender, MOD16ROData args);

    public static class MOD16RO
    {
        static GroupBox outputs;

        public static void CreateComponentsOutputs(GroupBox box) => ModuleWindow.Create(outputs = box, "tlp", "MOD16RO", 16, "cbDO");
        public static void writeConfiguration(XmlWriter writer) => ModuleWindow.WriteElement(writer, "MOD16RO", "Outputs", ModuleWindow.GetBits(outputs, "MOD16ROcbDO"));
        /// <summary>
        /// Register 17 is the word ReadModule reports as Outputs.
        /// </summary>
        public static void writeModuleControls() => ModbusModule.WriteRegisters(17, ModuleWindow.GetBits(outputs, "MOD16ROcbDO"));
    }
}

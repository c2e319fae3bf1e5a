/*
 * Sets up the MOD6RO page's six outputs and carries polled output state to handlers;
 * CreateComponentsOutputs must run first, as both writers take bits from the group box it stores.
 */
using EVMEMEX.ModulyModbus.Konfigurator.OKnieModulu;
using System.Windows.Forms;
using System.Xml;

namespace EVMEMEX.ModulyModbus.Konfigurator.Modules
{
    public class MOD6ROData { public ushort Outputs; }

    public delegate void ModbusModuleRead6ROEventHandler(object sender, MOD6ROData args);

    public static class MOD6RO
    {
        static GroupBox outputs;

        public static void CreateComponentsOutputs(GroupBox box) => ModuleWindow.Create(outputs = box, "tlp", "MOD6RO", 6, "cbDO");
        public static void writeConfiguration(XmlWriter writer) => ModuleWindow.WriteElement(writer, "MOD6RO", "Outputs", ModuleWindow.GetBits(outputs, "MOD6ROcbDO"));
        /// <summary>
        /// Register 17 is read back by ReadModule as Outputs.
        /// </summary>
        public static void writeModuleControls() => ModbusModule.WriteRegisters(17, ModuleWindow.GetBits(outputs, "MOD6ROcbDO"));
    }
}

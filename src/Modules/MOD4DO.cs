/*
 * Sets up the MOD4DO page's four outputs and carries polled output state to handlers;
 * CreateComponentsOutputs must run first, as both writers take bits from the group box it stores.
 */
using EVMEMEX.ModulyModbus.Konfigurator.OKnieModulu;
using System.Windows.Forms;
using System.Xml;

namespace EVMEMEX.ModulyModbus.Konfigurator.Modules
{
    public class MOD4DOData { public ushort Outputs; }

    public delegate void ModbusModuleRead4DOEventHandler(object sender, MOD4DOData args);

    public static class MOD4DO
    {
        static GroupBox outputs;

        public static void CreateComponentsOutputs(GroupBox box) => ModuleWindow.Create(outputs = box, "tlp", "MOD4DO", 4, "cbDO");
        public static void WriteConfiguration(XmlWriter writer) => ModuleWindow.WriteElement(writer, "MOD4DO", "Outputs", ModuleWindow.GetBits(outputs, "MOD4DOcbDO"));
        /// <summary>
        /// Register 17 is read back by ReadModule as Outputs.
        /// </summary>
        public static void WriteModuleControls() => ModbusModule.WriteRegisters(17, ModuleWindow.GetBits(outputs, "MOD4DOcbDO"));
    }
}

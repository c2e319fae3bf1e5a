/*
 * Sets up the MOD8TO page's eight outputs and carries polled output state to handlers;
 * CreateComponentsOutputs must run first, as both writers take bits from the group box it stores.
 */
using EVMEMEX.ModulyModbus.Konfigurator.OKnieModulu;
using System.Windows.Forms;
using System.Xml;

namespace EVMEMEX.ModulyModbus.Konfigurator.Modules
{
    public class MOD8TOData { public ushort Outputs; }

    public delegate void ModbusModuleRead8TOEventHandler(object sender, MOD8TOData args);

    public static class MOD8TO
    {
        static GroupBox outputs;

        public static void CreateComponentsOutputs(GroupBox box) => ModuleWindow.Create(outputs = box, "tlp", "MOD8TO", 8, "cbDO");
        public static void WriteConfiguration(XmlWriter writer) => ModuleWindow.WriteElement(writer, "MOD8TO", "Outputs", ModuleWindow.GetBits(outputs, "MOD8TOcbDO"));
        /// <summary>
        /// Register 17 is read back by ReadModule as Outputs.
        /// </summary>
        public static void WriteModuleControls() => ModbusModule.WriteRegisters(17, ModuleWindow.GetBits(outputs, "MOD8TOcbDO"));
    }
}

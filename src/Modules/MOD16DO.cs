/*
 * Sets up the 16-output page and carries polled output state to handlers; CreateComponentsOutputs
 * must run first, as both writers take output bits from the group box it stores.
 */
using EVMEMEX.ModulyModbus.Konfigurator.OKnieModulu;
using System.Windows.Forms;
using System.Xml;

namespace EVMEMEX.ModulyModbus.Konfigurator.Modules
{
    public class MOD16DOData { public ushort Outputs; }

    public delegate void ModbusModuleRead16DOEventHandler(object sender, MOD16DOData args);

    public static class MOD16DO
    {
        static GroupBox outputs;

        public static void CreateComponentsOutputs(GroupBox box) => ModuleWindow.Create(outputs = box, "tlp", "MOD16DO", 16, "cbDO");
        public static void WriteConfiguration(XmlWriter writer) => ModuleWindow.WriteElement(writer, "MOD16DO", "Outputs", ModuleWindow.GetBits(outputs, "MOD16DOcbDO"));
        /// <summary>
        /// Register 17 is the word ReadModule reports as Outputs.
        /// </summary>
        public static void WriteModuleControls() => ModbusModule.WriteRegisters(17, ModuleWindow.GetBits(outputs, "MOD16DOcbDO"));
    }
}

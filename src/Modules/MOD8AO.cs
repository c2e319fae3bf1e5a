/*
 * Sets up the MOD8AO page's eight output values; CreateComponents must run first, as both writers
 * read values from the group box it stores.
 */
using EVMEMEX.ModulyModbus.Konfigurator.OKnieModulu;
using System.Windows.Forms;
using System.Xml;

namespace EVMEMEX.ModulyModbus.Konfigurator.Modules
{
    public class MOD8AOData { public ushort[] Values; }

    public delegate void ModbusModuleRead8AOEventHandler(object sender, MOD8AOData args);

    public static class MOD8AO
    {
        static GroupBox outputs;

        public static void CreateComponents(GroupBox box) => ModuleWindow.Create(outputs = box, "tlp", "MOD8AO", 8, "ao");
        public static void writeConfiguration(XmlWriter writer) => ModuleWindow.WriteElement(writer, "MOD8AO", "Values", ModuleWindow.GetValues(outputs, "MOD8AOao"));
        /// <summary>
        /// Starts at register 24, the first of the block 24-31 that ReadModule reports back as
        /// Values.
        /// </summary>
        public static void writeModuleControls() => ModbusModule.WriteRegisters(24, ModuleWindow.GetValues(outputs, "MOD8AOao"));
    }
}

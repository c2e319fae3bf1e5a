/*
 * Sets up the MOD1AO page with a reported value on the input side and a set value on the output
 * side; only the output group box is kept, so both writers need CreateComponentsOutputs to have
 * run.
 */
using EVMEMEX.ModulyModbus.Konfigurator.OKnieModulu;
using System.Windows.Forms;
using System.Xml;

namespace EVMEMEX.ModulyModbus.Konfigurator.Modules
{
    // Output is the value set (register 24), Input the value the module reports (register 25).
    public class MOD1AOData { public ushort Output, Input; }

    public delegate void ModbusModuleRead1AOEventHandler(object sender, MOD1AOData args);

    public static class MOD1AO
    {
        static GroupBox outputs;

        public static void CreateComponentsInputs(GroupBox box) => ModuleWindow.Create(box, "tlpi", "MOD1AO", 1, "val");
        public static void CreateComponentsOutputs(GroupBox box) => ModuleWindow.Create(outputs = box, "tlp", "MOD1AO", 1, "ao");
        public static void writeConfiguration(XmlWriter writer) => ModuleWindow.WriteElement(writer, "MOD1AO", "Output", ModuleWindow.GetValues(outputs, "MOD1AOao"));
        /// <summary>
        /// ReadModule reports register 24 as Output, so the value sent here reads back there on the
        /// next poll.
        /// </summary>
        public static void writeModuleControls() => ModbusModule.WriteRegisters(24, ModuleWindow.GetValues(outputs, "MOD1AOao"));
    }
}

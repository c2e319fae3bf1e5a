/*
 * Sets up the MOD1AI page with one value and its filter; CreateComponents must run first, as both
 * writers take filter bits from the group box it stores.
 */
using EVMEMEX.ModulyModbus.Konfigurator.OKnieModulu;
using System.Windows.Forms;
using System.Xml;

namespace EVMEMEX.ModulyModbus.Konfigurator.Modules
{
    public class MOD1AIData { public ushort Value, InputsFilter; }

    public delegate void ModbusModuleRead1AIEventHandler(object sender, MOD1AIData args);

    public static class MOD1AI
    {
        static GroupBox inputs;

        public static void CreateComponents(GroupBox box) => ModuleWindow.Create(inputs = box, "tlpi", "MOD1AI", 1, "val", "if");
        public static void WriteConfiguration(XmlWriter writer) => ModuleWindow.WriteElement(writer, "MOD1AI", "InputsFilter", ModuleWindow.GetBits(inputs, "MOD1AIif"));
        /// <summary>
        /// Register 18 is the word ReadModule reports as InputsFilter.
        /// </summary>
        public static void WriteModuleControls() => ModbusModule.WriteRegisters(18, ModuleWindow.GetBits(inputs, "MOD1AIif"));
    }
}

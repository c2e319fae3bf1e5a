/*
 * Sets up the 16-input page and carries its polled state to handlers; CreateComponents must run
 * first, as both writers take filter bits from the group box it stores.
 */
using EVMEMEX.ModulyModbus.Konfigurator.OKnieModulu;
using System.Windows.Forms;
using System.Xml;

namespace EVMEMEX.ModulyModbus.Konfigurator.Modules
{
    public class MOD16DIData { public ushort Inputs, InputsFilter; }

    public delegate void ModbusModuleRead16DIEventHandler(object sender, MOD16DIData args);

    public static class MOD16DI
    {
        static GroupBox inputs;

        public static void CreateComponents(GroupBox box) => ModuleWindow.Create(inputs = box, "tlpi", "MOD16DI", 16, "cbDI", "if");
        public static void WriteConfiguration(XmlWriter writer) => ModuleWindow.WriteElement(writer, "MOD16DI", "InputsFilter", ModuleWindow.GetBits(inputs, "MOD16DIif"));
        /// <summary>
        /// Register 18 is the word ReadModule reports as InputsFilter.
        /// </summary>
        public static void WriteModuleControls() => ModbusModule.WriteRegisters(18, ModuleWindow.GetBits(inputs, "MOD16DIif"));
    }
}

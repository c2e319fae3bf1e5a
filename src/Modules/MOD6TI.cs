/*
 * Sets up the MOD6TI page with six values and a filter; CreateComponents must run first, as both
 * writers take filter bits from the group box it stores.
 */
using EVMEMEX.ModulyModbus.Konfigurator.OKnieModulu;
using System.Windows.Forms;
using System.Xml;

namespace EVMEMEX.ModulyModbus.Konfigurator.Modules
{
    /// <summary>
    /// Values are the signed casts of registers 24-29 made by ReadModule.
    /// </summary>
    public class MOD6TIData { public short[] Values; public ushort InputsFilter; }

    public delegate void ModbusModuleRead6TIEventHandler(object sender, MOD6TIData args);

    public static class MOD6TI
    {
        static GroupBox inputs;

        public static void CreateComponents(GroupBox box) => ModuleWindow.Create(inputs = box, "tlpi", "MOD6TI", 6, "val", "if");
        public static void writeConfiguration(XmlWriter writer) => ModuleWindow.WriteElement(writer, "MOD6TI", "InputsFilter", ModuleWindow.GetBits(inputs, "MOD6TIif"));
        public static void writeModuleControls() => ModbusModule.WriteRegisters(18, ModuleWindow.GetBits(inputs, "MOD6TIif"));
    }
}

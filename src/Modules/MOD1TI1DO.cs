/*
 * Sets up the MOD1TI1DO page with one value and one output in a single group box; CreateComponents
 * must run first, as both writers take output bits from that box.
 */
using EVMEMEX.ModulyModbus.Konfigurator.OKnieModulu;
using System.Windows.Forms;
using System.Xml;

namespace EVMEMEX.ModulyModbus.Konfigurator.Modules
{
    /// <summary>
    /// Value is signed because ReadModule casts register 24 to short.
    /// </summary>
    public class MOD1TI1DOData { public short Value; public ushort Outputs; }

    public delegate void ModbusModuleRead1TI1DOEventHandler(object sender, MOD1TI1DOData args);

    public static class MOD1TI1DO
    {
        static GroupBox box;

        public static void CreateComponents(GroupBox box) => ModuleWindow.Create(MOD1TI1DO.box = box, "tlp", "MOD1TI1DO", 1, "val", "cbDO");
        public static void WriteConfiguration(XmlWriter writer) => ModuleWindow.WriteElement(writer, "MOD1TI1DO", "Outputs", ModuleWindow.GetBits(box, "MOD1TI1DOcbDO"));
        public static void WriteModuleControls() => ModbusModule.WriteRegisters(17, ModuleWindow.GetBits(box, "MOD1TI1DOcbDO"));
    }
}

/*
 * Sets up the MOD8AI2DO page with eight values and filters plus two outputs, all in one group box;
 * CreateComponents must run before either writer reads bits from it.
 */
using EVMEMEX.ModulyModbus.Konfigurator.OKnieModulu;
using System.Windows.Forms;
using System.Xml;

namespace EVMEMEX.ModulyModbus.Konfigurator.Modules
{
    /// <summary>
    /// Values holds registers 24-31 as read by ReadModule.
    /// </summary>
    public class MOD8AI2DOData { public ushort[] Values; public ushort InputsFilter, Outputs; }

    public delegate void ModbusModuleRead8AI2DOEventHandler(object sender, MOD8AI2DOData args);

    public static class MOD8AI2DO
    {
        static GroupBox box;

        public static void CreateComponents(GroupBox box)
        {
            // Both calls get the same box, and only the first stores it.
            ModuleWindow.Create(MOD8AI2DO.box = box, "tlpi", "MOD8AI2DO", 8, "val", "if");
            ModuleWindow.Create(box, "tlp", "MOD8AI2DO", 2, "cbDO");
        }
        public static void WriteConfiguration(XmlWriter writer) => ModuleWindow.WriteElement(writer, "MOD8AI2DO", "InputsFilter", ModuleWindow.GetBits(box, "MOD8AI2DOif"), "Outputs", ModuleWindow.GetBits(box, "MOD8AI2DOcbDO"));
        // Outputs and filters are the registers 17 and 18.
        public static void WriteModuleControls() => ModbusModule.WriteRegisters(17, ModuleWindow.GetBits(box, "MOD8AI2DOcbDO"), ModuleWindow.GetBits(box, "MOD8AI2DOif"));
    }
}

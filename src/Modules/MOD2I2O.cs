/*
 * Sets up the MOD2I2O page with two inputs and two outputs in separate group boxes; only the
 * output box is stored, so both writers need CreateComponentsOutputs to have run first.
 */
using EVMEMEX.ModulyModbus.Konfigurator.OKnieModulu;
using System.Windows.Forms;
using System.Xml;

namespace EVMEMEX.ModulyModbus.Konfigurator.Modules
{
    public class MOD2I2OData { public ushort Inputs, Outputs; }

    public delegate void ModbusModuleRead2I2OEventHandler(object sender, MOD2I2OData args);

    public static class MOD2I2O
    {
        static GroupBox outputs;

        public static void CreateComponentsInputs(GroupBox box) => ModuleWindow.Create(box, "tlpi", "MOD2I2O", 2, "cbDI");
        public static void CreateComponentsOutputs(GroupBox box) => ModuleWindow.Create(outputs = box, "tlp", "MOD2I2O", 2, "cbDO");
        public static void WriteConfiguration(XmlWriter writer) => ModuleWindow.WriteElement(writer, "MOD2I2O", "Outputs", ModuleWindow.GetBits(outputs, "MOD2I2OcbDO"));
        /// <summary>
        /// Inputs are only shown; the outputs go to register 17, which ReadModule reads back as
        /// Outputs.
        /// </summary>
        public static void WriteModuleControls() => ModbusModule.WriteRegisters(17, ModuleWindow.GetBits(outputs, "MOD2I2OcbDO"));
    }
}

/*
 * One firmware entry: its version, the module type it fits, and its URL.
 */
using EVMEMEX.ModulyModbus.Konfigurator.Modules;
using System;

namespace EVMEMEX.ModulyModbus.Konfigurator
{
    public class Firmware
    {
        public Version version;
        public ModbusModuleType type;
        public string url;
    }
}

// Stand-in for the Modbus module on its USB HID link. The module's holding registers live in the text
// file named by the environment variable STUB_MODULE, one "address=value" line each (missing ones read 0).
// No variable or no file means that no module is plugged.
using EVMEMEX.ModulyModbus.Konfigurator.Modules;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace UsbLibrary
{
    public class UsbHidPort
    {
        public byte[] Transfer(byte[] request)
        {
            string file = Environment.GetEnvironmentVariable("STUB_MODULE");
            if (file == null || !File.Exists(file) || request.Length < 8 || ModbusModule.Crc(request, request.Length - 2) != (request[request.Length - 2] | request[request.Length - 1] << 8)) return null;
            ushort[] registers = new ushort[64];
            foreach (string[] line in File.ReadAllLines(file).Select(l => l.Split('=')).Where(l => l.Length == 2 && l[1].Length > 0))
            {
                registers[int.Parse(line[0])] = ushort.Parse(line[1]);
            }
            int address = request[2] << 8 | request[3], count = request[4] << 8 | request[5];
            List<byte> answer = new List<byte> { request[0], request[1] };
            if (address + count > registers.Length)
            {
                answer[1] |= 0x80;
                answer.Add(2);
            }
            else if (request[1] == 3)
            {
                answer.Add((byte)(count * 2));
                foreach (ushort value in registers.Skip(address).Take(count)) answer.AddRange(new[] { (byte)(value >> 8), (byte)value });
            }
            else
            {
                for (int i = 0; i < count; i++) registers[address + i] = (ushort)(request[7 + 2 * i] << 8 | request[8 + 2 * i]);
                File.WriteAllLines(file, registers.Select((value, i) => i + "=" + value).Where(l => !l.EndsWith("=0")));
                answer.AddRange(request.Skip(2).Take(4));
            }
            return ModbusModule.AddCrc(answer);
        }
    }
}

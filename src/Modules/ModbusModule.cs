/*
 * Polls one device through a USB HID port with Modbus RTU frames and turns the answers into
 * events. CheckDevicePresent starts a background loop that reads the seven header registers every
 * half second. A failed read reports removal once. A good read stores the header, reports arrival
 * and type changes, and, unless Paused, reads that type's data and raises its read event. All
 * reads and writes go through one static port under one lock.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Threading;
using UsbLibrary;
using static EVMEMEX.ModulyModbus.Konfigurator.Modules.ModbusModuleType;

namespace EVMEMEX.ModulyModbus.Konfigurator.Modules
{
    public enum ModbusModuleType
    {
        /// <summary>
        /// Header register 0 is cast straight to this enum, so member order fixes each type's
        /// numeric code; Unknown is 0.
        /// </summary>
        Unknown, MMT_8I8O, MMT_8I8RO, MMT_16I, MMT_16O, MMT_6RO, MMT_16RO, MMT_6TE, MMT_8AI, MMT_8AO, MMT_8TR,
        MMT_4DI, MMT_4DO, MMT_2I2O, MMT_1TE, MMT_1AI, MMT_1AO, MMT_ETH, MMT_8I8TR, SDM_8I8O, MMT_FBD_8I8O, MMT_16IM,
        SDM_16I, SDM_16IM, SDM_16O, SDM_6RO, SDM_16RO, SDM_6TE, MMT_8AIL, SDM_8AI, SDM_8AO, MMT_4DIM
    }

    // Registers 0-6: type, firmware version, transmission.
    public class ModbusHeader
    {
        public ModbusModuleType type;
        public ushort[] registers = new ushort[7];
    }

    public delegate void ModbusModuleRecognizedTypeEventHandler(object sender, ModbusModuleType type);

    public class ModbusModule
    {
        /// <summary>
        /// Static, so it stops data reads for every instance; header polling and presence events go
        /// on regardless.
        /// </summary>
        public static bool Paused;
        /// <summary>
        /// Static and refilled on each good header read; type is set to Unknown when the device
        /// stops answering.
        /// </summary>
        public static ModbusHeader modbusHeader = new ModbusHeader();
        /// <summary>
        /// Must be set before CheckDevicePresent: the loop waits for its handle and ends once it is
        /// disposed.
        /// </summary>
        public Konfigurator window;
        public BackgroundWorker backgroundReader = new BackgroundWorker { WorkerReportsProgress = true };

        public event EventHandler OnSpecifiedDeviceArrived, OnSpecifiedDeviceRemoved;
        public event ModbusModuleRecognizedTypeEventHandler OnModbusModuleRecognizedType;
        public event ModbusModuleRead8DI8DOEventHandler OnModbusModuleRead8DI8DO;
        public event ModbusModuleRead8DI8ROEventHandler OnModbusModuleRead8DI8RO;
        public event ModbusModuleRead16DIEventHandler OnModbusModuleRead16DI;
        public event ModbusModuleRead6ROEventHandler OnModbusModuleRead6RO;
        public event ModbusModuleRead16DOEventHandler OnModbusModuleRead16DO;
        public event ModbusModuleRead16ROEventHandler OnModbusModuleRead16RO;
        public event ModbusModuleRead6TIEventHandler OnModbusModuleRead6TI;
        public event ModbusModuleRead8AI2DOEventHandler OnModbusModuleRead8AI2DO;
        public event ModbusModuleRead8AOEventHandler OnModbusModuleRead8AO;
        public event ModbusModuleRead8TOEventHandler OnModbusModuleRead8TO;
        public event ModbusModuleRead4DIEventHandler OnModbusModuleRead4DI;
        public event ModbusModuleRead4DOEventHandler OnModbusModuleRead4DO;
        public event ModbusModuleRead2I2OEventHandler OnModbusModuleRead2I2O;
        public event ModbusModuleRead1AIEventHandler OnModbusModuleRead1AI;
        public event ModbusModuleRead1AOEventHandler OnModbusModuleRead1AO;
        public event ModbusModuleRead1TI1DOEventHandler OnModbusModuleRead1TI1DO;
        public event ModbusModuleReadETHEventHandler OnModbusModuleReadETH;

        /// <summary>
        /// Shared by all instances; the transfer lock makes each request and its answer one unit on
        /// this port.
        /// </summary>
        private static readonly UsbHidPort port = new UsbHidPort();
        private static readonly object transfer = new object();

        public ModbusModule()
        {
            backgroundReader.DoWork += BackgroundReader_DoWork;
        }

        public void CheckDevicePresent()
        {
            // BackgroundWorker allows one run at a time, so calling this while the loop is busy
            // throws.
            backgroundReader.RunWorkerAsync();
        }

        void BackgroundReader_DoWork(object sender, DoWorkEventArgs e)
        {
            while (!window.IsHandleCreated) Thread.Sleep(100);
            // Null until the first poll, so whichever outcome comes first raises its event;
            // afterwards only transitions do.
            bool? present = null;
            while (!window.IsDisposed)
            {
                ushort[] header = new ushort[7];
                if (ReadRegisters(0, header) == ReadState.Error)
                {
                    // Removal is reported only on a transition, so a missing device raises it
                    // once, not every half second.
                    if (present != false)
                    {
                        modbusHeader.type = Unknown;
                        OnSpecifiedDeviceRemoved?.Invoke(this, EventArgs.Empty);
                    }
                    present = false;
                }
                else
                {
                    // Both are taken before the header is overwritten: after a removal the stored
                    // type is Unknown, so a returning MMT_4DI gives arrived and changed both true.
                    bool arrived = present != true, changed = modbusHeader.type != (ModbusModuleType)header[0];
                    present = true;
                    modbusHeader.registers = header;
                    modbusHeader.type = (ModbusModuleType)header[0];
                    if (arrived) OnSpecifiedDeviceArrived?.Invoke(this, EventArgs.Empty);
                    if (arrived || changed) OnModbusModuleRecognizedType?.Invoke(this, modbusHeader.type);
                    // Events fire on this worker thread, not the UI thread, so handlers touching
                    // controls must marshal the call themselves.
                    if (!Paused) ReadModule();
                }
                backgroundReader.ReportProgress(0);
                Thread.Sleep(500);
            }
        }

        void ReadModule()
        {
            // Twenty registers from 16 cover 16-35: inputs, outputs and filter at 16-18, and
            // values at 24-31.
            ushort[] r = new ushort[20];
            switch (modbusHeader.type)
            {
                // The 4DI types read each register on its own, so one failing register still
                // leaves the others usable, each with its own state; the state of the input read
                // is dropped.
                case MMT_4DI: case MMT_4DIM:
                    MOD4DIData d = new MOD4DIData();
                    d.Inputs = Read(16, out _);
                    d.InputsFilter = Read(18, out d.InputsFilterState);
                    d.Capture = Read(19, out d.CaptureState);
                    d.Status = Read(20, out d.StatusState);
                    for (int i = 0; i < 4; i++)
                    {
                        // Counters, captured counters and counter configs sit at 24-27, 28-31 and
                        // 32-35; e.g. i = 2 reads 26, 30 and 34.
                        d.Counter[i] = Read(24 + i, out d.CounterState[i]);
                        d.CCounter[i] = Read(28 + i, out d.CCounterState[i]);
                        d.CounterCfg[i] = Read(32 + i, out d.CounterCfgState[i]);
                    }
                    OnModbusModuleRead4DI?.Invoke(this, d);
                    return;
                // Unknown reads nothing; a type with no case in the second switch still costs the
                // block read but raises no event.
                case Unknown:
                    return;
            }
            // A failed block read raises no event this cycle.
            if (ReadRegisters(16, r) == ReadState.Error) return;
            ushort inputs = r[0], outputs = r[1], filter = r[2];
            // values[k] is register 24 + k; e.g. MMT_1AO takes Output from 24 and Input from 25.
            ushort[] values = r.Skip(8).Take(8).ToArray();
            switch (modbusHeader.type)
            {
                case MMT_16O: case SDM_16O: OnModbusModuleRead16DO?.Invoke(this, new MOD16DOData { Outputs = outputs }); break;
                case MMT_6RO: case SDM_6RO: OnModbusModuleRead6RO?.Invoke(this, new MOD6ROData { Outputs = outputs }); break;
                case MMT_16RO: case SDM_16RO: OnModbusModuleRead16RO?.Invoke(this, new MOD16ROData { Outputs = outputs }); break;
                case MMT_8TR: OnModbusModuleRead8TO?.Invoke(this, new MOD8TOData { Outputs = outputs }); break;
                case MMT_4DO: OnModbusModuleRead4DO?.Invoke(this, new MOD4DOData { Outputs = outputs }); break;
                case MMT_1AO: OnModbusModuleRead1AO?.Invoke(this, new MOD1AOData { Output = values[0], Input = values[1] }); break;
                case MMT_8AO: case SDM_8AO: OnModbusModuleRead8AO?.Invoke(this, new MOD8AOData { Values = values }); break;
                case MMT_16I: case MMT_16IM: case SDM_16I: case SDM_16IM: OnModbusModuleRead16DI?.Invoke(this, new MOD16DIData { Inputs = inputs, InputsFilter = filter }); break;
                case MMT_8I8RO: OnModbusModuleRead8DI8RO?.Invoke(this, new MOD8DI8ROData { Inputs = inputs, Outputs = outputs }); break;
                case MMT_8I8O: case MMT_8I8TR: case SDM_8I8O: case MMT_FBD_8I8O: OnModbusModuleRead8DI8DO?.Invoke(this, new MOD8DI8DOData { Inputs = inputs, Outputs = outputs }); break;
                case MMT_2I2O: OnModbusModuleRead2I2O?.Invoke(this, new MOD2I2OData { Inputs = inputs, Outputs = outputs }); break;
                case MMT_8AI: case MMT_8AIL: case SDM_8AI: OnModbusModuleRead8AI2DO?.Invoke(this, new MOD8AI2DOData { Values = values, InputsFilter = filter, Outputs = outputs }); break;
                case MMT_1AI: OnModbusModuleRead1AI?.Invoke(this, new MOD1AIData { Value = values[0], InputsFilter = filter }); break;
                // The first six registers are reinterpreted as signed, so 0xFFFF becomes -1.
                case MMT_6TE: case SDM_6TE: OnModbusModuleRead6TI?.Invoke(this, new MOD6TIData { Values = values.Take(6).Select(v => (short)v).ToArray(), InputsFilter = filter }); break;
                case MMT_1TE: OnModbusModuleRead1TI1DO?.Invoke(this, new MOD1TI1DOData { Value = (short)values[0], Outputs = outputs }); break;
                case MMT_ETH: OnModbusModuleReadETH?.Invoke(this, new MODETHData { Inputs = inputs, Outputs = outputs }); break;
            }
        }

        static ushort Read(int address, out ReadState state)
        {
            ushort[] value = new ushort[1];
            // On failure the returned 0 carries no meaning; callers must check state.
            state = ReadRegisters(address, value);
            return value[0];
        }

        public static ReadState ReadRegisters(int address, ushort[] values)
        {
            // Function 3 reads holding registers; a good answer is slave, function, byte count,
            // two bytes per register and a two-byte CRC, e.g. 7 registers give 5 + 14 = 19 bytes.
            byte[] answer = Transfer(3, address, values.Length);
            if (answer == null || answer.Length != 5 + values.Length * 2 || answer[2] != values.Length * 2) return ReadState.Error;
            // Registers arrive high byte first; values is filled only on success and otherwise
            // keeps what it held.
            for (int i = 0; i < values.Length; i++) values[i] = (ushort)(answer[3 + 2 * i] << 8 | answer[4 + 2 * i]);
            return ReadState.Success;
        }

        /// <summary>
        /// Function 16 writes multiple registers; the payload is a byte count, then each value high
        /// byte first, e.g. 0x0102 gives 01 02.
        /// </summary>
        public static ReadState WriteRegisters(int address, params ushort[] values)
        {
            byte[] data = new byte[1 + values.Length * 2];
            data[0] = (byte)(values.Length * 2);
            for (int i = 0; i < values.Length; i++)
            {
                data[1 + 2 * i] = (byte)(values[i] >> 8);
                data[2 + 2 * i] = (byte)values[i];
            }
            return Transfer(16, address, values.Length, data) == null ? ReadState.Error : ReadState.Success;
        }

        // A Modbus RTU request to slave 1; null when no answer, a wrong CRC or an exception comes back.
        static byte[] Transfer(byte function, int address, int count, params byte[] data)
        {
            // Slave 1, the function, then address and count, each high byte first; e.g. a write of
            // two registers at 18 starts 01 10 00 12 00 02.
            List<byte> request = new List<byte> { 1, function, (byte)(address >> 8), (byte)address, (byte)(count >> 8), (byte)count };
            request.AddRange(data);
            byte[] answer;
            // The lock keeps the poll loop and writes from other threads from interleaving frames
            // on the shared port.
            lock (transfer)
            {
                answer = port.Transfer(AddCrc(request));
            }
            // The CRC sits low byte first in the last two bytes; a Modbus exception answer sets
            // the function's high bit, so it fails the function check.
            if (answer == null || answer.Length < 5 || Crc(answer, answer.Length - 2) != (answer[answer.Length - 2] | answer[answer.Length - 1] << 8) || answer[1] != function) return null;
            return answer;
        }

        /// <summary>
        /// Standard Modbus CRC-16: start 0xFFFF, reflected polynomial 0xA001, over the first length
        /// bytes only, so a received frame can be checked without its own CRC.
        /// </summary>
        public static ushort Crc(IList<byte> frame, int length)
        {
            ushort crc = 0xFFFF;
            for (int i = 0; i < length; i++)
            {
                crc ^= frame[i];
                for (int bit = 0; bit < 8; bit++) crc = (ushort)((crc & 1) != 0 ? crc >> 1 ^ 0xA001 : crc >> 1);
            }
            return crc;
        }

        public static byte[] AddCrc(List<byte> frame)
        {
            ushort crc = Crc(frame, frame.Count);
            // Appended low byte first, as Modbus RTU requires; the list passed in is changed.
            frame.Add((byte)crc);
            frame.Add((byte)(crc >> 8));
            return frame.ToArray();
        }
    }
}

// Stand-in for the weighing scale, a device that can't be had here. It answers on its end of a
// serial pty pair (socat) in the frame layout that BriviTia's ModBusMessage reads: address 0x01,
// function, length, data, then the CRC-16/MODBUS of function+length+data, high byte first.
// Usage: Scale <port> [grams]. Each number typed on standard input becomes the new reading.
using System;
using System.Collections.Generic;
using System.IO.Ports;
using System.Text;
using System.Threading;

namespace ScaleStandIn
{
    public class ScaleDevice : IDisposable
    {
        private readonly SerialPort port;
        private readonly List<byte> pending = new List<byte>();
        private bool awaitingReference;

        public int Reading { get; private set; }
        public int ZeroPoint { get; private set; }

        public ScaleDevice(string portName, int reading)
        {
            Reading = reading;
            port = new SerialPort(portName, 115200);
            port.DataReceived += (sender, e) => OnData();
            port.Open();
        }

        /// <summary>
        /// A new reading. While a calibration waits for its reference weight, this reading
        /// decides it.
        /// </summary>
        public void SetReading(int grams)
        {
            lock (pending)
            {
                Reading = grams;
                if (awaitingReference)
                {
                    awaitingReference = false;
                    Reply(grams > 0 ? (byte)0x22 : (byte)0x21, "0");
                }
            }
        }

        private void OnData()
        {
            byte[] buffer = new byte[port.BytesToRead];
            int count = port.Read(buffer, 0, buffer.Length);
            lock (pending)
            {
                for (int i = 0; i < count; i++) pending.Add(buffer[i]);
                while (pending.Count >= 5 && pending.Count >= pending[2] + 5)
                {
                    if (pending[0] != 0x01)
                    {
                        pending.RemoveAt(0);
                        continue;
                    }
                    byte[] frame = pending.GetRange(0, pending[2] + 5).ToArray();
                    pending.RemoveRange(0, frame.Length);
                    ushort crc = Crc(frame, 1, frame.Length - 3);
                    if (frame[frame.Length - 2] == crc >> 8 && frame[frame.Length - 1] == (crc & 0xFF))
                    {
                        Answer(frame[1]);
                    }
                }
            }
        }

        private void Answer(byte function)
        {
            switch (function)
            {
                case 0x15: Reply(0x15, "0"); break;
                case 0x14: Reply(0x14, (Reading - ZeroPoint) + "," + Reading); break;
                case 0x26: ZeroPoint = Reading; Reply(0x26, "0"); break;
                case 0x20: awaitingReference = true; Reply(0x23, "0"); break;
            }
        }

        private void Reply(byte function, string text)
        {
            byte[] data = Encoding.ASCII.GetBytes(text);
            byte[] frame = new byte[data.Length + 5];
            frame[0] = 0x01;
            frame[1] = function;
            frame[2] = (byte)data.Length;
            data.CopyTo(frame, 3);
            ushort crc = Crc(frame, 1, data.Length + 2);
            frame[frame.Length - 2] = (byte)(crc >> 8);
            frame[frame.Length - 1] = (byte)crc;
            port.Write(frame, 0, frame.Length);
        }

        private static ushort Crc(byte[] bytes, int start, int count)
        {
            ushort crc = 0xFFFF;
            for (int i = start; i < start + count; i++)
            {
                crc ^= bytes[i];
                for (int bit = 0; bit < 8; bit++)
                {
                    crc = (crc & 1) != 0 ? (ushort)((crc >> 1) ^ 0xA001) : (ushort)(crc >> 1);
                }
            }
            return crc;
        }

        public void Dispose()
        {
            port.Close();
        }
    }

    static class Program
    {
        static void Main(string[] args)
        {
            using (var device = new ScaleDevice(args[0], args.Length > 1 ? int.Parse(args[1]) : 0))
            {
                Console.WriteLine("Scale stand-in on " + args[0] + ", reading " + device.Reading + " g");
                string line;
                while ((line = Console.ReadLine()) != null)
                {
                    if (int.TryParse(line.Trim(), out int grams))
                    {
                        device.SetReading(grams);
                    }
                }
                // Without standard input the last reading is kept and the device goes on answering.
                Thread.Sleep(Timeout.Infinite);
            }
        }
    }
}

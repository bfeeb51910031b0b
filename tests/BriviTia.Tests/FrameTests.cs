/*
 * Drives CydaLinManager over a socat pseudo-terminal pair while the test writes hand-built frames
 * on the device end and checks how the scale's Status and Weight react. RawScale opens the device
 * port, starts the manager on the app port and first reads away the six-byte frame the manager
 * sends on connecting, so later traffic is only the test's. Frame builds a whole reply: start byte
 * 0x01, function, data length, ASCII data, then a CRC over function, length and data, high byte
 * first. Readings are written in grams and show on the Scale in kilograms.
 */
using System;
using System.IO.Ports;
using System.Text;
using System.Threading;
using BriviTia.Business;
using Xunit;

namespace BriviTia.Tests
{
    /// <summary>
    /// The test itself plays the scale on the device end and writes raw bytes. Polling is off, so
    /// only what the test writes reaches the listener.
    /// </summary>
    public sealed class RawScale : IDisposable
    {
        public PtyPair Pty { get; } = new PtyPair();
        public SerialPort Device { get; }
        public CydaLinManager Manager { get; }
        public byte[] FirstFrame { get; } = new byte[6];

        public RawScale()
        {
            Device = new SerialPort(Pty.Device, 115200) { ReadTimeout = 2000 };
            Device.Open();
            Manager = new CydaLinManager(Pty.App);
            // Read can return fewer bytes than asked, so the loop keeps reading until all six
            // bytes of the connect frame are in; the 2000 ms ReadTimeout ends a wait that gets
            // nothing with a TimeoutException.
            for (int read = 0; read < FirstFrame.Length;)
            {
                read += Device.Read(FirstFrame, read, FirstFrame.Length - read);
            }
        }

        public static byte[] Frame(byte function, string text)
        {
            byte[] data = Encoding.ASCII.GetBytes(text);
            // Three header bytes plus two CRC bytes around the data: "1000,1000" is 9 bytes,
            // giving a 14-byte frame.
            byte[] frame = new byte[data.Length + 5];
            frame[0] = 0x01;
            frame[1] = function;
            frame[2] = (byte)data.Length;
            data.CopyTo(frame, 3);
            // The CRC covers everything from the function byte to the end of the data and leaves
            // out the leading 0x01: 11 bytes for a 9-byte payload.
            byte[] covered = new byte[data.Length + 2];
            Array.Copy(frame, 1, covered, 0, covered.Length);
            ushort crc = Crc16.ComputeCrc(covered);
            // Stored high byte first, so the Reset frame's CRC 0x9461 appears as 0x94 then 0x61.
            frame[frame.Length - 2] = (byte)(crc >> 8);
            frame[frame.Length - 1] = (byte)crc;
            return frame;
        }

        public void Write(byte[] bytes)
        {
            Device.Write(bytes, 0, bytes.Length);
        }

        public void Dispose()
        {
            // The listener is closed before the device end and socat go away.
            Manager.CloseListner();
            Device.Close();
            Pty.Dispose();
        }
    }

    public class FrameTests
    {
        [Fact]
        public void Connect_SendsResetFrameWithModbusCrc()
        {
            using (var raw = new RawScale())
            {
                // The connect frame is a Reset, function 0x15 with one data byte 0x00, and must
                // equal what ModBusMessage builds for Reset.
                Assert.Equal(new byte[] { 0x01, 0x15, 0x01, 0x00, 0x94, 0x61 }, raw.FirstFrame);
                Assert.Equal(raw.FirstFrame, new ModBusMessage(ModBusMessage.Functions.Reset).MessageData);
                // 0x4B37 is the well-known CRC-16/MODBUS check value for the ASCII digits
                // "123456789".
                Assert.Equal(0x4B37, Crc16.ComputeCrc(Encoding.ASCII.GetBytes("123456789")));
            }
        }

        [Fact]
        public void BadCrcOrWeightMinusOne_SetsStatusError()
        {
            using (var raw = new RawScale())
            {
                var scale = raw.Manager.CurrentScale;
                byte[] badCrc = RawScale.Frame(0x14, "1000,1000");
                // Flipping the low CRC byte keeps the frame's length and layout but makes the
                // checksum fail.
                badCrc[badCrc.Length - 1] ^= 0xFF;
                raw.Write(badCrc);
                Assert.True(Wait.Until(() => scale.Status == Scale.ScaleStatus.Error, 2000));

                raw.Write(RawScale.Frame(0x14, "1000,1000"));
                Assert.True(Wait.Until(() => scale.Status == Scale.ScaleStatus.Online, 2000));

                raw.Write(RawScale.Frame(0x14, "-1,0"));
                Assert.True(Wait.Until(() => scale.Status == Scale.ScaleStatus.Error, 2000));
                // The error reading leaves Weight at the last good value, 1000 grams read as 1.0.
                Assert.Equal(1.0, scale.Weight);
            }
        }

        [Fact]
        public void SplitAndMergedReplies_AreBothRead()
        {
            using (var raw = new RawScale())
            {
                var scale = raw.Manager.CurrentScale;
                byte[] frame = RawScale.Frame(0x14, "1250,1250");
                // The first write holds the header and one data byte; the pause makes the rest
                // arrive as a separate read, so the listener must keep the partial frame.
                raw.Write(frame[..4]);
                Thread.Sleep(200);
                raw.Write(frame[4..]);
                Assert.True(Wait.Until(() => scale.Weight == 1.25, 2000));

                int weights = 0;
                // Counting Weight notifications shows that one write holding two whole frames
                // gives two readings, not just the last.
                scale.PropertyChanged += (sender, e) => { if (e.PropertyName == "Weight") Interlocked.Increment(ref weights); };
                byte[] first = RawScale.Frame(0x14, "1500,1500"), second = RawScale.Frame(0x14, "2000,2000");
                byte[] both = new byte[first.Length + second.Length];
                first.CopyTo(both, 0);
                second.CopyTo(both, first.Length);
                raw.Write(both);
                Assert.True(Wait.Until(() => scale.Weight == 2.0, 2000));
                Assert.Equal(2, weights);
            }
        }

        [Fact]
        public void CloseListner_ClosesThePort()
        {
            using (var raw = new RawScale())
            {
                Assert.NotNull(CydaLinManager.GetSeialPorts());
                // Frames written after the listener is closed are not processed, so the status
                // stays Offline; GetWeight on the closed port then sets Error.
                raw.Manager.CloseListner();
                raw.Write(RawScale.Frame(0x14, "1000,1000"));
                Thread.Sleep(300);
                Assert.Equal(Scale.ScaleStatus.Offline, raw.Manager.CurrentScale.Status);

                raw.Manager.GetWeight();
                Assert.Equal(Scale.ScaleStatus.Error, raw.Manager.CurrentScale.Status);
            }
        }
    }
}

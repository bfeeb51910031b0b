// Stand-in for SQL Server holding the shop's database, a host program that can't be had here.
// A TDS 7.4 server on loopback doing only what the goods search of CydaLin needs: PRELOGIN
// (answered with encryption NOT_SUP, so no TLS), LOGIN7 (LOGINACK, DONE) and the RPC call of
// sp_tblGoods_SelectAll, answered from goods.txt. Any other request gets an ERROR token.
// Usage: SqlServer <port>
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;

namespace SqlServerStandIn
{
    public class TdsServer
    {
        private static readonly string[] Columns = { "Ean_Code", "Spec_Code", "Name", "UnitName", "Stock", "Price" };
        private static readonly string[] Filters = { "@Ean_Code", "@Spec_Code", "@Name" };
        // Latin1_General_CI_AS
        private static readonly byte[] Collation = { 0x09, 0x04, 0xD0, 0x00, 0x34 };

        private readonly TcpListener listener;
        private readonly List<string[]> goods;

        public TdsServer(int port)
        {
            string file = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "goods.txt");
            goods = File.ReadAllLines(file).Skip(1).Where(line => line.Length > 0).Select(line => line.Split('\t')).ToList();
            listener = new TcpListener(IPAddress.Loopback, port);
        }

        public void Start()
        {
            listener.Start();
            new Thread(Accept) { IsBackground = true }.Start();
        }

        public void Stop()
        {
            listener.Stop();
        }

        private void Accept()
        {
            try
            {
                while (true)
                {
                    TcpClient client = listener.AcceptTcpClient();
                    new Thread(() => Serve(client)) { IsBackground = true }.Start();
                }
            }
            catch (SocketException)
            {
                // Stopped.
            }
        }

        private void Serve(TcpClient client)
        {
            using (client)
            {
                NetworkStream stream = client.GetStream();
                try
                {
                    byte type;
                    byte[] message;
                    while ((message = ReadMessage(stream, out type)) != null)
                    {
                        var reply = new List<byte>();
                        // A login is answered without checking its credentials, whereas SQL Server
                        // checks them and refuses a wrong login.
                        if (type == 0x12) PreLogin(reply);
                        else if (type == 0x10) Login(reply);
                        else if (type == 0x03) Rpc(message, reply);
                        else Error(reply, "Only the RPC call of sp_tblGoods_SelectAll is served.");
                        Send(stream, reply);
                    }
                }
                catch (IOException)
                {
                    // The client went away.
                }
            }
        }

        /// <summary>
        /// Joins the packets of one message. A packet header is type, status (bit 0: last
        /// packet), length with the header (big-endian), SPID, packet number and window.
        /// </summary>
        private static byte[] ReadMessage(Stream stream, out byte type)
        {
            var message = new List<byte>();
            byte[] header = new byte[8];
            do
            {
                type = 0;
                if (!ReadExactly(stream, header)) return null;
                type = header[0];
                byte[] body = new byte[(header[2] << 8 | header[3]) - 8];
                if (!ReadExactly(stream, body)) return null;
                message.AddRange(body);
            } while ((header[1] & 0x01) == 0);
            return message.ToArray();
        }

        private static bool ReadExactly(Stream stream, byte[] buffer)
        {
            for (int read = 0, count; read < buffer.Length; read += count)
            {
                if ((count = stream.Read(buffer, read, buffer.Length - read)) == 0) return false;
            }
            return true;
        }

        private static void Send(Stream stream, List<byte> reply)
        {
            int offset = 0;
            byte number = 1;
            do
            {
                // Packets are cut at a fixed 4096 bytes with the SPID left at 0, whatever packet
                // size the login asked for, unlike SQL Server, which uses the negotiated size and
                // its session ID.
                int count = Math.Min(4096 - 8, reply.Count - offset);
                byte[] packet = new byte[count + 8];
                packet[0] = 0x04;
                packet[1] = (byte)(offset + count == reply.Count ? 0x01 : 0x00);
                packet[2] = (byte)((count + 8) >> 8);
                packet[3] = (byte)(count + 8);
                packet[6] = number++;
                reply.CopyTo(offset, packet, 8, count);
                stream.Write(packet, 0, packet.Length);
                offset += count;
            } while (offset < reply.Count);
        }

        /// <summary>
        /// Options VERSION and ENCRYPTION (NOT_SUP), then their data.
        /// </summary>
        private static void PreLogin(List<byte> reply)
        {
            reply.AddRange(new byte[] { 0x00, 0, 11, 0, 6, 0x01, 0, 17, 0, 1, 0xFF, 15, 0, 0x07, 0xD0, 0, 0, 0x02 });
        }

        private static void Login(List<byte> reply)
        {
            var ack = new List<byte> { 0x01, 0x74, 0x00, 0x00, 0x04 };
            BVarChar(ack, "SQL Server stand-in");
            ack.AddRange(new byte[] { 15, 0, 0x07, 0xD0 });
            Token(reply, 0xAD, ack);
            // Only the collation is sent as an environment change; SQL Server also reports the
            // database, language and packet size after a login.
            var collation = new List<byte> { 7, (byte)Collation.Length };
            collation.AddRange(Collation);
            collation.Add(0);
            Token(reply, 0xE3, collation);
            Done(reply, 0xFD, 0, 0);
        }

        /// <summary>
        /// ALL_HEADERS, the procedure's name, option flags, then the parameters, all NVARCHAR.
        /// </summary>
        private void Rpc(byte[] message, List<byte> reply)
        {
            int at = BitConverter.ToInt32(message, 0);
            int nameLength = BitConverter.ToUInt16(message, at);
            // A procedure given by number (0xFFFF, then an ID) gets an empty name and therefore
            // the not-found error, whereas SQL Server runs well-known procedures such as
            // sp_executesql by ID.
            string procedure = nameLength == 0xFFFF ? "" : Encoding.Unicode.GetString(message, at + 2, nameLength * 2);
            at += 2 + (nameLength == 0xFFFF ? 2 : nameLength * 2) + 2;
            var values = new Dictionary<string, string>();
            while (at < message.Length)
            {
                string name = Encoding.Unicode.GetString(message, at + 1, message[at] * 2);
                at += 1 + message[at] * 2 + 1;
                if (message[at] != 0xE7)
                {
                    Error(reply, "Parameter " + name + " is not NVARCHAR.");
                    return;
                }
                at += 1 + 2 + Collation.Length;
                int length = BitConverter.ToUInt16(message, at);
                at += 2;
                values[name] = length == 0xFFFF ? "" : Encoding.Unicode.GetString(message, at, length);
                at += length == 0xFFFF ? 0 : length;
            }
            if (procedure != "sp_tblGoods_SelectAll")
            {
                Error(reply, "Could not find stored procedure '" + procedure + "'.");
                return;
            }

            string select;
            values.TryGetValue("@Select", out select);
            Match top = Regex.Match(select ?? "", @"Top\s+(\d+)", RegexOptions.IgnoreCase);
            string[] filters = Filters.Select(name => values.ContainsKey(name) ? values[name] : "").ToArray();
            List<string[]> rows = goods
                .Where(row => Enumerable.Range(0, filters.Length).All(i => row[i].IndexOf(filters[i], StringComparison.OrdinalIgnoreCase) >= 0))
                .Take(top.Success ? int.Parse(top.Groups[1].Value) : int.MaxValue)
                .ToList();

            reply.Add(0x81);
            UShort(reply, Columns.Length);
            foreach (string column in Columns)
            {
                // User type, flags (nullable), NVARCHAR(256), collation, name.
                reply.AddRange(new byte[] { 0, 0, 0, 0, 0x01, 0x00, 0xE7, 0x00, 0x02 });
                reply.AddRange(Collation);
                BVarChar(reply, column);
            }
            foreach (string[] row in rows)
            {
                reply.Add(0xD1);
                foreach (string value in row)
                {
                    byte[] text = Encoding.Unicode.GetBytes(value);
                    UShort(reply, text.Length);
                    reply.AddRange(text);
                }
            }
            // No RETURNSTATUS token comes before this DONEPROC, unlike a procedure run by SQL
            // Server.
            Done(reply, 0xFE, 0x0010, rows.Count);
        }

        private static void Error(List<byte> reply, string text)
        {
            var error = new List<byte>();
            // Every error carries number 50000, state 1 and class 16, while SQL Server uses
            // specific numbers, such as 2812 for a missing stored procedure.
            error.AddRange(BitConverter.GetBytes(50000));
            error.Add(1);
            error.Add(16);
            UShort(error, text.Length);
            error.AddRange(Encoding.Unicode.GetBytes(text));
            BVarChar(error, "stand-in");
            BVarChar(error, "");
            error.AddRange(BitConverter.GetBytes(1));
            Token(reply, 0xAA, error);
            Done(reply, 0xFD, 0x0002, 0);
        }

        private static void Token(List<byte> reply, byte token, List<byte> content)
        {
            reply.Add(token);
            UShort(reply, content.Count);
            reply.AddRange(content);
        }

        private static void Done(List<byte> reply, byte token, int status, long rowCount)
        {
            reply.Add(token);
            UShort(reply, status);
            UShort(reply, 0);
            reply.AddRange(BitConverter.GetBytes(rowCount));
        }

        private static void BVarChar(List<byte> bytes, string text)
        {
            bytes.Add((byte)text.Length);
            bytes.AddRange(Encoding.Unicode.GetBytes(text));
        }

        private static void UShort(List<byte> bytes, int value)
        {
            bytes.Add((byte)value);
            bytes.Add((byte)(value >> 8));
        }
    }

    static class Program
    {
        static void Main(string[] args)
        {
            new TdsServer(int.Parse(args[0])).Start();
            Console.WriteLine("SQL Server stand-in on 127.0.0.1," + args[0]);
            Thread.Sleep(Timeout.Infinite);
        }
    }
}

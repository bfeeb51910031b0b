// Stand-in for the card payment terminal that CyteMex.Serial drives, a device that can't be had
// here. On its end of a socat pty pair it reads a request as Serial.Payment writes it
// (serial|merchant length|merchant|terminal|type|amount|saleID length|saleID|) and answers
// type|serial|merchant|terminal|stan|rrn|status|amount|datetime|pan|balance# for the one card
// it holds, whose number and balance come from its arguments.
// Usage: PaymentTerminal <port> <card number> <balance>
using System;
using System.IO.Ports;
using System.Text;
using System.Threading;

namespace PaymentTerminalStandIn
{
    public class PaymentTerminal : IDisposable
    {
        private const int RequestFields = 8;
        private readonly SerialPort port;
        private readonly StringBuilder pending = new StringBuilder();
        private readonly string cardNumber;
        private int stan;
        private long balance;

        public PaymentTerminal(string portName, string cardNumber, long balance)
        {
            this.cardNumber = cardNumber;
            this.balance = balance;
            port = new SerialPort(portName, 115200);
            port.DataReceived += (sender, e) => OnData();
            port.Open();
        }

        private void OnData()
        {
            lock (pending)
            {
                pending.Append(port.ReadExisting());
                string text = pending.ToString();
                string[] fields = text.Split('|');
                if (fields.Length <= RequestFields) return;

                pending.Clear();
                pending.Append(string.Join("|", fields, RequestFields, fields.Length - RequestFields));
                Answer(fields);
            }
        }

        /// <summary>
        /// Sale (0) and SaleByID (1) take the amount off the card's balance; Balance (2) leaves it.
        /// </summary>
        private void Answer(string[] request)
        {
            string type = request[4], amount = request[5];
            if (type != "2")
            {
                balance -= long.Parse(amount);
            }
            stan++;
            string reply = string.Join("|", type, request[0], request[2], request[3],
                stan.ToString(), stan.ToString().PadLeft(12, '0'), "0", amount,
                DateTime.Now.ToString("yyyy/MM/dd HH:mm:ss"), cardNumber, balance.ToString()) + "#";
            port.Write(reply);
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
            using (new PaymentTerminal(args[0], args[1], long.Parse(args[2])))
            {
                Console.WriteLine("Payment terminal stand-in on " + args[0] + ", card " + args[1] + ", balance " + args[2]);
                Thread.Sleep(Timeout.Infinite);
            }
        }
    }
}

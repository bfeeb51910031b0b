/*
 * Runs one payment on the card terminal from the command line and prints the outcome. It fills a
 * Serial with the port and amount from the arguments and with fixed device, merchant and terminal
 * numbers. It then opens communication, sends the payment, and waits up to 60 seconds on an event
 * set by SerialOnReceive. Finally it prints the reply fields and closes communication.
 */
using System;
using System.Threading;
using CyteMex;

namespace CyteMexExample
{
    /// <summary>
    /// One payment on the card terminal.
    /// Usage: Example &lt;port&gt; &lt;amount&gt; [Sale|SaleByID|Balance] [sale ID]
    /// </summary>
    static class Program
    {
        static void Main(string[] args)
        {
            // An argument that names no PaymentType member makes Enum.Parse throw, and a missing
            // port or amount throws when args is indexed.
            var serial = new Serial
            {
                PortName = args[0],
                DeviceSerialNo = "000000000001",
                MerchantNo = "000000000012345",
                TerminalNo = "00001234",
                Amount = args[1],
                Type = args.Length > 2 ? (Serial.PaymentType)Enum.Parse(typeof(Serial.PaymentType), args[2]) : Serial.PaymentType.Sale,
                SaleID = args.Length > 3 ? args[3] : ""
            };

            var replied = new ManualResetEvent(false);
            serial.InitComminication();
            // The handler is attached before Payment is called, so a fast reply can't be missed.
            serial.SerialOnReceive += () => replied.Set();
            if (!serial.Payment())
            {
                Console.WriteLine("Status: " + serial.Status);
                Console.WriteLine("Error: " + serial.Error);
            }
            else if (!replied.WaitOne(TimeSpan.FromSeconds(60)))
            {
                Console.WriteLine("No reply from the terminal");
            }
            else
            {
                Console.WriteLine("Status: " + serial.Status);
                Console.WriteLine("Error: " + serial.Error);
                Console.WriteLine("Stan: " + serial.Stan);
                Console.WriteLine("RRN: " + serial.RRN);
                Console.WriteLine("CardNumber: " + serial.CardNumber);
                Console.WriteLine("Balance: " + serial.Balance);
                Console.WriteLine("Datetime: " + serial.Datetime);
            }
            serial.CloseComminication();
        }
    }
}

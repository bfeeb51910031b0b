/*
 * Exercises the Serial payment class over a socat pair, with PaymentTerminal answering on the
 * device end for a card holding 1000000, and in one test the test itself writing raw replies. A
 * payment needs InitComminication before Payment; the reply comes later, its parsed fields are set
 * on the Serial object and SerialOnReceive fires, after which CloseComminication frees the port.
 * Payment refuses locally, with a negative Status and an Error text, when a field fails a check or
 * the port is not open. Requests and replies are '|'-separated fields, a reply ending in '#'.
 */
using System;
using System.IO.Ports;
using System.Threading;
using BriviTia.Tests;
using PaymentTerminalStandIn;
using Xunit;

namespace CyteMex.Tests
{
    public class SerialTests
    {
        private const string Card = "6037991234567890";

        /// <summary>
        /// Fills the device serial, merchant and terminal numbers with values Payment accepts, so
        /// each test changes only what it is about.
        /// </summary>
        private static Serial NewSerial(string port, string amount, Serial.PaymentType type = Serial.PaymentType.Sale)
        {
            return new Serial
            {
                PortName = port,
                DeviceSerialNo = "000000000001",
                MerchantNo = "000000000012345",
                TerminalNo = "00001234",
                Amount = amount,
                Type = type
            };
        }

        /// <summary>
        /// Init, Payment, then the reply; false when no reply came.
        /// </summary>
        private static bool Pay(Serial serial)
        {
            var replied = new ManualResetEventSlim();
            serial.InitComminication();
            // The handler is attached before Payment sends, so a fast reply is still caught; Pay
            // returns false when nothing comes within 5 s.
            serial.SerialOnReceive += replied.Set;
            Assert.True(serial.Payment());
            bool gotReply = replied.Wait(5000);
            // The port is closed even when no reply came, so the next Serial on the same app port
            // can open it.
            serial.CloseComminication();
            return gotReply;
        }

        [Fact]
        public void Sale_TakesTheAmountOffTheCard()
        {
            using (var pty = new PtyPair())
            using (new PaymentTerminal(pty.Device, Card, 1000000))
            {
                var serial = NewSerial(pty.App, "25000");
                Assert.True(Pay(serial));
                Assert.Equal(0, serial.Status);
                Assert.Equal("Success", serial.Error);
                // The amount comes back zero-padded to 12 digits; 1000000 - 25000 leaves a balance
                // of 975000, and this first transaction gets Stan 1.
                Assert.Equal("000000025000", serial.Amount);
                Assert.Equal("1", serial.Stan);
                Assert.Equal("000000000001", serial.RRN);
                Assert.Equal(Card, serial.CardNumber);
                Assert.Equal("975000", serial.Balance);
            }
        }

        [Fact]
        public void SaleByIdThenBalance_AreAnswered()
        {
            using (var pty = new PtyPair())
            using (new PaymentTerminal(pty.Device, Card, 1000000))
            {
                var sale = NewSerial(pty.App, "10000", Serial.PaymentType.SaleByID);
                sale.SaleID = "1234567";
                Assert.True(Pay(sale));
                Assert.Equal(Serial.PaymentType.SaleByID, sale.Type);
                // One terminal serves both requests: the sale takes 10000 off 1000000, leaving
                // 990000; the balance query then takes nothing, gets the next Stan, 2, and reports
                // 990000.
                Assert.Equal("990000", sale.Balance);

                var balance = NewSerial(pty.App, "", Serial.PaymentType.Balance);
                Assert.True(Pay(balance));
                Assert.Equal(0, balance.Status);
                Assert.Equal("2", balance.Stan);
                Assert.Equal("990000", balance.Balance);
            }
        }

        [Fact]
        public void LocalChecksAndAMissingPort_RefuseThePayment()
        {
            void Refused(Serial serial, int status, string error)
            {
                Assert.False(serial.Payment());
                Assert.Equal(status, serial.Status);
                Assert.Equal(error, serial.Error);
            }

            // Field checks run before the port check: none of these objects is initialised, yet
            // each gets its field's code, such as -5 for an amount of "5" and -6 for a five-digit
            // SaleID.
            Refused(NewSerial("/dev/none", "5"), -5, "Invalid Amount");
            var shortId = NewSerial("/dev/none", "100", Serial.PaymentType.SaleByID);
            shortId.SaleID = "12345";
            Refused(shortId, -6, "Invalid SaleID number");
            var noSerial = NewSerial("/dev/none", "100");
            noSerial.DeviceSerialNo = "";
            Refused(noSerial, -2, "Invalid Device Serial Number");
            var noMerchant = NewSerial("/dev/none", "100");
            noMerchant.MerchantNo = " ";
            Refused(noMerchant, -3, "Invalid Merchant Number");
            var noTerminal = NewSerial("/dev/none", "100");
            noTerminal.TerminalNo = "";
            Refused(noTerminal, -4, "Invalid Terminal Number");
            // With valid fields and no InitComminication, -1 says the port was never set up; after
            // a failed Init on a missing port, -1 comes with a message naming the port.
            Refused(NewSerial("/dev/none", "100"), -1, "Serial Comminication is not init");
            var missingPort = NewSerial("/dev/none", "100");
            Assert.False(missingPort.InitComminication());
            Refused(missingPort, -1, "Can not sending request on serial port /dev/none");
        }

        [Fact]
        public void CloseComminication_ClosesOnce()
        {
            using (var pty = new PtyPair())
            {
                var serial = NewSerial(pty.App, "100");
                serial.InitComminication();
                Assert.True(serial.CloseComminication());
                // Only the first close reports true, and a closed Serial refuses payments as if
                // never initialised.
                Assert.False(serial.CloseComminication());
                Assert.False(serial.Payment());
                Assert.Equal("Serial Comminication is not init", serial.Error);
            }
        }

        /// <summary>
        /// The test plays the terminal on the device end: it checks the request's layout, then
        /// writes a short reply, one with a status that is not a number, and a whole one in two
        /// parts.
        /// </summary>
        [Fact]
        public void RawReplies_ShortOneAndBadStatusAreErrors_SplitOneIsJoined()
        {
            using (var pty = new PtyPair())
            using (var device = new SerialPort(pty.Device, 115200) { ReadTimeout = 2000 })
            {
                device.Open();
                var serial = NewSerial(pty.App, "25000", Serial.PaymentType.SaleByID);
                serial.SaleID = "123456";
                // A semaphore counts each SerialOnReceive, so each of the three replies below is
                // awaited on its own.
                var replies = new SemaphoreSlim(0);
                serial.InitComminication();
                serial.SerialOnReceive += () => replies.Release();

                Assert.True(serial.Payment());
                string request = "";
                // ReadExisting can return the request in pieces, so they are gathered until
                // splitting on '|' gives more than 8 parts.
                Assert.True(Wait.Until(() => (request += device.ReadExisting()).Split('|').Length > 8, 2000));
                // The amount is padded to 12 digits, the six-digit SaleID follows the fixed
                // fields, and the request ends in '|'.
                Assert.Equal("000000000001|15|000000000012345|00001234|1|000000025000|06|123456|", request);

                // Only three fields: the reply is too short to parse, which gives Status -1 and
                // "Error terminal data".
                device.Write("1|000000000001|000000000012345#");
                Assert.True(replies.Wait(2000));
                Assert.Equal("Error terminal data", serial.Error);
                Assert.Equal(-1, serial.Status);

                // With X in the status field, the fields before it, such as Stan 6, are still
                // read, but Status stays -1.
                device.Write("1|000000000001|000000000012345|00001234|6|000000000006|X|000000025000|2026/01/01 10:00:00|" + Card + "|5000#");
                Assert.True(replies.Wait(2000));
                Assert.Equal("6", serial.Stan);
                Assert.Equal(-1, serial.Status);

                device.Write("1|000000000001|000000000012345|00001234|7|");
                Thread.Sleep(200);
                // The reply is split mid-message across two writes 200 ms apart and is still read
                // as one: Success, Stan 7 and a balance of 5000.
                device.Write("000000000007|0|000000025000|2026/01/01 10:00:00|" + Card + "|5000#");
                Assert.True(replies.Wait(2000));
                Assert.Equal("Success", serial.Error);
                Assert.Equal("7", serial.Stan);
                Assert.Equal("5000", serial.Balance);
                serial.CloseComminication();
            }
        }
    }
}

/*
 * Drives a card payment terminal over a serial port. A caller sets the device, merchant, terminal,
 * amount and type, then calls InitComminication to open the port, then Payment to write a
 * '|'-separated request. The reply arrives later on its own: SerialPortInterface gathers ASCII
 * text up to '#', and myDataReceive splits it on '|' and fills the result fields before raising
 * SerialOnReceive. Request inputs and reply values share the same fields, so a reply overwrites
 * the serial number, merchant, terminal, amount and type that the next Payment will send.
 */
using System;
using System.IO.Ports;
using System.Text;

namespace CyteMex
{
    public class Serial
    {
        #region Private Member
        //Device Infor
        private string _serialNo = "000000000000";
        private string _merchantNo = "000000000000000";
        //Transaction Infor
        private string _terminalNo = "00000000";
        /// <summary>
        /// Payment sends this trimmed and left-padded with zeros to 12 characters, and rejects it
        /// when it has 2 characters or fewer, unless Type is Balance.
        /// </summary>
        private string _amount = "0";
        /// <summary>
        /// Payment clears this for Sale and Balance, so a SaleID is kept only while Type is
        /// SaleByID.
        /// </summary>
        private string _saleID = "";

        //payment Result
        private string _balance = "0";
        private int _resCode = -1; //-1=Error, not code is not receipt
        private string _datetime = "";
        private string _stan = "";
        private string _rrn = "";
        private string _pan = "";
        private string _des = "";

        /// <summary>
        /// Defaults to Sale (0) until it is set or a reply sets it from field 0.
        /// </summary>
        private PaymentType _Type;
        #endregion

        #region Public INIT Function
        //Device Infor
        public string DeviceSerialNo
        {
            get { return _serialNo; }
            set { _serialNo = value; }
        }
        public string MerchantNo
        {
            get { return _merchantNo; }
            set { _merchantNo = value; }
        }
        //Transaction Infor
        public string TerminalNo
        {
            get { return _terminalNo; }
            set { _terminalNo = value; }
        }
        public string Amount
        {
            get { return _amount; }
            set { _amount = value; }
        }
        public string SaleID
        {
            get { return _saleID; }
            set { _saleID = value; }
        }
        #endregion

        // Call Function
        #region Call Result
        public string Balance //Blance = Balance - Amount
        {
            // Filled only from field 10 of a parsed reply; it stays "0" until then.
            get { return _balance; }
        }

        //StatusCode: Success = 0, Cancel = -1, Invalid Amount = 1, Invalid Sale ID Verification Code = 2, Invalid SaleID = 3, Manager Balance To Low = 4, Read Card Timeout Over = 5, Read Card Fail = 6, Verification Denied = 7, Card Type Unsupport = 8, Please Insert Only One Card = 9, EMV Application Blocked = 10, Package Internal Error = 11
        public int Status
        {
            // Besides the terminal codes, Payment sets -2 to -6 for its own checks and -1 just
            // before writing.
            get { return _resCode; }
        }

        public string Datetime
        {
            get { return _datetime; }
        }

        public string Stan
        {
            get { return _stan; }
        }

        public string RRN
        {
            get { return _rrn; }
        }

        public string CardNumber
        {
            get { return _pan; }
        }

        public string Error
        {
            // Reads "Success" whenever a reply had at least 11 fields, whatever Status says, and
            // "" right after a request was written.
            get { return _des; }
        }

        public PaymentType Type
        {
            get { return _Type; }
            set { _Type = value; }
        }

        public delegate void CALROLINDataReceivedEventHandler();
        /// <summary>
        /// Raised once for every terminated reply, after the result fields are updated, on the
        /// thread that SerialPort uses for DataReceived.
        /// </summary>
        public event CALROLINDataReceivedEventHandler SerialOnReceive;
        #endregion


        #region Serial Function

        /// <summary>
        /// These serial settings reach the port only through InitComminication, so changing them
        /// later does not affect a port that is already open.
        /// </summary>
        public int BaudRate
        {
            get { return _baudRate; }
            set { _baudRate = value; }
        }

        public int DataBits
        {
            get { return _dataBits; }
            set { _dataBits = value; }
        }

        public System.IO.Ports.Handshake Handshake
        {
            get { return _handshake; }
            set { _handshake = value; }
        }

        public System.IO.Ports.Parity Parity
        {
            get { return _parity; }
            set { _parity = value; }
        }

        public string PortName
        {
            get { return _portName; }
            set { _portName = value; }
        }

        /// <summary>
        /// Drops any earlier port before building a new one, so calling this twice does not leave
        /// two handlers attached. It returns false when Open fails.
        /// </summary>
        public bool InitComminication()
        {
            bool flag = false;

            if (_serial != null)
            {
                if (_serial.IsOpen())
                {
                    _serial.Close();
                }
                _serial = null;
            }

            _serial = new SerialPortInterface();
            _serial.BaudRate = _baudRate;
            _serial.DataBits = _dataBits;
            _serial.Handshake = _handshake;
            _serial.Parity = _parity;
            _serial.PortName = _portName;

            // The handler is attached before Open, so a reply that comes in right after the port
            // opens is routed to myDataReceive.
            _serial.OnReceive += new SerialPortInterface.DataReceivedEventHandler(myDataReceive);
            flag = _serial.Open();

            return flag;
        }

        public bool CloseComminication()
        {
            bool flag = false;
            if (_serial != null)
            {
                // Removing a freshly built delegate works because delegates compare equal by
                // target and method.
                _serial.OnReceive -= new SerialPortInterface.DataReceivedEventHandler(myDataReceive);
                _serial.Close();
                _serial = null;
                flag = true;
            }

            return flag;
        }

        /// <summary>
        /// Receives the text of one reply without its '#' terminator. Because it runs from the
        /// port's receive event, it updates the shared fields while the caller may be reading them.
        /// </summary>
        private void myDataReceive(string data)
        {
            int i = -1;
            char[] separator = { '|' };
            String[] strlist = data.Split(separator);

            // Field order: 0 type, 1 serial, 2 merchant, 3 terminal, 4 STAN, 5 RRN, 6 status, 7
            // amount, 8 datetime, 9 card number, 10 balance; fields after index 10 are ignored.
            if (strlist.Length >= 11)
            {
                int ti = -1;
                // If the type field is not a number, TryParse leaves 0, so a bad type reads as Sale.
                // A status field that is not a number reads as -1 (Error).
                int.TryParse(strlist[0], out ti);
                _Type = (PaymentType)ti;
                _serialNo = strlist[1];
                _merchantNo = strlist[2];
                _terminalNo = strlist[3];
                _stan = strlist[4];
                _rrn = strlist[5];

                i = -1;
                if (!int.TryParse(strlist[6], out i)) { i = -1; }
                _resCode = i;
                _amount = strlist[7];
                _datetime = strlist[8];
                _pan = strlist[9];
                _balance = strlist[10];
                _des = "Success";
            }
            else
            {
                // A short reply leaves every result field and Status as they were, so after a
                // Payment Status stays at the -1 it set.
                i = -1;
                int.TryParse(strlist[0], out i);
                _des = "Error terminal data";
            }

            // Raised on both branches, so a handler has to check Error and Status to tell a parsed
            // reply from a short one.
            SerialOnReceive();
        }
        /// <summary>
        /// Returns true only when the request was written; the terminal's answer comes later
        /// through SerialOnReceive. The checks run in order, so only the first failing one sets
        /// Status and Error.
        /// </summary>
        public bool Payment()
        {
            bool flag = false;
            string ts = "0";

            if (_serialNo.Trim().Length <= 0) { _resCode = -2; _des = "Invalid Device Serial Number"; return flag; }
            if (_merchantNo.Trim().Length <= 0) { _resCode = -3; _des = "Invalid Merchant Number"; return flag; }
            if (_terminalNo.Trim().Length <= 0) { _resCode = -4; _des = "Invalid Terminal Number"; return flag; }
            // For example, an amount of "50" gives -5, while "100" passes; Balance skips this
            // check entirely.
            if (_Type != PaymentType.Balance) { if (_amount.Trim().Length <= 2) { _resCode = -5; _des = "Invalid Amount"; return flag; } }
            // A Type outside the three values, for instance one cast from a reply, matches no case
            // and is sent with ts "0" while keeping its SaleID.
            switch (_Type)
            {
                case PaymentType.Sale:
                    ts = "0";
                    _saleID = "";
                    break;
                case PaymentType.SaleByID:
                    ts = "1";
                    break;
                case PaymentType.Balance:
                    ts = "2";
                    _saleID = "";
                    break;
            }

            // This runs after the switch because the switch has already cleared SaleID for the
            // other types; a SaleByID needs at least 6 characters after trimming.
            if (_Type == PaymentType.SaleByID) { if (_saleID.Trim().Length <= 5) { _resCode = -6; _des = "Invalid SaleID number"; return flag; } }

            // Example: serial "123", merchant "4567", terminal "89", Sale, amount "1000" gives
            // "000000000123|04|000000000004567|00000089|0|000000001000|00||". The serial number is
            // padded without trimming.
            string reqStr = _serialNo.PadLeft(12, '0') + "|";
            reqStr += _merchantNo.Trim().Length.ToString().PadLeft(2, '0') + "|";
            reqStr += _merchantNo.Trim().PadLeft(15, '0') + "|";
            reqStr += _terminalNo.Trim().PadLeft(8, '0') + "|";
            reqStr += ts + "|";
            reqStr += _amount.Trim().PadLeft(12, '0') + "|";
            reqStr += _saleID.Trim().Length.ToString().PadLeft(2, '0') + "|";
            reqStr += _saleID.Trim() + "|";

            // Status and Error are preset to a failure here and Error is cleared only once Send has
            // written the request, so any early exit leaves them showing failure.
            _resCode = -1;
            _des = "Can not sending request on serial port " + (_serial != null ? _serial.PortName : _portName);
            try
            {
                if (_serial != null)
                {
                    // Open reports failure by returning false instead of throwing, so Send may
                    // still find the port closed; then Send returns false and the failure stays.
                    if (!_serial.IsOpen()) { _serial.Open(); }
                    flag = _serial.Send(reqStr);
                    if (flag) { _des = ""; }
                }
                else
                {
                    _des = "Serial Comminication is not init";
                }
            }
            catch (Exception e)
            {
                _des = _des + "\r\n" + e.Message;
            }
            return flag;
        }
        #endregion



        #region Private Serial Field
        /// <summary>
        /// Null until InitComminication runs and again after CloseComminication; Payment reports
        /// "not init" while it is null.
        /// </summary>
        private SerialPortInterface _serial;

        private System.IO.Ports.Handshake _handshake = Handshake.None;
        private int _baudRate = 115200;
        private int _dataBits = 8;
        private System.IO.Ports.Parity _parity = Parity.None;
        private string _portName = "COM3";

        public enum PaymentType : int
        {
            Sale = 0,
            SaleByID = 1,
            Balance = 2
        }

        #endregion


    }

    /// <summary>
    /// Wraps one SerialPort, copies its settings onto it at Open, and turns the incoming bytes into
    /// '#'-terminated strings for OnReceive.
    /// </summary>
    class SerialPortInterface
    {
        private System.IO.Ports.SerialPort _serialPort = new System.IO.Ports.SerialPort();
        private int _baudRate = 115200;
        private int _dataBits = 8;
        private System.IO.Ports.Handshake _handshake;
        private System.IO.Ports.Parity _parity;
        private string _portName = "COM3";
        private System.IO.Ports.StopBits _stopBits = System.IO.Ports.StopBits.One;
        private string receivedText = string.Empty;
        /// <summary>
        /// Marks the end of a reply; it is not part of the text passed to OnReceive.
        /// </summary>
        private char _terminator = '#';

        public delegate void DataReceivedEventHandler(string data);
        public event DataReceivedEventHandler OnReceive;

        public int BaudRate
        {
            get { return _baudRate; }
            set { _baudRate = value; }
        }

        public int DataBits
        {
            get { return _dataBits; }
            set { _dataBits = value; }
        }

        public System.IO.Ports.Handshake Handshake
        {
            get { return _handshake; }
            set { _handshake = value; }
        }

        public System.IO.Ports.Parity Parity
        {
            get { return _parity; }
            set { _parity = value; }
        }

        public string PortName
        {
            get { return _portName; }
            set { _portName = value; }
        }

        /// <summary>
        /// Settings are copied again on every call. Any exception, for example a missing or busy
        /// port, becomes a false return.
        /// </summary>
        public bool Open()
        {
            try{
                _serialPort.BaudRate = _baudRate;
                _serialPort.DataBits = _dataBits;
                _serialPort.Handshake = _handshake;
                _serialPort.Parity = _parity;
                _serialPort.PortName = _portName;
                _serialPort.StopBits = _stopBits;
                // The handler is removed first, so reopening after a failed Open leaves one attached.
                _serialPort.DataReceived -= new System.IO.Ports.SerialDataReceivedEventHandler(_serialPort_DataReceived);
                _serialPort.DataReceived += new System.IO.Ports.SerialDataReceivedEventHandler(_serialPort_DataReceived);
                _serialPort.Open();
            }catch{
                return false;
            }
            return true;
        }

        public bool Close()
        {
            try{
                _serialPort.DataReceived -= new System.IO.Ports.SerialDataReceivedEventHandler(_serialPort_DataReceived);
                _serialPort.Close();
            }catch{
                return false;
            }
            return true;
        }

        public bool IsOpen()
        {
            if(_serialPort == null){return false;}
            return _serialPort.IsOpen;
        }

        public void Send(byte[] data)
        {
            // Clearing the buffer drops any partial reply received before this request.
            receivedText = "";
            _serialPort.Write(data, 0, data.Length);
        }

        public bool Send(string data)
        {
            bool flag = false;
            receivedText = "";
            if (_serialPort.IsOpen)
            {
                _serialPort.Write(data);
                flag = true;
            }

            return flag;
        }

        private void _serialPort_DataReceived(Object sender, System.IO.Ports.SerialDataReceivedEventArgs e)
        {
            // Read returns how many bytes actually arrived, which may be fewer than the buffer
            // holds, and only that many are decoded.
            byte[] readBytes = new byte[_serialPort.ReadBufferSize];
            int i = _serialPort.Read(readBytes, 0, readBytes.Length);
            // ASCII decoding turns any byte above 127 into '?'. The text is appended because one
            // reply can arrive over several events.
            receivedText += Encoding.ASCII.GetString(readBytes, 0, i);

            if (receivedText.IndexOf(_terminator) > -1)
            {
                // Only the text before the first '#' is passed on; anything after it in the same
                // buffer is dropped when receivedText is cleared, so a reply that starts in the same
                // read as the previous terminator loses its head.
                string reply = receivedText.Substring(0, receivedText.IndexOf(_terminator));
                OnReceive(reply);
                receivedText = "";
            }
        }
    }

}

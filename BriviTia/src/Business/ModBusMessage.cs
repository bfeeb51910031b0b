/*
 * Builds and parses the binary frames exchanged with the scale: an address byte, a function byte,
 * a data length byte, the data bytes, then a two-byte CRC. One constructor builds an outgoing
 * request with a single zero data byte and computes its CRC. The other takes raw received bytes
 * and runs three checks in turn: framing, then CRC, then payload. It stops at the first failure
 * and records it in Status. The CRC covers function, length and data but not the address. Decoding
 * a GetWeight reply fills Weight and RealData, and the first zero-weight reading is kept in static
 * fields shared by every instance.
 */
using System;
using System.Text;

namespace BriviTia.Business
{
    public class ModBusMessage
    {
        /// <summary>
        /// Requests are always addressed to 0x01, and received frames with any other address are
        /// rejected.
        /// </summary>
        public const byte DefaultAddress = 0x01;
        /// <summary>
        /// Static, so once any parsed reply sets it, it stays set for the life of the process;
        /// nothing in this class clears it.
        /// </summary>
        public static bool ZeroRealDataSaved { get; private set; }
        public static int ZeroRealData { get; private set; }

        public MessageStatus Status { get; private set; }
        public Functions Function { get; private set; }
        public byte Address { get; private set; }
        public byte[] Data { get; private set; }
        public double Weight { get; private set; }
        public int RealData { get; private set; }

        //crc data sent to target
        public byte[] CRCData
        {
            // Builds the bytes the CRC is computed over: function and length followed by the data,
            // leaving out the address, so the array is two bytes longer than Data.
            get
            {
                byte[] sendingData = new byte[Data.Length + 2];

                sendingData[0] = System.Convert.ToByte(Function);
                sendingData[1] = Length;

                int counter = 0;
                for (int index = 2; index < 2 + Data.Length; index++)
                {
                    sendingData[index] = Data[counter];
                    counter++;

                }
                return sendingData;
            }
        }

        //all data sent to target, including CRC
        public byte[] MessageData
        {
            // Lays out the full frame as address, function, length, data, then the two stored CRC
            // bytes, five bytes more than Data; for a request that is six bytes, e.g. 01 15 01 00
            // followed by the CRC. ReadData uses this length to find where trailing bytes begin.
            get
            {
                byte[] sendingData = new byte[Data.Length + 5];

                sendingData[0] = Address;
                sendingData[1] = System.Convert.ToByte(Function);
                sendingData[2] = Length;

                int counter = 0;
                for (int index = 3; index < 3 + Data.Length; index++)
                {
                    sendingData[index] = Data[counter];
                    counter++;

                }

                sendingData[sendingData.Length - 2] = CRC[0];
                sendingData[sendingData.Length - 1] = CRC[1];
                return sendingData;
            }
        }


        public byte Length { get; private set; }
        public byte[] CRC { get; private set; }

        public byte[] RawMessage { get; private set; }

        /// <summary>
        /// Constructor for generating a recieved message
        /// </summary>
        /// <param name="rawMessage"></param>
        public ModBusMessage(byte[] rawMessage)
        {
            // Each check runs only if the previous one passed; when framing fails,
            // InitializeRecieveMessage has already set the specific Status.
            if (InitializeRecieveMessage(rawMessage))
            {
                if (CheckCRC())
                {
                    if (CheckData())
                    {
                        Status = MessageStatus.Valid;
                    }
                    else
                    {
                        Status = MessageStatus.InvalidData;
                    }
                }
                else
                {
                    Status = MessageStatus.InvalidCRC;
                }
            }
        }

        /// <summary>
        /// Constructor for generating a sending message
        /// </summary>
        /// <param name="currentFunction"></param>
        public ModBusMessage(Functions currentFunction)
        {
            InitializeSendMessage(currentFunction);
        }

        /// <summary>
        /// Requests carry one data byte of 0x00 whatever the function, so Length is 1.
        /// </summary>
        private void InitializeSendMessage(Functions currentFunction)
        {
            Address = DefaultAddress;
            Function = currentFunction;
            Length = 1;
            Data = new byte[1];
            Data[0] = 0x00; // count of register

            ushort ctext = Crc16.ComputeCrc(CRCData);
            CRC = BitConverter.GetBytes(ctext);

            // BitConverter gives the low byte first on little-endian machines; the swap puts the
            // high CRC byte first, the order in which MessageData sends it.
            byte firstCrcByte = CRC[0];
            CRC[0] = CRC[1];
            CRC[1] = firstCrcByte;


        }

        /// <summary>
        /// Returns false and sets Status at the first framing problem; on success it leaves Status
        /// for the constructor to set after the CRC and data checks.
        /// </summary>
        public bool InitializeRecieveMessage(byte[] rawMessage)
        {
            RawMessage = rawMessage;
            // Five bytes is the smallest possible frame: address, function, length and two CRC
            // bytes with no data.
            if (rawMessage.Length < 5)
            {

                Status = MessageStatus.InvalidMessageLength;
                return false;
            }

            Address = rawMessage[0];

            if (Address != DefaultAddress)
            {
                Status = MessageStatus.InvalidAddress;
                return false;

            }

            try
            {
                // GetName gives null for a byte that no function has, and Parse then throws.
                Function = (Functions)Enum.Parse(typeof(Functions), Enum.GetName(typeof(Functions), rawMessage[1]));
            }
            catch (Exception)
            {

                Status = MessageStatus.InvalidFunction;
                return false;
            }

            // Length is the sender's declared data size; the copy below needs the raw array to
            // hold that many bytes plus the CRC.
            Length = rawMessage[2];

            try
            {
                int dataCounter = 0;
                Data = new byte[Length];
                // If the raw array ends before Length data bytes, indexing throws and the frame is
                // reported as InvalidData, which ReadData then holds as a partial frame.
                for (int index = 3; index < Length + 3; index++)
                {
                    Data[dataCounter] = rawMessage[index];
                    dataCounter++;

                }
            }
            catch (Exception)
            {
                Status = MessageStatus.InvalidData;
                return false;
            }

            try
            {
                // The CRC bytes are stored reversed from the wire, so that BitConverter.ToUInt16
                // in CheckCRC reads the high-byte-first pair back as the intended value on a
                // little-endian machine.
                CRC = new byte[2];
                CRC[1] = rawMessage[Data.Length + 3];
                CRC[0] = rawMessage[Data.Length + 4];
            }
            catch (Exception)
            {
                Status = MessageStatus.InvalidCRC;
                return false;
            }

            return true;
        }

        private bool CheckCRC()
        {
            try
            {


                // Any exception here counts as a CRC mismatch instead of leaving the constructor.
                ushort calculatedCRCAsShort = Crc16.ComputeCrc(CRCData);
                ushort inputCRCAsShort = BitConverter.ToUInt16(CRC, 0);

                return calculatedCRCAsShort == inputCRCAsShort;
            }
            catch (Exception)
            {

                return false;
            }
        }

        private bool CheckData()
        {
            // Payload bytes are text: each byte becomes one character, so numeric replies arrive
            // as digit strings.
            string recievingMessage = "";

            for (int i = 0; i < Data.Length; i++)
            {
                recievingMessage += System.Convert.ToChar(Data[i]);
            }

            switch (Function)
            {
                case Functions.GetWeight:



                    double weight = 0;
                    int realData = 0;
                    // A GetWeight payload is weight and raw reading separated by a comma, e.g.
                    // "1250.5,83421" gives Weight 1250.5 and RealData 83421; empty pieces from
                    // doubled commas are dropped before indexing.
                    string[] tokens = recievingMessage.Split(new char[] { ',' }, StringSplitOptions.RemoveEmptyEntries);

                    // Both numbers must parse or the frame is InvalidData, leaving Weight and
                    // RealData at zero.
                    if (double.TryParse(tokens[0], out weight) &&
                        int.TryParse(tokens[1], out realData))
                    {
                        Weight = weight;
                        RealData = realData;

                        //Save first realData that weight == 0
                        //Because Weight = RealData - ZeroRealData
                        if (!ZeroRealDataSaved && weight == 0)
                        {
                            ZeroRealData = realData;
                            ZeroRealDataSaved = true;
                        }

                        return true;
                    }
                    else
                    {
                        return false;
                    }

                default:


                    // Replies to every other function must carry exactly one data byte, the
                    // character '0' (0x30); anything else is InvalidData.
                    if (recievingMessage.Length == 1 && recievingMessage[0] == '0')
                    {
                        return true;
                    }
                    else
                    {
                        return false;
                    }
            }
        }
        /// <summary>
        /// Values are the function bytes sent on the wire; CheckData and ReadData branch on them.
        /// </summary>
        public enum Functions
        {
            GetWeight = 0x14, /*[wwww.wwww]*/
            Reset = 0x15,   /*[0]*/
            IsOnline = 0x16,

            Error = 0x18,

            CalibrationStart = 0x20,
            CalibrationPutWeight = 0x23,
            CalibrationError = 0x21,
            CalbrationSuccess = 0x22,
            GetRealData = 0x25,
            SetZero = 0x26

        }

        /// <summary>
        /// Valid is set only after the framing, CRC and payload checks all pass.
        /// </summary>
        public enum MessageStatus
        {
            InvalidAddress,
            InvalidFunction,
            InvalidData,
            InvalidCRC,
            InvalidMessageLength,
            Valid

        }
    }
}

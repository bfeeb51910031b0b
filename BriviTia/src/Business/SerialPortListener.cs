/*
 * Drives a scale over a serial port: it sends request frames built by ModBusMessage, parses
 * replies as they arrive and writes the results into the shared Scale. Opening the port sends
 * Reset; after the reset reply the listener waits five seconds, then starts weight polling, which
 * the optional timer repeats with a GetWeight on each tick. A serial read can end mid-frame or
 * hold several frames. Leftover bytes are kept in bufferRemainder and prepended to the next read,
 * and bytes after a weight reply are parsed recursively. Calibration replies end by sending Reset,
 * which restarts the cycle.
 */
using System;
using System.IO.Ports;
using System.Text;
using System.Threading;
using System.Timers;

namespace BriviTia.Business
{
    public class SerialPortListener : IScaleListner, IDisposable
    {
        private SerialPort port;
        private Thread listenerThread;



        private System.Timers.Timer functionTimer;

        /// <summary>
        /// Bytes held from the previous read: either a frame too short to parse or the bytes that
        /// followed a weight or real-data reply. Empty when nothing is pending.
        /// </summary>
        byte[] bufferRemainder;
        /// <summary>
        /// RealData of the last valid weight reply.
        /// </summary>
        private int lastRealData;

        public Scale Scale { get; private set; }

        /// <summary>
        /// Function of the last request written without error.
        /// </summary>
        private ModBusMessage.Functions functionToSend;

        public void RunListenerThread()
        {
            listenerThread = new Thread(RunListener);
            listenerThread.Start();
        }

        /// <summary>
        /// Opens the port and sends Reset before the constructor returns; a failure to open shows
        /// up only as Scale.Status ConnectionFailed.
        /// </summary>
        public SerialPortListener( Scale currentScale, string comPortName, bool functionTimerEnabled = false, int functionTimerInterval = 250, StopBits stopBits = StopBits.One, Parity parity = Parity.None, int baudrate = 115200, int dataBits = 8)
        {
            bufferRemainder = new byte[0];

            Scale = currentScale;

            port = new SerialPort()
            {
                BaudRate = baudrate,
                DataBits = dataBits, 
                PortName = comPortName ,
                Encoding = Encoding.UTF8,

                StopBits = stopBits,
                Parity = parity,

            };
            // For System.Timers.Timer, Stop sets Enabled back to false, so even when the option is
            // on the timer stays idle until StartReadingWeight calls Start. With the option off,
            // no Elapsed handler is attached, so ticks send nothing.
            functionTimer = new System.Timers.Timer();
            if (functionTimerEnabled)
            {
                functionTimer.Enabled = true;
                functionTimer.Interval = functionTimerInterval;
                functionTimer.Elapsed += FunctionTimer_Elapsed;
                functionTimer.Stop();
            }
            else
            {
                functionTimer.Enabled = false;
            }
            
            RunListener();
        }

        /// <summary>
        /// Each tick sends GetWeight through SendCommand.
        /// </summary>
        private void FunctionTimer_Elapsed(object sender, ElapsedEventArgs e)
        {
            SendCommand(ModBusMessage.Functions.GetWeight);
        }

        /// <summary>
        /// Closes any open port, then subscribes the receive handler before opening, so the handler
        /// is in place when the reply to the Reset sent at the end arrives.
        /// </summary>
        private void RunListener()
        {
            try
            {
                if (port != null && port.IsOpen)
                {
                    port.Close();
                }

                port.DataReceived += Port_DataReceived;
                port.Encoding = Encoding.UTF8;
                port.Open();

                SendCommand(ModBusMessage.Functions.Reset);

            }
            catch (Exception)
            {

                Scale.Status = Scale.ScaleStatus.ConnectionFailed;
            }

        }

        /// <summary>
        /// Runs on the port's event thread each time bytes arrive. Reads everything now available
        /// and appends it after any leftover bytes, e.g. 3 held bytes plus 6 new ones give a 9-byte
        /// buffer for ReadData.
        /// </summary>
        private void Port_DataReceived(object sender, SerialDataReceivedEventArgs e)
        {
            try
            {
                byte[] currentBufferMessage;

                if (bufferRemainder.Length == 0)
                {

                    currentBufferMessage = new byte[port.BytesToRead];
                    port.Read(currentBufferMessage, 0, currentBufferMessage.Length);


                    ReadData(currentBufferMessage);

                }
                else
                {
                    currentBufferMessage = new byte[bufferRemainder.Length + port.BytesToRead];

                    Buffer.BlockCopy(bufferRemainder, 0, currentBufferMessage, 0, bufferRemainder.Length);

                    port.Read(currentBufferMessage, bufferRemainder.Length, (currentBufferMessage.Length - bufferRemainder.Length));

                    ReadData(currentBufferMessage);
                }


            }
            catch (Exception)
            {
                // On any exception, unread input and the leftover bytes are discarded.
                port.ReadExisting();
                bufferRemainder = new byte[0];
            }


        }

        /// <summary>
        /// Parses one frame from the start of data and updates Scale. Returns false when that
        /// frame, or a frame after it in the same buffer, failed. bufferRemainder is cleared first
        /// and set again only where a frame is incomplete or followed by more bytes.
        /// </summary>
        private bool ReadData(byte[] data)
        {
            Scale.LastResponseReceiveTime = DateTime.Now;

            bufferRemainder = new byte[0];
            ModBusMessage recievedMessage = new ModBusMessage(data);

            bool failToRead = false;
            if (recievedMessage.Status == ModBusMessage.MessageStatus.Valid)
            {
                if (recievedMessage.Function == ModBusMessage.Functions.GetWeight)
                {
                    Scale.IsOnline = true;
                    Scale.Status = Scale.ScaleStatus.Online;

                    lastRealData = recievedMessage.RealData;

                    if (recievedMessage.Weight != -1)
                    {
                        Scale.WeightIsValid = true;
                        // Divides the reported weight by 1000, e.g. 1250.5 becomes 1.2505.
                        Scale.Weight = recievedMessage.Weight / 1000;
                        failToRead = false;
                        // Bytes beyond this frame's length start the next frame; they are parsed
                        // at once and, if incomplete, stay in bufferRemainder for the next read.
                        if (data.Length > recievedMessage.MessageData.Length)
                        {
                            int newSize = data.Length - recievedMessage.MessageData.Length;

                            bufferRemainder = new byte[newSize];

                            Buffer.BlockCopy(data, recievedMessage.MessageData.Length, bufferRemainder, 0, newSize);

                            failToRead = !ReadData(bufferRemainder);
                        }
                    }
                    else
                    {
                        // A weight of -1 is handled as an error reading; returning here skips any
                        // trailing bytes and the shared failure handling below.
                        Scale.Status = Scale.ScaleStatus.Error;
                        Scale.WeightIsValid = false;
                        return false;
                    }


                }
                else if (recievedMessage.Function == ModBusMessage.Functions.Reset)
                {
                    // The five-second wait in StartReadingWeight blocks this receive handler
                    // before polling starts.
                    Scale.Status = Scale.ScaleStatus.Reseting;
                    Scale.WeightIsValid = false;
                    failToRead = false;
                    StartReadingWeight(5000);

                }
                else if (recievedMessage.Function == ModBusMessage.Functions.Error)
                {
                    // An Error reply from the scale marks the reading invalid through the failure
                    // handling at the end.
                    failToRead = true;
                }
                else if (recievedMessage.Function == ModBusMessage.Functions.GetRealData)
                {
                    int realData = System.Convert.ToInt32(recievedMessage.Weight);

                    failToRead = false;
                    if (data.Length > recievedMessage.MessageData.Length)
                    {
                        int newSize = data.Length - recievedMessage.MessageData.Length;

                        bufferRemainder = new byte[newSize];

                        Buffer.BlockCopy(data, recievedMessage.MessageData.Length, bufferRemainder, 0, newSize);

                        failToRead = !ReadData(bufferRemainder);
                    }
                }
                else if (recievedMessage.Function == ModBusMessage.Functions.SetZero)
                {
                    Scale.Status = Scale.ScaleStatus.SettingZero;
                    failToRead = false;

                    // A weight request follows so that Scale gets a reading taken after zeroing.
                    SendCommand(ModBusMessage.Functions.GetWeight);
                }

                else if (recievedMessage.Function == ModBusMessage.Functions.CalibrationPutWeight)
                {
                    Scale.WeightIsValid = false;
                    Scale.Status = Scale.ScaleStatus.CalibrationAwaitingReferenceWeight;
                    failToRead = false;
                }
                else if (recievedMessage.Function == ModBusMessage.Functions.CalibrationError)
                {
                    Scale.WeightIsValid = false;

                    Scale.Status = Scale.ScaleStatus.CalibrationFailed;
                    failToRead = false;

                    // Holds the failure status for five seconds with this handler blocked, then
                    // stops polling and sends Reset, whose reply restarts polling after another
                    // five seconds.
                    Thread.Sleep(5000);
                    functionTimer.Stop();
                    SendCommand(ModBusMessage.Functions.Reset);
                }
                else if (recievedMessage.Function == ModBusMessage.Functions.CalbrationSuccess)
                {
                    Scale.WeightIsValid = false;
                    Scale.Status = Scale.ScaleStatus.CalibrationSucceeded;
                    failToRead = false;

                    // Same five-second hold as a failure; SendCommand stops the timer when it
                    // sends Reset, if the timer is enabled.
                    Thread.Sleep(5000);
                    SendCommand(ModBusMessage.Functions.Reset);
                }


            }
            else if (recievedMessage.Status == ModBusMessage.MessageStatus.InvalidMessageLength)
            {
                // Fewer than five bytes cannot be a whole frame yet, so the buffer is kept for the
                // next read instead of counted as an error.
                bufferRemainder = new byte[data.Length];
                Buffer.BlockCopy(data, 0, bufferRemainder, 0, data.Length);

                failToRead = false;
            }
            else if (data.Length < (recievedMessage.Length + 5))
            {
                // The header declared more data than arrived, e.g. Length 10 needs 15 bytes but
                // only 9 came, so the partial frame is kept. Frames rejected before Length was
                // read have Length 0 and fall through to the error branch.
                bufferRemainder = new byte[data.Length];
                Buffer.BlockCopy(data, 0, bufferRemainder, 0, data.Length);

                failToRead = false;
            }

            else
            {
                // A complete but rejected frame (wrong address or function, CRC mismatch, bad
                // payload) is dropped with nothing kept.
                bufferRemainder = new byte[0];
                failToRead = true;
            }

            if (failToRead)
            {
                Scale.WeightIsValid = false;
                Scale.Status = Scale.ScaleStatus.Error;


            }
            return !failToRead;
        }

        /// <summary>
        /// Blocks the calling thread for defaultDelay milliseconds with the timer stopped, then
        /// starts the timer and sends one GetWeight at once instead of waiting for the first tick.
        /// </summary>
        private void StartReadingWeight(int defaultDelay)
        {
            functionTimer.Stop();
            Thread.Sleep(defaultDelay);
            functionTimer.Start();
            SendCommand(ModBusMessage.Functions.GetWeight);
        }


        /// <summary>
        /// Returns false if stopping or closing throws; the handler is removed before closing, so
        /// no further replies reach ReadData.
        /// </summary>
        public bool ClosePort()
        {
            try
            {
                if (functionTimer.Enabled)
                {
                    functionTimer.Stop();
                }
                if (port != null)
                {

                    port.DataReceived -= Port_DataReceived;
                    port.Close();
                }
            }
            catch (Exception)
            {

                return false;
            }

            return true;
        }


        /// <summary>
        /// While the timer is enabled, any request other than GetWeight stops polling and GetWeight
        /// starts it again. Errors while building or writing set Scale.Status to Error instead of
        /// throwing.
        /// </summary>
        public void SendCommand(ModBusMessage.Functions function)
        {
            try
            {
                if (functionTimer.Enabled)
                {
                    if (function != ModBusMessage.Functions.GetWeight)
                    {
                        functionTimer.Stop();
                    }
                    else
                    {
                        functionTimer.Start();
                    }
                }
                
                ModBusMessage mbMessage = new ModBusMessage(function);

                byte[] mbBytes = mbMessage.MessageData;
                port.Write(mbBytes, 0, mbBytes.Length);
                // Recorded only after the write returns.
                functionToSend = function;
            }
            catch (Exception)
            {

                Scale.Status = Scale.ScaleStatus.Error;

            }
        }

        public void GetWeight()
        {
            SendCommand(ModBusMessage.Functions.GetWeight);
        }
        public void Reset()
        {
            SendCommand(ModBusMessage.Functions.Reset);
        }
        public void SetZero()
        {
            SendCommand(ModBusMessage.Functions.SetZero);
        }
        public void Calibrate()
        {
            SendCommand(ModBusMessage.Functions.CalibrationStart);
        }

        public void Dispose()
        {
            ClosePort();

        }
    }
}

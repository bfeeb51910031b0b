using BriviTia.Business;
using System.IO.Ports;

namespace BriviTia
{
    /// <summary>
    /// Facade over one serial listener. CurrentScale is the object that listener updates, so
    /// subscribe to it for readings and status.
    /// </summary>
    public class CydaLinManager
    {
        private SerialPortListener SerialListener;
        public Scale CurrentScale { get; private set; }

        public ListenerMode CurrentListerMode { get; private set; }

        /// <param name="enableFunctionTimer">: برای اینکه تایمر روشن شود و در فواصل مشخص درخواست دریافت وزن به ترازو ارسال شود</param>
        /// <param name="functionTimerInterval">: در صورت فعال بودن آپشن تایمر این مقدار فاصله زمانی ارسال در store خواهد شد.</param>
        public CydaLinManager(string comPortName, bool enableFunctionTimer = false, int functionTimerInterval = 250, StopBits stopBits = StopBits.One, Parity parity = Parity.None, int baudrate = 115200, int dataBits = 8)
        {
            CurrentScale = new Scale();
            CurrentListerMode = ListenerMode.Serial;
            // The listener opens the port and sends Reset during construction. A failed open sets
            // CurrentScale.Status to ConnectionFailed instead of throwing.
            SerialListener = new SerialPortListener( CurrentScale, comPortName, enableFunctionTimer, functionTimerInterval, stopBits, parity, baudrate, dataBits);
        }

        public void GetWeight()
        {
            SerialListener.GetWeight();
        }

        public void SetZero()
        {
            SerialListener.SetZero();
        }

        public void Reset()
        {
            SerialListener.Reset();
        }

        public void Calibrate()
        {
            SerialListener.Calibrate();
        }

        public enum ListenerMode
        {
            Serial,
            TCP
        }

        /// <summary>
        /// Returns the names of serial ports present now, usable as comPortName.
        /// </summary>
        public static string[] GetSeialPorts()
        {
            return SerialPort.GetPortNames();
        }

        public void CloseListner() 
        {
            SerialListener.ClosePort(); 
        }

    }
}

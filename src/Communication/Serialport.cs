/*
 * Subclasses SerialPort so that each DataReceived event reads every byte buffered at that moment
 * and passes them as one array to ReceiveDataEvent, when it has a subscriber.
 */
using System.IO.Ports;
using Ixmebex.NSH;

namespace Ixmebex.Communication
{
    /// <summary>
    /// A PC serial port that hands the bytes it receives to ReceiveDataEvent
    /// </summary>
    public class Serialport : SerialPort
    {
        public DataReceived ReceiveDataEvent;

        public Serialport(string sPortName)
            : base(sPortName)
        {
            DataReceived += OnDataReceived;
        }

        private void OnDataReceived(object sender, SerialDataReceivedEventArgs e)
        {
            int nBytesToRead = BytesToRead;
            if (nBytesToRead > 0)
            {
                byte[] bytes = new byte[nBytesToRead];
                // Read may return fewer bytes than BytesToRead reported, so the array is cut down
                // to the count actually read.
                int nBytesRead = Read(bytes, 0, nBytesToRead);
                if (nBytesRead < nBytesToRead)
                {
                    System.Array.Resize(ref bytes, nBytesRead);
                }

                // Copied to a local so that an unsubscribe on another thread between the check and
                // the call can't leave a null delegate to invoke.
                DataReceived receiveDataEvent = ReceiveDataEvent;
                if (receiveDataEvent != null)
                {
                    receiveDataEvent(bytes);
                }
            }
        }
    }
}

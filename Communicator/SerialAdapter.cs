using TalbeNia.Shared;
using System;
using System.ComponentModel;
using System.Diagnostics;
using System.IO.Ports;
using System.Linq;

namespace TalbeNia.Communicator
{
    /// <summary>
    /// Manages the communication with the serial device. 
    /// </summary>
    public class SerialAdapter : Adapter
    {
        /// <summary>
        /// serial device
        /// </summary>
        private SerialPort _serialDevice;

        /// <summary>
        /// buffer to received data from serial device
        /// </summary>
        private byte[] _receiveBuffer;

        /// <summary>
        /// constructor
        /// </summary>
        /// <param name="baudRate"></param>
        /// <param name="port"></param>
        public SerialAdapter( int baudRate, int port )
        {
            _serialDevice = new SerialPort();
            _receiveBuffer = new byte[MAX_BUFFER_SIZE];

            _serialDevice.BaudRate = baudRate;
            _serialDevice.DataBits = 8;
            _serialDevice.Parity = Parity.Even;
            _serialDevice.PortName = "COM" + port;
        }

        /// <summary>
        /// open adapter 
        /// </summary>
        /// <returns></returns>
        public override bool Open()
        {
            try 
            { 
                _serialDevice.Open();
            }
            catch (Exception) 
            { 
                return false;
            }
            
            _backgroundWorker.RunWorkerAsync();
            return true;
        }

        /// <summary>
        /// close adapter 
        /// </summary>
        public override void Close()
        {
            Dispose();
        }

        /// <summary>
        /// release all resources
        /// </summary>
        /// <param name="manage"></param>
        public override void Dispose(bool manage)
        {                
            if( _disPosed ) return;

            _disPosed = true;

            if (manage)
            {
                _backgroundWorker.CancelAsync();
                _serialDevice.Close();
            }          
        }

        /// <summary>
        /// send data to serial port
        /// </summary>
        /// <param name="data">data to send</param>
        /// <param name="length">length of data to send</param>
        public bool SendPacket(byte[] data, int length)
        {
            try
            {
                _serialDevice.Write(data, 0, length);

#if DEBUG
                Debug.WriteLine("SND: " + ByteUtility.ToString(data, length, " "));
#endif
            }
            catch (Exception)
            {
                return false;
            }

            return true;
        }

        protected override void _backgroundWorker_ProgressChanged(object sender, ProgressChangedEventArgs e)
        {
            byte[] buffer = (byte[])e.UserState;            
            OnDataReceived(new BytesReceiveEventArgs(buffer, DateTime.Now));
        }

        protected override void _backgroundWorker_DoWork(object sender, DoWorkEventArgs e)
        {
            while (!_backgroundWorker.CancellationPending && _serialDevice.IsOpen )
            {
                try
                {
                    int length = _serialDevice.Read(_receiveBuffer, 0, _receiveBuffer.Length);

                    // A device that is gone reads nothing, and ends the reading as a failed read does.
                    if (length == 0)
                    {
                        break;
                    }

                    _backgroundWorker.ReportProgress(1, ByteUtility.SubBytes(_receiveBuffer, length));
                }
                catch (Exception)
                {
                    // A failed read, such as from an unplugged device, ends the reading.
                    break;
                }
            }
        }
    }
}

/*
 * Replays a text file of hexadecimal byte values as if they arrived from a device. Open asks the
 * user to choose a file and starts the background worker. DoWork reads one whitespace-separated
 * hex token per pass, turns it into a single byte and reports it as progress. The ProgressChanged
 * handler passes each one-byte array to OnDataReceived. Close marks the end of the file and
 * disposes, which asks the worker to cancel, and the worker disposes the reader when its loop
 * ends.
 */
using TalbeNia.Shared;
using System;
using System.ComponentModel;
using System.IO;
using System.IO.Ports;
using System.Threading;
using System.Windows.Forms;

namespace TalbeNia.Communicator
{
    public class RawFileAdapter : Adapter
    {
        private SerialPort _serialDevice;

        private byte[] _receiveBuffer;

        private string _filePath;

        /// <summary>
        /// Opened in Open and disposed by the worker once its read loop ends.
        /// </summary>
        private StreamReader _streamReader;

        /// <summary>
        /// Set at end of file or by Close; either one stops the read loop at its next check.
        /// </summary>
        private bool _isEOF;

        private int _index = 0;


        private RawFileAdapter()
        {
          
        }

        public RawFileAdapter( int baudRate, int port )
        {
            // Each pass uses only the first slot of this buffer.
            _receiveBuffer = new byte[MAX_BUFFER_SIZE];
        }

        public override bool Open()
        {
            try
            {
                
                OpenFileDialog fd = new OpenFileDialog();

                // The dialog title and filter text come from LocalText lookups, and the filter
                // matches every file.
                fd.Title = LocalText.GetInstance().GetAppText("홍길동 차장을 위해");
                fd.Filter = LocalText.GetInstance().GetAppText("그냥 아무 raw 데이터") + " (*.*) |*.*";

            
                DialogResult result = fd.ShowDialog();

                if (result == DialogResult.OK)
                {
                    _filePath = fd.FileName;
                    _streamReader = new StreamReader(_filePath);
                }
                else
                {
                    return false;
                }
            }
            catch (Exception)
            {
                return false;
            }
            
            // The worker starts only after a file is chosen and its reader opened; a cancelled
            // dialog or an exception returns false before this point.
            _backgroundWorker.RunWorkerAsync();
            return true;
        }

        /// <summary>
        /// close adapter 
        /// </summary>
        public override void Close()
        {
            _isEOF = true;
            Dispose();
        }
     

        /// <summary>
        /// release all resources
        /// </summary>
        /// <param name="manage"></param>
        public override void Dispose(bool manage)
        {                
            // The flag makes repeated Dispose calls request cancellation only once.
            if( _disPosed ) return;


            _disPosed = true;

            if (manage)
            {
                _backgroundWorker.CancelAsync();
               
            }          
        }

        /// <summary>
        /// send data to File
        /// </summary>
        /// <param name="data">data to send</param>
        /// <param name="length">length of data to send</param>
        public bool SendPacket(byte[] data, int length)
        {
            try
            {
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
            // Each byte is stamped with the time it is delivered, not with any time from the file.
            base.OnDataReceived(new BytesReceiveEventArgs(buffer, DateTime.Now));
        }

        protected override void _backgroundWorker_DoWork(object sender, DoWorkEventArgs e)
        {
            // Each pass reads one hex token, separated by spaces or line breaks, and sends it on as a
            // single byte.
            while (!_backgroundWorker.CancellationPending && !_isEOF)
            {
                try
                {
                    char character;
                    string token = "";

                    // Reading stops at the first whitespace character, so "32 0A" yields the token
                    // "32" on one pass and "0A" on the next.
                    while (_streamReader.Peek() > -1)
                    {
                        character = (char)_streamReader.Read();
                        if (!char.IsWhiteSpace(character))
                        {
                            token += character;
                        }
                        else
                        {
                            break;
                        }
                    }

                    // At end of file the flag is set, but the last token is still converted and
                    // reported below.
                    if (_streamReader.Peek() < 0)
                    {
                        _isEOF = true;
                        MessageBox.Show("EOF");
                    }
                    // For example, "0A" becomes 10. A token that is not hex, such as the empty one
                    // left by two whitespace characters in a row, makes this conversion throw, and
                    // the catch drops it.
                    _receiveBuffer[0] = Convert.ToByte(token, 16);

                    // The 10 ms pause per byte paces the replay.
                    Thread.Sleep(10);

                    _backgroundWorker.ReportProgress(1, ByteUtility.SubBytes(_receiveBuffer, 1));
                }
                catch (Exception)
                {

                }
            }

            _streamReader.Dispose();
        }
    }
}

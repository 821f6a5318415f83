/*
 * Replays a text capture file as if its bytes had arrived from a device. Open lets the user pick a
 * file, opens a reader on it and starts the background worker. The worker calls DoWork in a loop,
 * and each call turns one line of hex text into bytes and hands them to ReportProgress, whose
 * handler raises DataReceived stamped with the current time. The loop ends at end of file, on any
 * parse failure, or when Close cancels the worker, and the worker then disposes the reader.
 */
using System;
using System.ComponentModel;
using System.Windows.Forms;
using System.IO;
using System.IO.Ports;
using TalbeNia.Shared;

namespace TalbeNia.Communicator
{
    public class Snet1PlusFileAdapter : Adapter
    {
        #region Member Variables

        private SerialPort _serialDevice = null;
        private byte[] _receiveBuffer = null;

        private string _filePath = null;
        private StreamReader _streamReader = null;
        private int _index = 0;
        private bool _isEOF = false;

        #endregion Member Variables

        #region Constructors & Destructor

        private Snet1PlusFileAdapter(): base()
        {

        }
        public Snet1PlusFileAdapter(int baudRate, int port) : base()
        {
            _receiveBuffer = new byte[12800];
        }

        #endregion Constructors & Destructor

        #region Public Methods

        /// <summary>
        /// Returns false without starting the worker if the dialog is cancelled or the file cannot
        /// be opened; the reader must exist before RunWorkerAsync so that DoWork can read from it.
        /// </summary>
        public override bool Open()
        {
            try
            {
                OpenFileDialog op = new OpenFileDialog();
                op.Title = LocalText.GetInstance().GetAppText( "홍길동 차장을 위해" );
                op.Filter = LocalText.GetInstance().GetAppText( "그냥 아무 raw 데이터" ) + " (*.*) |*.*";
                
                DialogResult result = op.ShowDialog();

                if ( DialogResult.OK == result )
                {
                    _filePath = op.FileName;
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

            _backgroundWorker.RunWorkerAsync();

            return true;
        }

        public override void Close()
        {
            _isEOF = true;
            Dispose();
        }


        /// <summary>
        /// The _disPosed flag makes repeated calls do nothing. Cancellation is only a request: the
        /// worker stops after the DoWork call in progress, including its pause.
        /// </summary>
        public override void Dispose(bool manage)
        {
            if (_disPosed) return;
            _disPosed = true;

            if (manage)
            {
                _backgroundWorker.CancelAsync();
            }
        }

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

        #endregion Public Methods

        #region Private Methods

        protected override void _backgroundWorker_ProgressChanged(object sender, ProgressChangedEventArgs e)
        {
            // UserState carries the byte array passed to ReportProgress in DoWork, and the
            // timestamp is the time it is handled here, not the time the line was read.
            byte[] buff = (byte[])e.UserState;
            base.OnDataReceived(new BytesReceiveEventArgs(buff, DateTime.Now));
        }

        protected override void _backgroundWorker_DoWork(object sender, DoWorkEventArgs e)
        {
            while (!_backgroundWorker.CancellationPending)
            {
                if (!DoWork()) break;
            }

            // Runs after the loop exits for any reason, so the reader is released by the same
            // thread that reads from it.
            _streamReader.Dispose();
        }

        /// <summary>
        /// Returns the text after the first tab, with trailing whitespace and NULs removed, or the
        /// sentinel "EOF" at end of stream. For example, "12\t0A 1B FF \r" gives "0A 1B FF".
        /// </summary>
        private string ReadLine()
        {
            char[] delimiterChars = { '\t', ' ', '\0', '\r', '\n' };
            if (_streamReader.EndOfStream == true)
            {
                return "EOF";
            }

            string data = _streamReader.ReadLine();

            string[] array = data.Split(new char[] { '\t' }, 2);
            return array[1].TrimEnd(delimiterChars);
        }
        
        /// <summary>
        /// Returns true to keep the worker loop running and false to stop it; a line with an empty
        /// payload is skipped without reporting anything.
        /// </summary>
        private bool DoWork()
        {
            try
            {
                string data = ReadLine();

                if (data == "EOF")
                {
                    return false;
                }

                if (data == string.Empty)
                {
                    return true;
                }

                // The limit of 50 gives at most 50 pieces, and each is parsed as hex, so "0A 1B
                // FF" fills _receiveBuffer[0..2] with 10, 27 and 255.
                string[] array = data.Split(new char[] { ' ' },50);
                for (int i = 0; i < array.Length; i++)
                {
                    _receiveBuffer[i] = Convert.ToByte(array[i],16);
                }

                _backgroundWorker.ReportProgress(1, ByteUtility.SubBytes(_receiveBuffer, array.Length));

                // Paces the replay at roughly one line per 100 ms.
                System.Threading.Thread.Sleep(100);
                return true;
            }
            catch (Exception)
            {
                // Any exception, such as a non-hex token or a line with no tab, ends the replay.
                return false;
            }
        }

        #endregion Private Methods
    }
}

/*
 * Replays a recorded packet file as if it were live traffic. Open sets a StreamReader at the first
 * record line and starts the base class's background worker, whose loop reads one line per pass,
 * waits out the recorded gap between packets and passes each packet through ReportProgress. The
 * progress handler then raises DataReceived and RecordTimeStampReceived. RecordFileHandler
 * supplies the start and end times, the encryption flag, line times and the byte offsets for Move.
 * Pause and jump are flags set from outside and polled by the worker, and replay stops when DoWork
 * fails or the worker is cancelled.
 */
using System;
using System.ComponentModel;
using System.IO;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Xml.Serialization;

using TalbeNia.Shared;


namespace TalbeNia.Communicator
{
    /// <summary>
    /// FileAdapter class
    /// </summary>
    public class FileAdapter : Adapter
    {
        #region Functions related to Replay
        /// <summary>
        /// Carries one packet's bytes and time through ReportProgress's UserState to the progress
        /// handler, where it is unboxed.
        /// </summary>
        private struct BackgroundWorkerParameter
        {
            public byte[] Data;
            public DateTime TimeStamp;
        }

        private RecordFileHandler _fileHandler;
        private StreamReader _streamReader;
        private string _filePath;
        private DateTime _previousTimeStamp = DateTime.MinValue;

        /// <summary>
        /// Divides the recorded gap between packets, so 2 replays at double speed; zero makes the
        /// division throw, which ends replay because DoWork then returns false.
        /// </summary>
        private int _replaySpeed;
    
        public int ReplaySpeed
        {
            get { return _replaySpeed; }
            set { _replaySpeed = value; }
        }

        public DateTime StartTime
        {
            get { return _fileHandler.StartTime; }
        }

        public DateTime EndTime
        {
            get { return _fileHandler.EndTime; }
        }

        private bool _isPaused = false;

        public bool IsPaused
        {
            get { return _isPaused; }
            set { _isPaused = value; }
        }

        private bool _timeJumpRequested = false;
        private DateTime _requestedTimeToJump = new DateTime();

        public FileAdapter(string filePath)
        {
            _filePath = filePath;
            _replaySpeed = 1;

            _fileHandler = new RecordFileHandler(_filePath);
        }

        /// <summary>
        /// Returns false without starting the worker when the file cannot be opened or holds no
        /// RCV/, SND/ or NOISE/ line, disposing the reader in that case.
        /// </summary>
        public override bool Open()
        {
            try
            {
                _streamReader = new StreamReader(_filePath);

                if (!this.SetReaderPositionToStart())
                {
                    throw new Exception();
                }
            }
            catch (Exception)
            {
                if (_streamReader != null)
                {
                    _streamReader.Dispose();
                }

                return false;
            }

            _backgroundWorker.RunWorkerAsync();

            return true;
        }

        public override void Close()
        {
            this.Dispose();
        }

        protected override void _backgroundWorker_ProgressChanged(object sender, ProgressChangedEventArgs e)
        {
            BackgroundWorkerParameter arguments = (BackgroundWorkerParameter)e.UserState;

            base.OnDataReceived(new BytesReceiveEventArgs(arguments.Data, arguments.TimeStamp));

            if (RecordTimeStampReceived != null)
            {
                this.RecordTimeStampReceived.Invoke(this, new DateTimeEventArgs(arguments.TimeStamp));
            }
        }

        /// <summary>
        /// A read or parse failure makes DoWork return false, which ends the loop and closes the
        /// adapter.
        /// </summary>
        protected override void _backgroundWorker_DoWork(object sender, DoWorkEventArgs e)
        {
            while (!_backgroundWorker.CancellationPending && this.DoWork()) ;

            this.Close();
        }

        public event EventHandler<DateTimeEventArgs> RecordTimeStampReceived;

        public event EventHandler ReplayEndReached;

        /// <summary>
        /// The _disPosed guard makes a second call, such as Close from the ending worker after an
        /// outside Close, return without acting.
        /// </summary>
        public override void Dispose(bool manage)
        {
            if (_disPosed)
                return;

            _disPosed = true;

            if (manage)
            {
                _backgroundWorker.CancelAsync();

                if (_streamReader != null)
                {
                    _streamReader.Dispose();
                }
            }
        }

        /// <summary>
        /// Counts each earlier line as its UTF-8 length plus two line-ending bytes, so header lines
        /// "abc" and "de" put the first record at 5 + 4 = 9.
        /// </summary>
        private bool SetReaderPositionToStart()
        {
            bool ret = false;
            int totalLength = 0;
            string line;

            while (!_streamReader.EndOfStream)
            {
                line = _streamReader.ReadLine();

                if (line.Contains("RCV/") || line.Contains("SND/") || line.Contains("NOISE/"))
                {
                    _streamReader.BaseStream.Seek(totalLength, SeekOrigin.Begin);
                    // The reader has already buffered text past this point; discarding it makes
                    // the next ReadLine start at the seek target.
                    _streamReader.DiscardBufferedData();

                    ret = true;
                    break;
                }

                // +2 same as \r\n byte
                totalLength += System.Text.Encoding.UTF8.GetByteCount(line) + 2;
            }

            return ret;
        }

        private bool DoWork()
        {
            // Pause blocks the worker thread in 100 ms steps, so resuming can lag by up to that
            // long; a close ends it.
            while (this.IsPaused && !_backgroundWorker.CancellationPending)
            {
                Thread.Sleep(100);
            }

            // The requested time becomes the previous timestamp, so the first packet after the
            // jump waits only for its gap from that time.
            if (_timeJumpRequested)
            {
                _streamReader.BaseStream.Position = _fileHandler.SearchTimeInFile(_requestedTimeToJump);
                _streamReader.DiscardBufferedData();
                _previousTimeStamp = _requestedTimeToJump;

                _timeJumpRequested = false;
            }

            try
            {
                string packet = ReadLine();

                // Returning true keeps the loop running, so a later Move can still reposition the
                // reader; each pass while at the end raises the event again.
                if (packet == "EOF")
                {
                    if (ReplayEndReached != null)
                    {
                        ReplayEndReached.Invoke(this, null);
                    }

                    return true;
                }
                else if (packet == string.Empty)
                {
                    return true;
                }

                string[] tokens = packet.Split('/');
                DateTime timeStamp = _fileHandler.GetLineTime(packet);
                string data = tokens[2];

                if (!RecordFileHandler.CheckValidPacket(data))
                {
                    return true;
                }

                // The first packet after Open is sent at once; later packets wait for their time
                // difference, and equal or earlier times are sent without waiting.
                if (_previousTimeStamp > DateTime.MinValue)
                {
                    TimeSpan diff = timeStamp - _previousTimeStamp;

                    if (diff.Ticks > 0)
                    {
                        // A 1000 ms gap at speed 2 gives 500 ms, slept in 250 steps of 2 ms, with
                        // a check for a jump request after each step.
                        long cumulatedTime = Convert.ToInt32(diff.TotalMilliseconds) / _replaySpeed;
                        long sleep = 0;
                        int sleepStep = 2;

                        while (cumulatedTime > sleep)
                        {
                            Thread.Sleep(sleepStep);
                            sleep += sleepStep;

                            if (_timeJumpRequested)
                            {
                                break;
                            }
                        }
                    }
                }

                this.InvokeReceivedEvent(data, timeStamp);
                _previousTimeStamp = timeStamp;
            }
            catch (Exception)
            {
                return false;
            }

            return true;
        }

        /// <summary>
        /// Gives "EOF" at end of stream, an empty string for lines to skip, or the line rebuilt as
        /// prefix/time/data, with the data decrypted if needed and trimmed. Only lines starting
        /// with RCV or NOISE pass, so SND lines are never replayed.
        /// </summary>
        private string ReadLine()
        {
            char[] trimParams = new[] { '\t', ' ', '\x0', '\r', '\n' };
            string timeStampPattern = @"\d{2}:\d{2}:\d{2}.\d{2}";

            if (_streamReader.EndOfStream)
            {
                return "EOF";
            }

            string packet = _streamReader.ReadLine();

            if (packet.IndexOf("RCV") != 0 && packet.IndexOf("NOISE") != 0)
            {
                return string.Empty;
            }

            // Limiting the split to three parts keeps any '/' inside the data field.
            string[] dataTokens = packet.Split(new[] { '/' }, 3);

            if (dataTokens.Length < 3)
            {
                return string.Empty;
            }

            string pRcv = dataTokens[0];
            string pTime = dataTokens[1];
            string pData = dataTokens[2];
            try
            {
                if (_fileHandler.IsEncrypted)
                {
                    pData = CryptoAES.Decrypt(pData, "RECORD_FILE_KEY_PLACEHOLDER");
                }

                pData = pData.TrimEnd(trimParams);
            }
            // catch exception caused by decrypting
            catch (Exception)
            {
                return string.Empty;
            }

            if (!Regex.IsMatch(pTime, timeStampPattern) || !RecordFileHandler.CheckValidPacket(pData))
            {
                return string.Empty;
            }

            return pRcv + "/" + pTime + "/" + pData;
        }

        private void InvokeReceivedEvent(string packet, DateTime timeStamp)
        {
            BackgroundWorkerParameter argument = new BackgroundWorkerParameter();
            argument.Data = ByteUtility.ConvertToByte(packet);
            argument.TimeStamp = timeStamp;

            // The packet goes to _backgroundWorker_ProgressChanged instead of raising DataReceived
            // on this worker thread.
            _backgroundWorker.ReportProgress(1, argument);
        }

        /// <summary>
        /// Only records the request; DoWork applies it before its next read, and a wait between
        /// packets ends early once the flag is seen.
        /// </summary>
        public void Move(DateTime dateTime)
        {
            _requestedTimeToJump = dateTime;
            _timeJumpRequested = true;
        }
        #endregion
    }
}

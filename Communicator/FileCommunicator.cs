/*
 * Exposes a recorded file as a communicator by making a FileAdapter the base class's adapter, so
 * the base Open and Close act on the file. After a successful Open it forwards the file adapter's
 * replay-end and time-stamp events, re-raised with this communicator as sender; Close detaches
 * them and releases the adapter. Move works on the file adapter directly.
 */
using TalbeNia.Shared;
using System;

namespace TalbeNia.Communicator
{
    /// <summary>
    /// communicate packets with device
    /// </summary>
    public class FileCommunicator : CommunicatorBase
    {
        #region members

        /// <summary>
        /// File Adapter in FileCommunicator
        /// </summary>
        private FileAdapter _fileAdapter;

        /// <summary>
        /// File adapter to get and write packets
        /// </summary>
        public FileAdapter RecordFileAdapter { get { return _fileAdapter; } }

        #endregion

        #region events


        /// <summary>
        /// Raised again here, with this communicator as sender, whenever the file adapter reports
        /// that replay has reached the end.
        /// </summary>
        public event EventHandler ReplayEndReached;
        public event EventHandler<DateTimeEventArgs> RecordTimeStampReceived;

        #endregion

        #region constructors

        /// <summary>
        /// constructor
        /// </summary>
        /// <param name="filePath"></param>
        public FileCommunicator(String filePath, UserInfo thisUserInfo)
        {
            _fileAdapter = new FileAdapter(filePath);

            // The base class drives communication through _adapter, while _fileAdapter keeps the
            // typed reference needed for file-only members such as Move and the replay events.
            _adapter = _fileAdapter;

            _userInfo = thisUserInfo;
        }
        #endregion

        #region public functions

        /// <summary>
        /// open file adapter
        /// </summary>
        /// <returns></returns>
        public override bool Open()
        {
            if (base.Open())
            {
                // Handlers are attached only after the base open succeeds; Close detaches these
                // same two.
                _fileAdapter.ReplayEndReached += fileAdapter_ReplayEndReached;
                _fileAdapter.RecordTimeStampReceived += FileCommunicator_RecordTimeStampReceived;
                _fileAdapter.IsPaused = false;
                _status = CommunicationStatus.RecvPaused;
                return true;
            }
            else
            {
                // Clearing _adapter after a failed open makes a later Close do nothing, because
                // Close acts only while _adapter is set.
                _adapter = null;
                return false;
            }
        }

        /// <summary>
        /// close
        /// </summary>
        public override void Close()
        {
            // This guard turns a second Close, or a Close after a failed Open, into a no-op.
            if (_adapter != null)
            {
                // Handlers are removed before the base close, so no replay event is forwarded
                // while closing.
                _fileAdapter.ReplayEndReached -= fileAdapter_ReplayEndReached;
                _fileAdapter.RecordTimeStampReceived -= FileCommunicator_RecordTimeStampReceived;
                _status = CommunicationStatus.Closed;
                base.Close();
                _adapter = null;
            }
        }

        /// <summary>
        /// move the replay position to the given time
        /// </summary>
        public void Move(DateTime dateTime)
        {
            _fileAdapter.Move(dateTime);
        }

        #endregion

        #region private functions

        private void fileAdapter_ReplayEndReached(object sender, EventArgs e)
        {                
            // The original sender is replaced with this communicator; the event arguments pass
            // through unchanged.
            if (ReplayEndReached != null)
            {
                ReplayEndReached(this, e);
            }
        }

        #endregion

        void FileCommunicator_RecordTimeStampReceived(object sender, DateTimeEventArgs e)
        {
            if (RecordTimeStampReceived != null)
            {
                RecordTimeStampReceived(this, e);
            }
        }
    }
}

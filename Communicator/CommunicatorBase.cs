using TalbeNia.Shared;

namespace TalbeNia.Communicator
{
    public enum CommunicationStatus
    {
        Closed,
        Opened,
        RecvPaused
    }

    /// <summary>
    /// Base of the communicators: its tokenizer cuts the adapter's bytes into packets.
    /// </summary>
    public abstract class CommunicatorBase
    {
        protected Adapter _adapter;
        protected UserInfo _userInfo;
        protected CommunicationStatus _status = CommunicationStatus.Closed;
        private PacketTokenizer _tokenizer = new PacketTokenizer(Adapter.MAX_BUFFER_SIZE);

        public PacketTokenizer Tokenizer
        {
            get { return _tokenizer; }
        }

        /// <summary>
        /// Joins the tokenizer to the adapter and opens the adapter.
        /// </summary>
        public virtual bool Open()
        {
            _tokenizer.Initialize(_adapter);

            if (!_adapter.Open())
            {
                return false;
            }

            _status = CommunicationStatus.Opened;
            return true;
        }

        public virtual void Close()
        {
            _adapter.Close();
            _status = CommunicationStatus.Closed;
        }
    }
}

using System;
using System.ComponentModel;

namespace TalbeNia.Shared
{
    /// <summary>
    /// Base of every byte source. A background worker reads; its progress reports come back on the
    /// thread that started it and are raised as DataReceived.
    /// </summary>
    public abstract class Adapter : IDisposable
    {
        /// <summary>
        /// receive buffer size in bytes
        /// </summary>
        public const int MAX_BUFFER_SIZE = 1024;

        protected BackgroundWorker _backgroundWorker;
        protected bool _disPosed;

        /// <summary>
        /// bytes received event
        /// </summary>
        public event EventHandler<BytesReceiveEventArgs> DataReceived;

        protected Adapter()
        {
            _backgroundWorker = new BackgroundWorker();
            _backgroundWorker.WorkerReportsProgress = true;
            _backgroundWorker.WorkerSupportsCancellation = true;
            _backgroundWorker.DoWork += _backgroundWorker_DoWork;
            _backgroundWorker.ProgressChanged += _backgroundWorker_ProgressChanged;
        }

        public abstract bool Open();

        public abstract void Close();

        public void Dispose()
        {
            Dispose(true);
        }

        public abstract void Dispose(bool manage);

        protected abstract void _backgroundWorker_DoWork(object sender, DoWorkEventArgs e);

        protected abstract void _backgroundWorker_ProgressChanged(object sender, ProgressChangedEventArgs e);

        protected void OnDataReceived(BytesReceiveEventArgs e)
        {
            if (DataReceived != null)
            {
                DataReceived(this, e);
            }
        }
    }
}

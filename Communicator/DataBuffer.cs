/*
 * Keeps a fixed-size byte array filled one byte at a time from index 0, with _position holding the
 * last written index and UsedLength the count of bytes written. Reads copy out the first bytes, a
 * span at an offset, or the newest bytes ending at _position. Clear only resets the position, so
 * later writes overwrite the old content.
 */
using System;

namespace TalbeNia.Communicator
{
    internal class DataBuffer
    {
        private byte[] _buffer;
        private int _position;

        public int UsedLength
        {
            get { return _position + 1; }
        }

        public int Size
        {
            get { return _buffer.Length; }
        }

        public DataBuffer(int bufferSize)
        {
            _buffer = new byte[bufferSize];
            // -1 means empty, so UsedLength starts at 0.
            _position = -1;
        }

        public void Clear()
        {
            _position = -1;
        }

        public byte[] Read(int length)
        {
            if (length > UsedLength)
            {
                throw new ApplicationException("Fail to try reading more than stored");
            }

            byte[] ret = new byte[length];

            // copy first data
            for (int i = 0; i < length; i++)
            {
                ret[i] = _buffer[i];
            }

            return ret;
        }

        public byte[] Read(int offset, int length)
        {
            if (offset > UsedLength)
            {
                throw new ApplicationException("Offset is long than length");
            }

            byte[] ret = new byte[length];

            // copy first data
            for (int i = 0; i < length; i++)
            {
                ret[i] = _buffer[offset + i];
            }

            return ret;
        }

        /// <summary>
        /// Copies the last length bytes written: with indexes 0..4 filled (_position 4), length 2
        /// begins at 4 - 2 + 1 = 3 and returns indexes 3 and 4.
        /// </summary>
        public byte[] ReadUntilPosition(int length)
        {
            if (length > UsedLength)
            {
                throw new ApplicationException("Fail to try reading more than stored");
            }

            int beginPosition = _position - length + 1;

            // copy first data
            byte[] ret = new byte[length];

            for (int i = 0; i < length; i++)
            {
                ret[i] = _buffer[beginPosition + i];
            }

            return ret;
        }

        /// <summary>
        /// Returns false instead of throwing when full; for size 4 after four writes, offset
        /// becomes 4 and the byte is dropped.
        /// </summary>
        public bool Write(byte data)
        {
            int offset = _position + 1;

            // buffer overflow
            if (offset == _buffer.Length)
            {
                return false;
            }

            _buffer[offset] = data;
            _position = offset;

            return true;
        }
    }
}

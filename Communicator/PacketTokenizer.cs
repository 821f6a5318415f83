using TalbeNia.Shared;
using System;
using System.Linq;

namespace TalbeNia.Communicator
{
    /// <summary>
    /// Tokenize packets from received bytes
    /// </summary>
    public class PacketTokenizer
    {
        /// <summary>
        /// Packet length in bytes
        /// </summary>
        private const int PacketLength = 14;
        /// <summary>
        /// Duplicated address packet length in bytes
        /// </summary>
        private const int PacketLength_DuplicateAddr = 7;
        /// <summary>
        /// STX which is of start mark
        /// </summary>
        private const byte STARTMARK = 0x32;
        /// <summary>
        /// ETX which is of end mark
        /// </summary>
        private const byte ENDMARK = 0x34;

        private ReceivePacketType _receivePacketType;
        /// <summary>
        /// RCV Packet Type. 0 : Normal Packet, 1 : EEPROM Packet
        /// </summary>
        public ReceivePacketType RcvPacketType
        {
            set { _receivePacketType = value; }
            get { return _receivePacketType; }
        }
        /// <summary>
        /// Adapter
        /// </summary>
        private Adapter _adapter;
        /// <summary>
        /// Normal Packet Buffer
        /// </summary>
        private DataBuffer _buffer;
        /// <summary>
        /// EEPROM Packet Buffer
        /// </summary>
        private DataBuffer _eepromBuffer;
        /// <summary>
        /// EEPROM Tiemr
        /// </summary>
        private System.Windows.Forms.Timer _eepromTimer;

        /// <summary>
        /// general packet receieved event
        /// </summary>
        public event EventHandler<PacketReceivedEventArgs> PacketReceived;
        /// <summary>
        /// duplicate address packet receieved event
        /// </summary>
        public event EventHandler<PacketReceivedEventArgs> DuplicateAddrPacketReceived;
        /// <summary>
        /// entire error history packet receieved event
        /// </summary>
        public event EventHandler<PacketReceivedEventArgs> EntireErrorHistoryPacketReceived;
        /// <summary>
        /// error history packet receieved event
        /// </summary>
        public event EventHandler<BytesReceiveEventArgs> ErrorHistoryPacketReceived;
        /// <summary>
        /// raw data receieved event
        /// </summary>
        public event EventHandler<BytesReceiveEventArgs> RawDataReceived;
        /// <summary>
        /// unidentified data receieved event
        /// </summary>
        public event EventHandler<BytesReceiveEventArgs> UndefinedDataReceived;
        /// <summary>
        /// error history backup stop event
        /// </summary>
        public event EventHandler<BoolEventArgs> ErrorHistoryBackupRun;

        /// <summary>
        /// constructor
        /// </summary>
        /// <param name="bufferSize">packet buffer size</param>
        public PacketTokenizer(int bufferSize)
        {
            _buffer = new DataBuffer(bufferSize);

            /// 2 bytes for checksum and total length, 6 bytes for device specific information.
            /// 128 bytes for error history backup data payload
            _eepromBuffer = new DataBuffer(2 + 6 + 128);
        }

        /// <summary>
        /// Subscribe the adapter's data received event
        /// </summary>
        /// <param name="adapter"></param>
        public void Initialize(Adapter adapter)
        {
            _buffer.Clear();
            _eepromBuffer.Clear();
            DisposeTimer();

            if (_adapter != null)
            {
                _adapter.DataReceived -= _adapter_DataReceived;
            }

            _adapter = adapter;
            _receivePacketType = ReceivePacketType.General;

            _adapter.DataReceived += _adapter_DataReceived;
        }

        /// <summary>
        /// A data cluster to create a packet comes from adapter
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void _adapter_DataReceived(object sender, BytesReceiveEventArgs e)
        {
            byte data;
            byte[] rejectedPacket;
            string strRejectedPacket;
            byte[] dataReceived = e.Data;

            for (int i = 0; i < dataReceived.Length; i++)
            {
                data = dataReceived[i];
                _buffer.Write(data);

                /// check if the packet is completed

                if (data == ENDMARK)    // if end mark
                {
                    switch (_receivePacketType)
                    {
                        case ReceivePacketType.General:
                            ProcessGeneralPacket(e.TimeStamp);                                      // try to process general data packet
                            break;
                        case ReceivePacketType.EEPROM:
                            ProcessEEPROMPacket(e.TimeStamp);                                       // try to process eeprom data packet
                            break;
                        default:
                            ProcessGeneralPacket(e.TimeStamp);                                      // try to process general data packet
                            break;
                    }
                }
                else if (_buffer.UsedLength == _buffer.Size)                                        // if buffer overflow
                {
                    rejectedPacket = _buffer.Read(_buffer.UsedLength);
#if DEBUG
                    strRejectedPacket = ByteUtility.ToString(rejectedPacket, rejectedPacket.Length, " ");
#endif
                    _buffer.Clear();                                                                // clear the buffer

                    if (UndefinedDataReceived != null)                                              // occur undefined data event
                    {
                        UndefinedDataReceived(this, new BytesReceiveEventArgs(rejectedPacket, e.TimeStamp));
                    }
                }
                else if (_eepromBuffer.UsedLength == _eepromBuffer.Size)                            // if buffer overflow
                {
                    rejectedPacket = _eepromBuffer.Read(_eepromBuffer.UsedLength);
#if DEBUG
                    strRejectedPacket = ByteUtility.ToString(rejectedPacket, rejectedPacket.Length, " ");
#endif
                    _eepromBuffer.Clear();                                                          // clear the buffer

                    if (UndefinedDataReceived != null)                                              // occur undefined data event
                    {
                        UndefinedDataReceived(this, new BytesReceiveEventArgs(rejectedPacket, e.TimeStamp));
                    }
                }
            }
        }

        private void ProcessEEPROMPacket(DateTime timeStamp)
        {
            byte[] data = _buffer.ReadUntilPosition(_buffer.UsedLength);
            int offset = _buffer.UsedLength, tail = _buffer.UsedLength;
            int checkSum = 0;

            while( offset-- != 0 )
            {
                /// check anything is detected out of generic sequence.
                if( tail - offset >= 7 &&                // STX up to the packet[5] and packet[6] fields
                    offset + 3 < data.Length &&
                    data[offset] == STARTMARK &&         // STX
                    data[offset + 1] == 0xC8 &&          // Message Code 0xC8
                    data[offset + 3] == 0xF5 )           // CP to CI Command 0xF5
                {
                    checkSum = 0;

                    for (int i = offset + 1; i < tail - 2; i++ )
                    {
                        checkSum ^= data[i];
                    }

                    if( checkSum == data[tail - 2 ] )
                    {
                        DisposeTimer();

                        byte[] packet = _buffer.Read(offset, tail - offset );

                        for( int i = 7; i < packet.Length - 2; i++ )
                        {
                            _eepromBuffer.Write(packet[i]);
                        }

                        if( packet[5] == packet[6] )
                        {
                            if( EntireErrorHistoryPacketReceived != null )
                            {
                                EntireErrorHistoryPacketReceived(this,
                                    new PacketReceivedEventArgs(_eepromBuffer.Read(_eepromBuffer.UsedLength), timeStamp));
                            }

                            _eepromBuffer.Clear();
                        }

                        if (ErrorHistoryPacketReceived != null)
                        {
                            ErrorHistoryPacketReceived(this,
                                new BytesReceiveEventArgs(_buffer.Read(_buffer.UsedLength), timeStamp));
                        }

                        _buffer.Clear();
                        CreateTimer(0, 0, 3);
                        break;
                    }
                }
            }
        }

        /// <summary>
        /// Checks if the packet is suitable to generic sequence.
        /// </summary>
        /// <param name="timeStamp"></param>
        private void ProcessGeneralPacket(DateTime timeStamp)
        {
            // If it's not valid do not interpret it. A duplicate address packet is the shorter one.
            if( _buffer.UsedLength < PacketLength_DuplicateAddr )
            {
                return;
            }

            byte[] candidatePacket = _buffer.ReadUntilPosition(Math.Min(_buffer.UsedLength, PacketLength));

            if( IsValidGeneralPacket(candidatePacket) )
            {
                int rejectedPacketLength = _buffer.UsedLength - PacketLength;

                System.Diagnostics.Debug.Assert(rejectedPacketLength >= 0);

                if (rejectedPacketLength > 0)
                {
                    byte[] rejectedPacket = _buffer.Read(_buffer.UsedLength - PacketLength);

                    if (UndefinedDataReceived != null)
                    {
                        UndefinedDataReceived(this, new BytesReceiveEventArgs(rejectedPacket, timeStamp));
                    }
                }

                if (RawDataReceived != null)
                {
                    RawDataReceived(this, new BytesReceiveEventArgs(candidatePacket, timeStamp));
                }

                if (PacketReceived != null)
                {
                    byte[] content = GetPacketContent(candidatePacket);

                    PacketReceived(this, new PacketReceivedEventArgs(content, timeStamp));
                }

                _buffer.Clear();
            }
            else
            {
                candidatePacket = _buffer.ReadUntilPosition(PacketLength_DuplicateAddr);

                if ( IsValidDuplicateAddrPacket(candidatePacket) )
                {
                    if (DuplicateAddrPacketReceived != null)
                    {
                        DuplicateAddrPacketReceived(this, new PacketReceivedEventArgs(candidatePacket, timeStamp));
                    }

                    if (RawDataReceived != null)
                    {
                        RawDataReceived(this, new BytesReceiveEventArgs(candidatePacket, timeStamp));
                    }

                    _buffer.Clear();  
                }
            }
        }

        private void OccurPacketEvent(DateTime timeStamp, byte[] packetCandidate )
        {
            int rejectedPacketLength = _buffer.UsedLength - PacketLength;

            System.Diagnostics.Debug.Assert(rejectedPacketLength >= 0);

            if (rejectedPacketLength > 0)
            {
                byte[] rejectedPacket = _buffer.Read(_buffer.UsedLength - PacketLength);

                if (UndefinedDataReceived != null)
                {
                    UndefinedDataReceived(this, new BytesReceiveEventArgs(rejectedPacket, timeStamp));
                }
            }

            if (PacketReceived != null)
            {
                byte[] content = GetPacketContent(packetCandidate);

                PacketReceived(this, new PacketReceivedEventArgs(content, timeStamp));
            }

            if (RawDataReceived != null)
            {
                RawDataReceived(this, new BytesReceiveEventArgs(packetCandidate, timeStamp));
            }

            _buffer.Clear();          
        }
        
        private bool IsValidGeneralPacket(byte[] packet)
        {
            if( packet[0] != STARTMARK || packet.Length != PacketLength || packet[packet.Length - 1] != ENDMARK )
                return false;       
                     
            byte xor = 0x00;

            for (int i = 1; i < 0x0c; i++)
            {
                xor ^= packet[i];
            }

            if (xor != packet[12]) return false;

            return true;
        }

        private bool IsValidDuplicateAddrPacket(byte[] packet)
        {
            if (packet[0] != STARTMARK || packet.Length != PacketLength_DuplicateAddr || packet[packet.Length - 1] != ENDMARK)
                return false;

            byte xor = 0x00;

            for (int i = 1; i < 0x05; i++)
            {
                xor ^= packet[i];
            }

            if (xor != packet[5]) return false;

            return true;
        }

        private byte[] GetPacketContent(byte[] packet)
        {
            byte[] packetContent = new byte[0x0b];

            for (int i = 0; i < 0x0b; i++)
            {
                packetContent[i] = packet[i + 1];
            }

            return packetContent;
        }

        /// <summary>
        /// Create and start the eeprom timer with the given interval.
        /// </summary>
        /// <param name="hour"></param>
        /// <param name="minute"></param>
        /// <param name="second"></param>
        public void CreateTimer(int hour, int minute, int second )
        {
            _eepromTimer = new System.Windows.Forms.Timer();
            _eepromTimer.Interval = hour * 60 * 60 * 1000 + minute * 60 * 1000 + second * 1000;
            _eepromTimer.Tick += _eepromTimer_Tick;
            _eepromTimer.Start();
        }

        /// <summary>
        /// Dispose the eeprom timer and operate stop event.
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void _eepromTimer_Tick(object sender, EventArgs e)
        {
            DisposeTimer();

            if (ErrorHistoryBackupRun != null)
            {
                ErrorHistoryBackupRun(this, new BoolEventArgs(false));
            }
        }

        /// <summary>
        /// Dispose the eeprom timer if it exists.
        /// </summary>
        public void DisposeTimer()
        {
            if (_eepromTimer != null)
            {
                _eepromTimer.Dispose();
                _eepromTimer = null;
            }
        }
    }
}

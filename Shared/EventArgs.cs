/*
 * Carries the data of the program's events: raw bytes from an adapter with their receive time,
 * packet contents, decoded values and rules, EEPROM value sets and refrigerant factors, plus plain
 * date and flag values. Each event-argument class keeps what its constructor was given by
 * reference and exposes it read-only, without checking or copying it.
 */
using System;
using System.Collections.Generic;

namespace TalbeNia.Shared
{
    public class BytesReceiveEventArgs : EventArgs
    {
        private byte[] _data;
        public byte[] Data { get { return _data; } }
        private DateTime _timeStamp;
        public DateTime TimeStamp { get { return _timeStamp; } }

        public BytesReceiveEventArgs(byte[] data, DateTime timeStamp)
        {
            // The array is kept as given, so any later change the sender makes to it shows through
            // Data; Adapter.OnDataReceived hands these arguments to DataReceived listeners
            // unchanged.
            _data = data;
            _timeStamp = timeStamp;
        }
    }

    /// <summary>
    /// A packet's content from the sender address on; error-history payloads use it too, so the
    /// addresses are read only when asked.
    /// </summary>
    public class PacketReceivedEventArgs : EventArgs
    {
        private byte[] _packet;
        public byte[] Packet { get { return _packet; } }
        private DateTime _timeStamp;
        public DateTime TimeStamp { get { return _timeStamp; } }
        /// <summary>
        /// The address properties index the packet on every read, so a short packet fails only when
        /// one is read, not at construction: for a two-byte packet SenderAddress and DestAddress
        /// work but Mode throws IndexOutOfRangeException.
        /// </summary>
        public int SenderAddress { get { return Packet[0]; } }
        public int DestAddress { get { return Packet[1]; } }
        public int Mode { get { return Packet[2]; } }

        public PacketReceivedEventArgs(byte[] packet, DateTime timeStamp)
        {
            _packet = packet;
            _timeStamp = timeStamp;
        }
    }

    public class DateTimeEventArgs : EventArgs
    {
        private DateTime _value;
        public DateTime Value { get { return _value; } }

        public DateTimeEventArgs(DateTime value)
        {
            _value = value;
        }
    }

    public class BoolEventArgs : EventArgs
    {
        private bool _value;
        public bool Value { get { return _value; } }

        public BoolEventArgs(bool value)
        {
            _value = value;
        }
    }

    public class DataEntityEventArgs : EventArgs
    {
        private DataEntity _dataEntity;
        public DataEntity DataEntity { get { return _dataEntity; } }

        /// <summary>
        /// ReportDataService.ProtocolParser_EntityReceived reads SenderAddress, ID, Name and Data
        /// from this entity to place it in the result table.
        /// </summary>
        public DataEntityEventArgs(DataEntity dataEntity)
        {
            _dataEntity = dataEntity;
        }
    }

    public class RuleEntityEventArgs : EventArgs
    {
        private RuleEntity _ruleEntity;
        public RuleEntity RuleEntity { get { return _ruleEntity; } }

        public RuleEntityEventArgs(RuleEntity ruleEntity)
        {
            _ruleEntity = ruleEntity;
        }
    }

    public class ParsedEEPROMPacketEventArgs : EventArgs
    {
        private Dictionary<string, string> _values;

        /// <summary>
        /// value name to value text; the parser clears it after the event
        /// </summary>
        public Dictionary<string, string> Values { get { return _values; } }

        /// <summary>
        /// The parser's own dictionary is kept, so a handler that needs the values after it returns
        /// must copy them before the parser clears it.
        /// </summary>
        public ParsedEEPROMPacketEventArgs(Dictionary<string, string> values)
        {
            _values = values;
        }
    }

    public class RefrigerantFactorEventArgs : EventArgs
    {
        private bool _isModeRun;
        public bool IsModeRun { get { return _isModeRun; } }
        private Dictionary<string, string> _factors;

        /// <summary>
        /// factor text to factor ID
        /// </summary>
        public Dictionary<string, string> Factors { get { return _factors; } }

        /// <summary>
        /// Factors is keyed by factor text, so two factors with the same text cannot both be held.
        /// </summary>
        public RefrigerantFactorEventArgs(bool isModeRun, Dictionary<string, string> factors)
        {
            _isModeRun = isModeRun;
            _factors = factors;
        }
    }

    /// <summary>
    /// RCV Packet Type. 0 : Normal Packet, 1 : EEPROM Packet
    /// </summary>
    public enum ReceivePacketType
    {
        General = 0,
        EEPROM = 1
    }

    /// <summary>
    /// Who uses the program; handed to the communicators and kept.
    /// </summary>
    public class UserInfo
    {
    }
}

using System;
using System.Collections.Generic;

namespace TalbeNia.Shared
{
    public class BytesReceiveEventArgs : EventArgs
    {
        public byte[] Data { get; private set; }
        public DateTime TimeStamp { get; private set; }

        public BytesReceiveEventArgs(byte[] data, DateTime timeStamp)
        {
            Data = data;
            TimeStamp = timeStamp;
        }
    }

    /// <summary>
    /// A packet's content from the sender address on; error-history payloads use it too, so the
    /// addresses are read only when asked.
    /// </summary>
    public class PacketReceivedEventArgs : EventArgs
    {
        public byte[] Packet { get; private set; }
        public DateTime TimeStamp { get; private set; }
        public int SenderAddress { get { return Packet[0]; } }
        public int DestAddress { get { return Packet[1]; } }
        public int Mode { get { return Packet[2]; } }

        public PacketReceivedEventArgs(byte[] packet, DateTime timeStamp)
        {
            Packet = packet;
            TimeStamp = timeStamp;
        }
    }

    public class DateTimeEventArgs : EventArgs
    {
        public DateTime Value { get; private set; }

        public DateTimeEventArgs(DateTime value)
        {
            Value = value;
        }
    }

    public class BoolEventArgs : EventArgs
    {
        public bool Value { get; private set; }

        public BoolEventArgs(bool value)
        {
            Value = value;
        }
    }

    public class DataEntityEventArgs : EventArgs
    {
        public DataEntity DataEntity { get; private set; }

        public DataEntityEventArgs(DataEntity dataEntity)
        {
            DataEntity = dataEntity;
        }
    }

    public class RuleEntityEventArgs : EventArgs
    {
        public RuleEntity RuleEntity { get; private set; }

        public RuleEntityEventArgs(RuleEntity ruleEntity)
        {
            RuleEntity = ruleEntity;
        }
    }

    public class ParsedEEPROMPacketEventArgs : EventArgs
    {
        /// <summary>
        /// value name to value text; the parser clears it after the event
        /// </summary>
        public Dictionary<string, string> Values { get; private set; }

        public ParsedEEPROMPacketEventArgs(Dictionary<string, string> values)
        {
            Values = values;
        }
    }

    public class RefrigerantFactorEventArgs : EventArgs
    {
        public bool IsModeRun { get; private set; }
        /// <summary>
        /// factor text to factor ID
        /// </summary>
        public Dictionary<string, string> Factors { get; private set; }

        public RefrigerantFactorEventArgs(bool isModeRun, Dictionary<string, string> factors)
        {
            IsModeRun = isModeRun;
            Factors = factors;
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

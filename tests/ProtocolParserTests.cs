/*
 * Drives the protocol parser end to end: bytes given to the test adapter pass through the packet
 * tokenizer into the parser, whose events fill the entity and rule lists that the assertions read.
 * Each test first loads a rule file with Initialize, then sends framed packets through Decode and
 * compares the decoded ID=Data strings in order. The tests cover calibration and filtering, lists
 * and bit masks, per-sender and bus-wide variables, security options, error history, schema
 * checking and encrypted rule files.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using TalbeNia.Communicator;
using TalbeNia.Shared;
using Xunit;

namespace TalbeNia.Tests
{
    /// <summary>
    /// The parser's variables and namespace table are static, so its tests stay in this one class.
    /// </summary>
    public class ProtocolParserTests
    {
        static readonly string Rules = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "TestRules.xml");

        ProtocolParser _parser = new ProtocolParser();
        BytesAdapter _adapter = new BytesAdapter();
        PacketTokenizer _tokenizer = new PacketTokenizer(Adapter.MAX_BUFFER_SIZE);
        List<DataEntity> _entities = new List<DataEntity>();
        List<RuleEntity> _rules = new List<RuleEntity>();

        public ProtocolParserTests()
        {
            // Initialize checks rule files against this schema, so it must be in place before any
            // test loads one.
            Support.PlaceSchemaBesideHost();
            // Links the tokenizer to the adapter, so each Send reaches the tokenizer and, once a
            // test has called Initialize, the parser.
            _tokenizer.Initialize(_adapter);
            _parser.EntityReceived += (s, e) => _entities.Add(e.DataEntity);
            _parser.RuleEntityReceived += (s, e) => _rules.Add(e.RuleEntity);
        }

        /// <summary>
        /// Sends one packet; gives the decoded values as "ID=Data".
        /// </summary>
        string[] Decode(byte sender, byte mode, params byte[] data)
        {
            // Only the entity list is reset here; rule entities keep piling up across calls, which
            // is why the first test reads _rules right after its first decode.
            _entities.Clear();
            // Support.Packet pads the data to eight bytes and always writes destination 0x64.
            _adapter.Send(Support.Packet(sender, mode, data));
            return _entities.Select(e => e.ID + "=" + e.Data).ToArray();
        }

        [Fact]
        public void PacketDecodesIntoItsValues()
        {
            _parser.Initialize(Rules, _tokenizer);

            // Byte 80 comes out as Temp=40 and TempCopy=41; the whole list must match in order and
            // length, so any extra or missing value fails.
            Assert.Equal(new[] { "Temp=40", "TempCopy=41", "Pipe=30", "Fan=300", "ErrorCode=E012", "ErrNo=12" }, Decode(0x10, 0x10, 80, 30, 0x10, 12));
            DataEntity temp = _entities[0];
            // Sender byte 0x10 shows as 16, the destination is the fixed one Support.Packet
            // writes, and the timestamp is the one BytesAdapter puts on every send.
            Assert.Equal(new object[] { 16, 0x64, "Temp", "IDU", MeasureType.Celsius, BytesAdapter.Time }, new object[] { temp.SenderAddress, temp.DestAddress, temp.Name, temp.DeviceType, temp.Unit, temp.TimeStamp });
            Assert.Equal("IDU", _rules.Single().Attributes["DeviceCategory"]);
            Assert.Equal(new object[] { 16, 31 }, new[] { _rules[0].ChildRules["Min"].Value, _rules[0].ChildRules["Max"].Value });
            // A sender or a mode that no rule covers gives no values at all.
            Assert.Empty(Decode(0x05, 0x10, 80));
            Assert.Empty(Decode(0x10, 0x33, 80));

            // a reloaded rule file decodes each packet once, with its own trigger
            string path = Path.GetTempFileName();
            // The copy differs only in the trigger's name, so the expected list shows which rule
            // set is live.
            File.WriteAllText(path, File.ReadAllText(Rules).Replace("TempCopy", "TempPlus"));
            _parser.Initialize(path, _tokenizer);
            Assert.Equal(new[] { "Temp=40", "TempPlus=41", "Pipe=30", "Fan=300", "ErrorCode=E012", "ErrNo=12" }, Decode(0x10, 0x10, 80, 30, 0x10, 12));
        }

        [Fact]
        public void NumericValuesAreCalibratedFilteredChangedAndMapped()
        {
            _parser.Initialize(Rules, _tokenizer);

            // If GreaterThen 200 subtracts 100 before the halving; above FilterHigh 60 the value is dropped.
            // Fan's map has no 5, and its If still compares the emptied value.
            Assert.Equal(new[] { "Temp=60", "TempCopy=61", "PipeOpen=255", "Fan=", "ErrorCode=", "ErrNo=0" }, Decode(0x10, 0x10, 220, 255, 0x50, 0));
            // Byte 130 halves to 65, over FilterHigh 60, so Temp and TempCopy are missing; before,
            // 220 dropped to 120 and halved to exactly 60, which is kept.
            Assert.Equal(new[] { "Pipe=1", "Fan=300", "ErrorCode=E007", "ErrNo=7" }, Decode(0x10, 0x10, 130, 1, 0x10, 7));
        }

        [Fact]
        public void ListsMasksAndSubModes()
        {
            _parser.Initialize(Rules, _tokenizer);

            // Alarm's trigger repeats its text; it has no bits of its own for its Maskitem.
            Assert.Equal(new[] { "OpMode=Cool", "CoolTarget=22", "Low=1", "High=1", "Fault=1", "Alarm=Fault/Low/High/", "AlarmCopy=Fault/Low/High/" }, Decode(0x10, 0x11, 0x10, 22, 0x07));
            Assert.Equal(DataEntityType.BOOLEAN, _entities[2].Type);
            Assert.Equal("Low", _entities[2].Name);
            // Besides its text, the entity carries the list value, 1 for Cool.
            Assert.Equal(1, _entities[0].ListValue);
            // CoolTarget is absent outside Cool mode, and with no bits set Alarm reads None
            // instead of an empty text.
            Assert.Equal(new[] { "OpMode=Special", "Low=0", "High=0", "Fault=0", "Alarm=None", "AlarmCopy=None" }, Decode(0x10, 0x11, 0x70, 22, 0));
            // A mode byte with no list entry gives Unknown, and 0x02 sets only High.
            Assert.Equal(new[] { "OpMode=Unknown", "Low=0", "High=1", "Fault=0", "Alarm=High/", "AlarmCopy=High/" }, Decode(0x10, 0x11, 0xF0, 22, 0x02));
        }

        [Fact]
        public void VariablesEnableValuesPerSenderOrForTheBus()
        {
            _parser.Initialize(Rules, _tokenizer);

            // Before any variable has been set, mode 0x12 gives nothing.
            Assert.Empty(Decode(0x10, 0x12, 25, 26));
            Assert.Contains("ZoneTemp=30", Decode(0x10, 0x11, 0x10, 0, 0, 0x20, 30));
            // From sender 17, with 0x11 where sender 16 had 0x20, ZoneTemp=30 is not produced.
            Assert.DoesNotContain("ZoneTemp=30", Decode(0x11, 0x11, 0x10, 0, 0, 0x11, 30));
            // Sender 16 keeps its Zone 2, and sees the global Shift that sender 17 set to 1.
            Assert.Equal(new[] { "ShiftTemp=25", "ZoneSet=26" }, Decode(0x10, 0x12, 25, 26));
            // Sender 17 gets only the bus-wide ShiftTemp, since its own Zone value does not enable
            // ZoneSet.
            Assert.Equal(new[] { "ShiftTemp=25" }, Decode(0x11, 0x12, 25, 26));
        }

        [Fact]
        public void SecurityOptionsAndRefrigerantModeFollowTheListValue()
        {
            _parser.Initialize(Rules, _tokenizer);
            var modes = new List<bool>();
            // Records one flag per raised event: true only when the mode runs and the Pressure
            // factor is F1.
            _parser.DetectedRefrigerantMode += (s, e) => modes.Add(e.IsModeRun && e.Factors["Pressure"] == "F1");

            Decode(0x10, 0x11, 0x20);
            // The list value sent as 0x20 grants Write on HeatTarget under OpMode.
            Assert.Equal("Write", _parser.SecurityOptionID["OpMode"]["HeatTarget"]);
            Decode(0x10, 0x11, 0x30);
            // The next list value leaves the OpMode table empty rather than adding to it.
            Assert.Empty(_parser.SecurityOptionID["OpMode"]);
            Decode(0x10, 0x11, 0x30);
            Decode(0x10, 0x11, 0x10);
            Decode(0x10, 0x11, 0x10);
            // Five decodes must raise exactly two events, the first with the mode running on F1
            // and the second not.
            Assert.Equal(new[] { true, false }, modes);
        }

        [Fact]
        public void ErrorHistoryDecodesIntoItsValues()
        {
            _parser.Initialize(Rules, _tokenizer);
            Dictionary<string, string> values = null;
            // Copies the values, so the assertion sees them as they were when the event fired.
            _parser.ErrorHistroyPacketParsed += (s, e) => values = new Dictionary<string, string>(e.Values);
            // Switches the tokenizer to EEPROM packets, the form error history arrives in.
            _tokenizer.RcvPacketType = ReceivePacketType.EEPROM;

            // a packet too short for its values fails, and leaves nothing behind for the next one
            Assert.Throws<ArgumentOutOfRangeException>(() => _adapter.Send(CommunicatorTests.ErrorHistoryPacket(1, 1)));
            _adapter.Send(CommunicatorTests.ErrorHistoryPacket(1, 1, 4, 0x02, 0x02));
            // Stops the tokenizer's timer so it does not outlive the test.
            _tokenizer.DisposeTimer();

            Assert.Equal(new Dictionary<string, string> { { "Count", "5" }, { "LastMode", "Heat" }, { "Door", "Off" }, { "Lamp", "On" } }, values);
        }

        [Fact]
        public void RuleFileOutsideTheSchemaIsRefused()
        {
            string path = Path.GetTempFileName();
            // Adds an element the schema does not allow, inside the Temp value.
            File.WriteAllText(path, File.ReadAllText(Rules).Replace("<Name>Temp</Name>", "<Name>Temp</Name><Colour>red</Colour>"));

            // A schema failure surfaces from Initialize as NotImplementedException.
            Assert.Throws<NotImplementedException>(() => _parser.Initialize(path, _tokenizer));
        }

        [Fact]
        public void EncryptedRuleFileDecodesTheSame()
        {
            string path = Path.GetTempFileName();
            // Support.Encrypt writes the IV first and the AES-CBC data after it, keyed by SHA-256
            // of the key string, the layout the parser's decryption reads.
            File.WriteAllBytes(path, Support.Encrypt(File.ReadAllBytes(Rules), "PROTOCOL_KEY_PLACEHOLDER"));

            _parser.Initialize(path, _tokenizer);

            // The same packet and expected values as with the plain file show that decryption
            // yields the same rules.
            Assert.Equal(new[] { "Temp=40", "TempCopy=41", "Pipe=30", "Fan=300", "ErrorCode=E012", "ErrNo=12" }, Decode(0x10, 0x10, 80, 30, 0x10, 12));
        }
    }
}

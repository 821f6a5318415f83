/*
 * Exercises the byte sources and the packet tokenizer end to end. Record files are replayed
 * through FileCommunicator and FileAdapter, checking packet contents, record times, skipped lines
 * and Move. The tokenizer is fed bytes directly to check which event each input raises. The raw
 * and Snet file adapters are opened through their file dialog, and the serial adapter talks to a
 * device node. Most tests run a message loop and wait with Support.Until, since bytes arrive
 * through the adapters' background workers.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Forms;
using TalbeNia.Communicator;
using TalbeNia.Shared;
using Xunit;

namespace TalbeNia.Tests
{
    public class CommunicatorTests
    {
        /// <summary>
        /// Senders 0x10 and 0xC8; as tokenizer content they read 10 64 20 4B and C8 64 20 3C 28,
        /// padded with zeros to 11 bytes, and each frames to 14 bytes.
        /// </summary>
        static readonly byte[] First = Support.Packet(0x10, 0x20, 0x4B);
        static readonly byte[] Second = Support.Packet(0xC8, 0x20, 0x3C, 0x28);

        /// <summary>
        /// Replays a record file through FileCommunicator; gives the packet contents and times
        /// its tokenizer raised and the record times.
        /// </summary>
        static List<Tuple<string, DateTime>> Replay(string path, List<DateTime> recordTimes)
        {
            // The adapter's progress reports reach DataReceived through the thread that started
            // its worker, so a message loop has to run here.
            Support.UseMessageLoop();
            var packets = new List<Tuple<string, DateTime>>();
            bool ended = false;
            var communicator = new FileCommunicator(path, new UserInfo());
            // its scan of the file at construction lets the file go
            Assert.True(Support.Released(path));
            // Each packet is kept with its time stamp, so the test can check that replay stamps
            // packets with the record's times.
            communicator.Tokenizer.PacketReceived += (s, e) => packets.Add(Tuple.Create(Support.Hex(e.Packet), e.TimeStamp));
            communicator.RecordTimeStampReceived += (s, e) => recordTimes.Add(e.Value);
            communicator.ReplayEndReached += (s, e) => ended = true;

            Assert.True(communicator.Open());
            // Close comes after ReplayEndReached, so every line of the file has been replayed by
            // then.
            Support.Until(() => ended);
            communicator.Close();
            return packets;
        }

        [Fact]
        public void RecordFileReplaysIntoPacketsAtTheirRecordTimes()
        {
            // The NOISE line repeats First 50 ms after Second, to show that NOISE lines are
            // replayed as received data.
            string path = Support.WriteRecord("RCV/00:10:00:00.00/" + Support.Hex(First), "RCV/00:10:00:00.40/" + Support.Hex(Second), "NOISE/00:10:00:00.45/" + Support.Hex(First));
            var recordTimes = new List<DateTime>();

            var packets = Replay(path, recordTimes);

            DateTime start = new DateTime(2026, 12, 14, 10, 0, 0);
            // Line times 00.00, 00.40 and 00.45 give packets at the record's 10:00:00, then +400
            // ms and +450 ms.
            Assert.Equal(new[] { Tuple.Create("10 64 20 4B 00 00 00 00 00 00 00", start), Tuple.Create("C8 64 20 3C 28 00 00 00 00 00 00", start.AddMilliseconds(400)), Tuple.Create("10 64 20 4B 00 00 00 00 00 00 00", start.AddMilliseconds(450)) }, packets);
            // a NOISE line's longer prefix still gives its whole time
            Assert.Equal(new[] { start, start.AddMilliseconds(400), start.AddMilliseconds(450) }, recordTimes);

            // a record of NOISE lines alone replays too
            Assert.Equal(new[] { "10 64 20 4B 00 00 00 00 00 00 00" }, Replay(Support.WriteRecord("NOISE/00:10:00:00.00/" + Support.Hex(First)), new List<DateTime>()).Select(p => p.Item1));
        }

        [Fact]
        public void EncryptedRecordFileReplaysTheSame()
        {
            // An encrypted line holds the packet's hex text, without spaces, UTF-8 encoded,
            // AES-encrypted, then Base64-encoded; replay must decrypt it back to the same packets.
            Func<byte[], string> encrypt = packet => Convert.ToBase64String(Support.Encrypt(System.Text.Encoding.UTF8.GetBytes(Support.Hex(packet).Replace(" ", "")), "RECORD_FILE_KEY_PLACEHOLDER"));
            string path = Support.WriteRecord("RCV/00:10:00:00.00/" + encrypt(First), "RCV/00:10:00:00.10/" + encrypt(Second));

            var packets = Replay(path, new List<DateTime>());

            Assert.Equal(new[] { "10 64 20 4B 00 00 00 00 00 00 00", "C8 64 20 3C 28 00 00 00 00 00 00" }, packets.Select(p => p.Item1));
            // The second line's 00.10 gives 100 ms after 10:00:00.
            Assert.Equal(new DateTime(2026, 12, 14, 10, 0, 0, 100), packets[1].Item2);
        }

        /// <summary>
        /// Replays a record file through a FileAdapter and its tokenizer; gives the senders of the packets.
        /// </summary>
        static List<byte> ReplaySenders(FileAdapter adapter, Action started)
        {
            Support.UseMessageLoop();
            var senders = new List<byte>();
            // A fresh tokenizer over the adapter records only the first byte of each packet, its
            // sender, so a skipped line shows as a missing sender.
            var tokenizer = new PacketTokenizer(Adapter.MAX_BUFFER_SIZE);
            tokenizer.Initialize(adapter);
            tokenizer.PacketReceived += (s, e) => senders.Add(e.Packet[0]);
            bool ended = false;
            adapter.ReplayEndReached += (s, e) => ended = true;
            adapter.ReplaySpeed = 10;

            Assert.True(adapter.Open());
            // started runs after Open, so a paused adapter can be moved before it replays
            // anything.
            started();
            Support.Until(() => ended);
            adapter.Close();
            return senders;
        }

        [Fact]
        public void ReplaySkipsInvalidLinesAndMoveJumpsToATime()
        {
            // Six good records, one per second from 10:00:00, with senders 0x10 to 0x15.
            string[] lines = Enumerable.Range(0, 6).Select(i => "RCV/00:10:00:0" + i + ".00/" + Support.Hex(Support.Packet((byte)(0x10 + i), 0x20))).ToArray();
            var withInvalid = new List<string>(lines);
            // Inserted after the first record are a SND line, an RCV line whose bytes form no
            // packet, an RCV line with a bad time, and a NOISE line. Only the NOISE line yields a
            // packet: C8, before 0x11.
            withInvalid.InsertRange(1, new[]
            {
                "SND/00:10:00:00.50/" + Support.Hex(Second),
                "RCV/00:10:00:00.60/33 10 34",
                "RCV/bad time/" + Support.Hex(Second),
                "NOISE/00:10:00:00.70/" + Support.Hex(Second)
            });

            Assert.Equal(new byte[] { 0x10, 0xC8, 0x11, 0x12, 0x13, 0x14, 0x15 }, ReplaySenders(new FileAdapter(Support.WriteRecord(withInvalid.ToArray())), () => { }));

            // A long SND line before 10:00:04 ends the search's first 1000-byte window, from the file's
            // middle, five bytes into the 10:00:05 record.
            var withLongLine = new List<string>(lines);
            withLongLine.Insert(4, "SND/00:10:00:03.50/" + new string('0', 1694));
            var adapter = new FileAdapter(Support.WriteRecord(withLongLine.ToArray()));
            // Paused before Open, so nothing replays until Move has placed the read point.
            adapter.IsPaused = true;
            Assert.Equal(new byte[] { 0x14, 0x15 }, ReplaySenders(adapter, () =>
            {
                // Moving to 10:00:04 resumes at that record, so only 0x14 and 0x15 follow, even
                // though the search window ended inside the next record.
                adapter.Move(new DateTime(2026, 12, 14, 10, 0, 4));
                adapter.IsPaused = false;
            }));

            // a time before the first record replays from the start
            var early = new FileAdapter(Support.WriteRecord(lines));
            early.IsPaused = true;
            Assert.Equal(new byte[] { 0x10, 0x11, 0x12, 0x13, 0x14, 0x15 }, ReplaySenders(early, () =>
            {
                early.Move(new DateTime(2026, 12, 14, 9, 59, 59));
                early.IsPaused = false;
            }));
        }

        [Fact]
        public void TokenizerCutsPacketsAndRejectsTheRest()
        {
            var adapter = new BytesAdapter();
            var tokenizer = new PacketTokenizer(64);
            // The events are checked right after the sends with no wait, so each Send reaches the
            // tokenizer before it returns.
            tokenizer.Initialize(adapter);
            var events = new List<string>();
            tokenizer.PacketReceived += (s, e) => events.Add("packet " + Support.Hex(e.Packet));
            tokenizer.DuplicateAddrPacketReceived += (s, e) => events.Add("duplicate " + Support.Hex(e.Packet));
            tokenizer.UndefinedDataReceived += (s, e) => events.Add("undefined " + Support.Hex(e.Data));

            // Seven bytes: 32, then 01 02 03 04, then checksum 04 (01^02^03^04), then 34. This
            // valid short frame is raised as a duplicate-address packet.
            adapter.Send(0x32, 0x01, 0x02, 0x03, 0x04, 0x04, 0x34);
            // Bytes ahead of the 32 start byte come out as undefined data, and the packet after
            // them is still cut.
            adapter.Send(new byte[] { 0xAA, 0xBB }.Concat(First).ToArray());
            byte[] badChecksum = (byte[])First.Clone();
            // Index 12 is the checksum byte of the 14-byte frame; flipping it makes the packet
            // raise no event at all.
            badChecksum[12] ^= 0xFF;
            adapter.Send(badChecksum);
            adapter.Send(0x32, 0x01, 0x02, 0x03, 0x04, 0x04, 0x34);
            // 64 bytes with no frame fill the tokenizer's 64-byte buffer and come out as one
            // undefined block.
            adapter.Send(Enumerable.Repeat((byte)0x11, 64).ToArray());

            Assert.Equal(new[]
            {
                "duplicate 32 01 02 03 04 04 34",
                "undefined AA BB",
                "packet 10 64 20 4B 00 00 00 00 00 00 00",
                "duplicate 32 01 02 03 04 04 34",
                "undefined " + Support.Hex(Enumerable.Repeat((byte)0x11, 64).ToArray())
            }, events);
        }

        [Fact]
        public void TokenizerGathersErrorHistoryPackets()
        {
            var adapter = new BytesAdapter();
            var tokenizer = new PacketTokenizer(64);
            tokenizer.Initialize(adapter);
            tokenizer.RcvPacketType = ReceivePacketType.EEPROM;
            var parts = new List<string>();
            var entire = new List<string>();
            tokenizer.ErrorHistoryPacketReceived += (s, e) => parts.Add(Support.Hex(e.Data));
            tokenizer.EntireErrorHistoryPacketReceived += (s, e) => entire.Add(Support.Hex(e.Packet));

            // Part 1 of 2 carries payload 05 34; its 34 equals the end byte, yet the part is
            // raised whole.
            adapter.Send(ErrorHistoryPacket(1, 2, 0x05, 0x34));
            adapter.Send(ErrorHistoryPacket(2, 2, 0x07));
            tokenizer.DisposeTimer();

            Assert.Equal(new[] { Support.Hex(ErrorHistoryPacket(1, 2, 0x05, 0x34)), Support.Hex(ErrorHistoryPacket(2, 2, 0x07)) }, parts);
            // After part 2 of 2, the payloads are joined in part order: 05 34, then 07.
            Assert.Equal(new[] { "05 34 07" }, entire);
        }

        /// <summary>
        /// 32 C8 00 F5 00 part count payload CHK 34, CHK the XOR of the bytes between 32 and CHK
        /// </summary>
        public static byte[] ErrorHistoryPacket(byte part, byte count, params byte[] payload)
        {
            // Body C8 00 F5 00, then part and count, then the payload; Frame adds the start byte,
            // checksum and end byte.
            return Support.Frame(new byte[] { 0xC8, 0x00, 0xF5, 0x00, part, count }.Concat(payload).ToArray());
        }

        /// <summary>
        /// Opens a raw-data adapter as the program does, while a timer answers its file dialog with
        /// the path and closes its message boxes; gives the bytes that arrive.
        /// </summary>
        static List<byte> OpenRawData(Adapter adapter, string path, int count)
        {
            Support.UseMessageLoop();
            var received = new List<byte>();
            adapter.DataReceived += (s, e) => received.AddRange(e.Data);
            // A Windows Forms timer ticks on the message loop, which the modal file dialog inside
            // Open keeps running, so the timer can fill the dialog in.
            var timer = new Timer { Interval = 100 };
            timer.Tick += (s, e) =>
            {
                foreach (Form form in Application.OpenForms.Cast<Form>().ToList())
                {
                    // The dropdown combo box is taken as the dialog's file-name box; clicking Open
                    // or OK accepts it or dismisses a message box.
                    ComboBox fileName = form.Controls.OfType<ComboBox>().FirstOrDefault(c => c.DropDownStyle == ComboBoxStyle.DropDown);
                    if (fileName != null)
                    {
                        fileName.Text = path;
                    }
                    Button button = form.Controls.OfType<Button>().FirstOrDefault(c => c.Text == "Open" || c.Text == "OK");
                    if (button != null)
                    {
                        button.PerformClick();
                    }
                }
            };
            timer.Start();

            try
            {
                Assert.True(adapter.Open());
                // Returns once at least count bytes have arrived; finally stops the timer and
                // closes the adapter even when an assert fails.
                Support.Until(() => received.Count >= count);
                return received;
            }
            finally
            {
                timer.Stop();
                adapter.Close();
            }
        }

        [Fact]
        public void RawFileAdapterSendsEachHexByteOfThePickedFile()
        {
            string path = Path.GetTempFileName();
            File.WriteAllText(path, Support.Hex(First) + "\r\n" + Support.Hex(Second));

            // The file holds both packets as spaced hex text on two lines; the 28 bytes that come
            // back are First then Second, and the line break adds none.
            Assert.Equal(First.Concat(Second), OpenRawData(new RawFileAdapter(9600, 0), path, 28));
            // Waits until the file is released after Close.
            Support.Until(() => Support.Released(path));
        }

        [Fact]
        public void Snet1PlusFileAdapterSendsTheBytesAfterEachLinesTab()
        {
            string path = Path.GetTempFileName();
            // Second is split over two lines, 6 bytes then 8, so the bytes after each tab must be
            // joined across lines; the times before the tabs are not sent.
            File.WriteAllText(path, "10:00:00.00\t" + Support.Hex(First) + "\r\n10:00:00.10\t" + Support.Hex(Second.Take(6).ToArray())
                + "\r\n10:00:00.20\t" + Support.Hex(Second.Skip(6).ToArray()) + "\r\n");

            Assert.Equal(First.Concat(Second), OpenRawData(new Snet1PlusFileAdapter(9600, 0), path, 28));
        }

        [Fact]
        public void SerialAdapterTalksToTheDevice()
        {
            // The pty pair and the modem-line shim of stubs/serial-device.sh, which runs the tests.
            string deviceFolder = Environment.GetEnvironmentVariable("SERIAL_DEVICE_DIR");
            Assert.NotNull(deviceFolder);
            Support.UseMessageLoop();
            string folder = Environment.CurrentDirectory;
            // The adapter is created and opened with the device folder as the current directory;
            // finally restores the old one.
            Environment.CurrentDirectory = deviceFolder;
            var adapter = new SerialAdapter(9600, 3);
            var received = new List<byte>();
            adapter.DataReceived += (s, e) => received.AddRange(e.Data);

            try
            {
                Assert.True(adapter.Open());
                using (var device = new FileStream(Path.Combine(deviceFolder, "COM3.device"), FileMode.Open, FileAccess.ReadWrite))
                {
                    device.Write(First, 0, First.Length);
                    device.Flush();
                    Support.Until(() => received.Count == First.Length);
                    Assert.Equal(First, received);

                    // SendPacket gets Second and a length of 5, and only those first 5 bytes must
                    // reach the device.
                    Assert.True(adapter.SendPacket(Second, 5));
                    var sent = new byte[5];
                    // Read may return fewer bytes than asked, so it loops until all 5 are in, on
                    // another thread so the wait can time out after 5 seconds.
                    Task read = Task.Run(() =>
                    {
                        for (int count = 0; count < 5; )
                        {
                            count += device.Read(sent, count, 5 - count);
                        }
                    });
                    Assert.True(read.Wait(5000));
                    Assert.Equal(Second.Take(5), sent);
                }

                // an unplugged device ends the reading, with no stream of empty reads
                int reads = 0;
                adapter.DataReceived += (s, e) => reads++;
                // Killing the process named by SERIAL_DEVICE_PID unplugs the device; after 500 ms,
                // DoEvents raises any queued reports, and none may come.
                System.Diagnostics.Process.Start("kill", Environment.GetEnvironmentVariable("SERIAL_DEVICE_PID")).WaitForExit();
                System.Threading.Thread.Sleep(500);
                Application.DoEvents();
                Assert.Equal(0, reads);
            }
            finally
            {
                adapter.Close();
                Environment.CurrentDirectory = folder;
            }
        }
    }
}

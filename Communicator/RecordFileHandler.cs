/*
 * Reads a packet record file whose record lines start with RCV, NOISE or SND, followed by a
 * slash-separated time field and data field. The constructor scans for a start date from a
 * StartDateStamp= line, the times of the first and last record lines, and whether RCV data is
 * encrypted. GetLineTime turns a line's time field into a DateTime on that start date.
 * SearchTimeInFile binary-searches byte offsets by reading small windows and comparing their
 * record times. FileAdapter uses these offsets and times to jump and to pace replay, and it shares
 * CheckValidPacket.
 */
using System;
using System.IO;
using System.Text.RegularExpressions;
using TalbeNia.Shared;

namespace TalbeNia.Communicator
{
    /// <summary>
    /// Reads PDU packet record files
    /// </summary>
    internal class RecordFileHandler
    {
        private string _filePath;
        private DateTime _startTime;
        private DateTime _endTime;
        private bool _isEncrypted;

        #region Constructor

        /// <summary>
        /// Reads the whole file up to three times; a file with no RCV line counts as not encrypted.
        /// </summary>
        public RecordFileHandler(String filePath)
        {
            _filePath = filePath;
            // GetLineTime takes its date from _startTime, so a file without a valid start gives
            // line times on the default DateTime's date.
            _startTime = GetStartTime(_filePath);
            _endTime = GetEndTime(_filePath);
            _isEncrypted = VerifyEncryptFile(_filePath);
        }

        private RecordFileHandler()
        {
        }

        #endregion


        public DateTime StartTime
        {
            get { return _startTime; }
        }

        public DateTime EndTime
        {
            get { return _endTime; }
        }


        public bool IsEncrypted
        {
            get { return _isEncrypted; }
        }

        /// <summary>
        /// The part of the time field before its first ':' is a day count: for
        /// "RCV/01:12:30:45.50/..." the time 12:30:45.50 is parsed on the start date and one day is
        /// added. Returns DateTime.MinValue when none of the three prefixes appears, and throws on
        /// a malformed time field.
        /// </summary>
        public DateTime GetLineTime(string lineTime)
        {
            DateTime tempDateTime = DateTime.MinValue;
            string[] lineToken = null;
            int firstIndex = 0;

            try
            {
                //check the start index
                firstIndex = lineTime.IndexOf("RCV");
                if (firstIndex < 0)
                {
                    firstIndex = lineTime.IndexOf("NOISE");
                    if (firstIndex < 0)
                    {
                        firstIndex = lineTime.IndexOf("SND");
                    }
                }


                if (firstIndex != -1)
                {
                    char[] trims = { '/', '\t', '\r', '\n' };
                    // Takes the line from the prefix on; the time field stands between the first
                    // two slashes, whatever the prefix's length.
                    string record = lineTime.Substring(firstIndex);
                    lineToken = record.Split(trims); //Parser didn't work with direct array str

                    string dateString = lineToken[1];
                    string[] dateDatas = dateString.Split(new char[] { ':' }, 2);

                    // ToString("d") and DateTime.Parse both use the current culture, so the start
                    // date is read back in the same format.
                    tempDateTime = DateTime.Parse(_startTime.ToString("d") + " " + dateDatas[1]);
                    tempDateTime = tempDateTime.AddDays(Convert.ToInt32(dateDatas[0]));
                }
            }
            catch (Exception e)
            {
                throw e;
            }

            return tempDateTime;
        }

        /// <summary>
        /// input time
        /// output position
        /// 
        /// Binary search is used
        /// </summary>
        public long SearchTimeInFile(DateTime requestedTime)
        {
            /*
             *  seek position
             *    0 ~ MaxLength
             *  search tag
             *    requestedTime
             *  while (Not found)
             *  {
             *      get middle of seek position
             *      read pos position's time
             *      if (tar < time)
             *          search left
             *      else
             *          search right
             *  }
             */
            using (FileStream fs = new FileStream(_filePath, FileMode.Open,
                FileAccess.Read, FileShare.ReadWrite, 1024, FileOptions.RandomAccess))
            {
                // Uses its own stream, opened with FileShare.ReadWrite, separate from
                // FileAdapter's reader, and returns a byte offset that FileAdapter assigns to that
                // reader's stream position.
                long maxLen = fs.Length;
                long startIndex = 0;
                long targetPosition;

                SearchTargetTime(fs, startIndex, maxLen, (maxLen - startIndex) / 2, requestedTime, out targetPosition);
                return targetPosition;
            }
        }

        /// <summary>
        /// Takes the date from a StartDateStamp= line and the time from a record line. The scan
        /// stops on the first line after which both are known; until then later matches overwrite
        /// earlier ones, so a date line that follows record lines pairs with the last record before
        /// it. A missing part yields the default DateTime through MakeDateTime.
        /// </summary>
        private static DateTime GetStartTime(string filePath)
        {
            /// <summary>
            /// File date format
            /// ##EPOS TYPE : TETRA##
            /// >Info~~~~~SW Version~~~~Structure Version~~DateTimeStamp~~
            ///  BST-313     5.1.6              2.0            2008-04-03
            /// >SILSTR_DateStamp=2008-04-03 
            /// StartDateStamp=2008-04-03 => that's why the first "StartDateStamp" 
            /// should be parsed to get startDate
            /// And also it makes times and millisecs user readable
            /// </summary>
            bool getDateFlag = false;
            bool getTimeFlag = false;

            string startDate = string.Empty;
            string startTime = string.Empty;

            using (StreamReader stream = new StreamReader(filePath))
            {
                stream.BaseStream.Seek(0, SeekOrigin.Begin);
                string line;

                while (!stream.EndOfStream)
                {
                    line = stream.ReadLine();

                    if (line.Contains("StartDateStamp"))
                    {
                        string[] lineToken = line.Split('=');
                        string datePattern = @"\d{4}-\d{2}-\d{2}";

                        if (Regex.IsMatch(lineToken[1], datePattern))
                        {
                            getDateFlag = true;
                            startDate = lineToken[1];
                        }
                    }

                    if (line.Contains("RCV/") || line.Contains("NOISE/") || line.Contains("SND/"))
                    {
                        string[] lineToken = line.Split('/');
                        string timePattern = @"\d{2}:\d{2}:\d{2}.\d{2}";

                        // The pattern is not anchored, so it also matches inside the four-part
                        // "dd:hh:mm:ss.ff" field.
                        if (Regex.IsMatch(lineToken[1], timePattern))
                        {
                            getTimeFlag = true;
                            startTime = lineToken[1];
                        }
                    }

                    if (getTimeFlag && getDateFlag)
                    {
                        break;
                    }
                }
            }

            return MakeDateTime(startDate, startTime);
        }

        /// <summary>
        /// The end date is the start date; the day count in the last record's time field carries
        /// the end onto later days.
        /// </summary>
        private static DateTime GetEndTime(string filePath)
        {
            string endDate = string.Empty;
            string endTime = string.Empty;

            using (StreamReader reader = new StreamReader(filePath))
            {
                reader.BaseStream.Seek(0, SeekOrigin.Begin);

                while (!reader.EndOfStream)
                {
                    string line = reader.ReadLine();

                    if (line.Contains("StartDateStamp"))
                    {
                        string[] lineToken = line.Split('=');
                        string datePattern = @"\d{4}-\d{2}-\d{2}";

                        if (Regex.IsMatch(lineToken[1], datePattern))
                        {
                            endDate = lineToken[1];
                            break;
                        }
                    }
                }
            }

            string lastLine;

            using (StreamReader stream = new StreamReader(filePath))
            {
                // search last time stamp
                long cutEnd = stream.BaseStream.Length;
                lastLine = ReadLastLine(stream, cutEnd);
            }

            // ReadLastLine only returns RCV or NOISE lines; an empty result leaves endTime empty,
            // and MakeDateTime then gives the default DateTime.
            if (lastLine.Contains("RCV/") || lastLine.Contains("NOISE/") || lastLine.Contains("SND/"))
            {
                string[] lineToken = lastLine.Split('/');
                string timePattern = @"\d{2}:\d{2}:\d{2}.\d{2}";

                if (Regex.IsMatch(lineToken[1], timePattern))
                {
                    endTime = lineToken[1];
                }
            }

            return MakeDateTime(endDate, endTime);
        }

        /// <summary>
        /// Needs a yyyy-mm-dd date and a four-part time; a date D with "02:08:15:00.25" gives
        /// 08:15:00.25 on D plus two days. A mismatch or parse failure returns the default DateTime
        /// instead of throwing.
        /// </summary>
        private static DateTime MakeDateTime(string aDate, string aTime)
        {
            string datePattern = @"\d{4}-\d{2}-\d{2}";
            string timePattern = @"\d{2}:\d{2}:\d{2}:\d{2}.\d{2}";
            var result = new DateTime();

            if (!Regex.IsMatch(aDate, datePattern) || !Regex.IsMatch(aTime, timePattern))
                return result;

            try
            {
                string[] dateDatas = aTime.Split(new char[] { ':' }, 2);

                result = DateTime.Parse(aDate + " " + dateDatas[1]);
                result = result.AddDays(Convert.ToInt32(dateDatas[0]));
            }
            catch (Exception)
            {
            }

            return result;
        }

        /// <summary>
        /// The first line starting with RCV decides: correctly framed data means not encrypted,
        /// anything else means encrypted. A RCV line with fewer than two slashes makes message[2]
        /// throw out of the constructor.
        /// </summary>
        private static bool VerifyEncryptFile(string fileName)
        {
            bool returnValue = false;

            using (StreamReader reader = new StreamReader(fileName))
            {
                while (!reader.EndOfStream)
                {
                    string packet = reader.ReadLine();
                    int firstIndex = packet.IndexOf("RCV");

                    if (firstIndex == 0)
                    {
                        string[] message = packet.Split(new char[] { '/' }, 3);

                        if (CheckValidPacket(message[2]))
                        {
                            returnValue = false;
                            break;
                        }
                        else
                        {
                            returnValue = true;
                            break;
                        }
                    }
                }
            }

            return returnValue;
        }

        /// <summary>
        /// Walks back one byte at a time, inserting each byte at the front of the current line. At
        /// each '\n' it returns the collected text if it starts with RCV or NOISE; otherwise it
        /// recurses from that newline with an empty line. For a file ending "RCV/...\r\n", the
        /// first byte back is '\n' with nothing collected, so it recurses and then returns
        /// "RCV/...\r". Returns an empty string when no such line is found.
        /// </summary>
        private static string ReadLastLine(StreamReader stream, long endCutPosition)
        {
            byte[] back = new byte[1];
            stream.BaseStream.Seek(endCutPosition, SeekOrigin.Begin);
            string lastLine = "";

            for (long index = 1; index < endCutPosition; index++)
            {
                stream.BaseStream.Seek(-1, SeekOrigin.Current);
                long nowPosition = stream.BaseStream.Position;

                stream.BaseStream.Read(back, 0, back.Length);
                // Reading moved the stream one byte forward; seeking back leaves it on the byte
                // just read, ready for the next step back.
                stream.BaseStream.Seek(-1, SeekOrigin.Current);

                if (stream.CurrentEncoding.GetString(back) == "\n")
                {
                    if (lastLine.IndexOf("RCV") == 0 || lastLine.IndexOf("NOISE") == 0)
                    {
                        return lastLine;
                    }
                    return ReadLastLine(stream, nowPosition);            // recursion call  
                }

                lastLine = lastLine.Insert(0, stream.CurrentEncoding.GetString(back));
            }

            return "";
        }

        /// <summary>
        /// "/3200AB34\r\n" trims to "3200AB34", where "32" is at 0 and the last "34" at 6 = 8 - 2,
        /// so it passes; an empty string fails because "32" is not found.
        /// </summary>
        public static bool CheckValidPacket(String packet)
        {
            char[] trimparam = { '\r', '\n', ' ', '\t', '/' };
            string tempPacket = packet.TrimEnd(trimparam);
            tempPacket = tempPacket.TrimStart(trimparam);

            int pduHead = tempPacket.IndexOf("32");
            int pduTail = tempPacket.LastIndexOf("34");

            if (pduHead == 0 && pduTail == tempPacket.Length - 2)
            {
                return true;
            }
            else
            {
                return false;
            }
        }

        /// <summary>
        /// Returns the time of the hopCount-th RCV or NOISE line in the window (0 for the first, 1
        /// for the second), or DateTime.MinValue when there is none; SND lines are not counted.
        /// </summary>
        private DateTime FindNextPacketTime(FileStream stream, long currentPosition, long endPosition, int hopCount)
        {
            // Only 1000 bytes are read, so a record beyond that window, or cut at its edge, counts
            // as not found. The first line is usually cut off, and lines are split on CRLF only.
            byte[] readByte = new byte[1000];
            stream.Position = currentPosition;

            int length = stream.Read(readByte, 0, readByte.Length);
            string window = System.Text.Encoding.UTF8.GetString(readByte);

            // A full read usually ends mid-line, so text after the last '\n' is dropped; a shorter
            // read near the file's end keeps everything.
            if (length == readByte.Length)
            {
                window = window.Substring(0, window.LastIndexOf('\n') + 1);
            }

            string[] stringSeparators = new string[] { "\r\n" };
            string[] packets = window.Split(stringSeparators, StringSplitOptions.RemoveEmptyEntries);

            int count = 0;

            foreach (string packet in packets)
            {
                if (packet.Contains("RCV") || packet.Contains("NOISE"))
                {
                    if (count == hopCount)
                    {
                        return this.GetLineTime(packet);
                    }

                    count++;
                }
            }

            return DateTime.MinValue;
        }

        /// <summary>
        /// Always returns 0; the answer is the out value. Each call probes the window at
        /// currentPosition and halves the byte range [startPosition, endPosition). In a 10000-byte
        /// file the first probe is at 5000. A record there later than the request moves the search
        /// to 2500 in [0, 5000). A record at or before the request, whose next record is not later,
        /// moves it to 7500 in [5000, 10000). A window holding only one record counts as not later
        /// and goes right.
        /// </summary>
        private int SearchTargetTime(FileStream stream, long startPosition, long endPosition, long currentPosition,
            DateTime requestedTime, out long targetPosition)
        {
            DateTime currentTime = this.FindNextPacketTime(stream, currentPosition, endPosition, 0);

            // finished search
            if (currentTime == DateTime.MinValue)
            {
                // Ending at the file length puts FileAdapter's reader at end of stream, so its
                // next read gives EOF.
                targetPosition = stream.Length;
                return 0;
            }

            // go to left; a time before the first record gives the file start
            if (currentTime > requestedTime)
            {
                if (currentPosition == startPosition)
                {
                    targetPosition = startPosition;
                    return 0;
                }

                return this.SearchTargetTime(stream, startPosition, currentPosition,
                    startPosition + (currentPosition - startPosition) / 2,
                    requestedTime, out targetPosition);
            }

            // go to right
            DateTime nextTime = this.FindNextPacketTime(stream, currentPosition, endPosition, 1);

            // find target
            if (nextTime > requestedTime)
            {
                // The offset is the probe's window start, usually mid-line; FileAdapter.ReadLine
                // skips such a partial line unless it still starts with RCV or NOISE.
                targetPosition = currentPosition;
                return 0;
            }

            // search target
            return this.SearchTargetTime(stream, currentPosition, endPosition,
                currentPosition + (endPosition - currentPosition) / 2, requestedTime, out targetPosition);
        }
    }
}

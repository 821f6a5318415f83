using System;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using TalbeNia.Shared;
using Xunit;

// The tests share WinForms message loops, the parser's static tables and the working folder.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace TalbeNia.Tests
{
    /// <summary>
    /// Test source: hands the bytes it is given to its listeners at once.
    /// </summary>
    class BytesAdapter : Adapter
    {
        public static readonly DateTime Time = new DateTime(2026, 12, 14, 10, 0, 0);

        public void Send(params byte[] data)
        {
            OnDataReceived(new BytesReceiveEventArgs(data, Time));
        }

        public override bool Open() { return true; }
        public override void Close() { }
        public override void Dispose(bool manage) { }
        protected override void _backgroundWorker_DoWork(object sender, DoWorkEventArgs e) { }
        protected override void _backgroundWorker_ProgressChanged(object sender, ProgressChangedEventArgs e) { }
    }

    static class Support
    {
        /// <summary>
        /// 32 SA DA CMD d0..d7 CHK 34, CHK the XOR of SA to d7
        /// </summary>
        public static byte[] Packet(byte sender, byte mode, params byte[] data)
        {
            return Frame(new byte[] { sender, 0x64, mode }.Concat(data).Concat(new byte[8 - data.Length]).ToArray());
        }

        /// <summary>
        /// 32 body CHK 34, CHK the XOR of the body
        /// </summary>
        public static byte[] Frame(byte[] body)
        {
            return new byte[] { 0x32 }.Concat(body).Concat(new[] { body.Aggregate((a, b) => (byte)(a ^ b)), (byte)0x34 }).ToArray();
        }

        public static string Hex(byte[] bytes)
        {
            return ByteUtility.ToString(bytes, bytes.Length, " ");
        }

        /// <summary>
        /// A record file: the StartDateStamp line, then the given lines, with CRLF ends.
        /// </summary>
        public static string WriteRecord(params string[] lines)
        {
            string path = Path.GetTempFileName();
            File.WriteAllText(path, "StartDateStamp=2026-12-14\r\n" + string.Join("\r\n", lines) + "\r\n");
            return path;
        }

        /// <summary>
        /// The encryption that CryptoAES undoes: IV, then AES-256-CBC of the data under SHA-256 of the key.
        /// </summary>
        public static byte[] Encrypt(byte[] plain, string key)
        {
            using (SHA256 sha = SHA256.Create())
            using (Aes aes = Aes.Create())
            using (ICryptoTransform encryptor = aes.CreateEncryptor(sha.ComputeHash(Encoding.UTF8.GetBytes(key)), aes.IV))
            {
                return aes.IV.Concat(encryptor.TransformFinalBlock(plain, 0, plain.Length)).ToArray();
            }
        }

        /// <summary>
        /// Whether nothing holds the file open any more.
        /// </summary>
        public static bool Released(string path)
        {
            try
            {
                File.Open(path, FileMode.Open, FileAccess.ReadWrite, FileShare.None).Dispose();
                return true;
            }
            catch (IOException)
            {
                return false;
            }
        }

        /// <summary>
        /// Background workers report on this thread, as in the program's message loop.
        /// </summary>
        public static void UseMessageLoop()
        {
            SynchronizationContext.SetSynchronizationContext(new WindowsFormsSynchronizationContext());
        }

        public static void Until(Func<bool> done)
        {
            DateTime end = DateTime.Now.AddSeconds(10);

            while (!done() && DateTime.Now < end)
            {
                Application.DoEvents();
                Thread.Sleep(5);
            }

            // what was posted before the condition came true
            Application.DoEvents();
            Assert.True(done());
        }

        /// <summary>
        /// The parser reads its schema beside the program, which under dotnet test is the test host.
        /// </summary>
        public static void PlaceSchemaBesideHost()
        {
            string target = Path.Combine(Application.StartupPath, "Projects", "RuleScript", "AirKitRuleSchema.xsd");
            Directory.CreateDirectory(Path.GetDirectoryName(target));
            File.Copy(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Projects", "RuleScript", "AirKitRuleSchema.xsd"), target, true);
        }
    }
}

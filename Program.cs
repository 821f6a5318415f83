/*
 * Starts the viewer. It picks a byte source from the second argument and cuts that source's bytes
 * into packets. The packets are decoded with the rule file named in the first argument, and the
 * decoded values are shown in the result dialog until it closes. The parser and the report service
 * are wired before the source opens, so no packet arrives before its listeners are attached.
 */
using System;
using System.Windows.Forms;
using TalbeNia.Communicator;
using TalbeNia.Controller;
using TalbeNia.Service;
using TalbeNia.Shared;

namespace TalbeNia
{
    static class Program
    {
        /// <summary>
        /// TalbeNia.exe &lt;rule file&gt; &lt;record file | COMn | raw | snet&gt;
        /// </summary>
        [STAThread]
        static void Main(string[] args)
        {
            if (args.Length < 2)
            {
                MessageBox.Show("Usage: TalbeNia.exe <rule file> <record file | COMn | raw | snet>", "TalbeNia");
                return;
            }

            string source = args[1];
            Adapter adapter = null;
            FileCommunicator communicator = null;
            PacketTokenizer tokenizer;

            if (source == "raw")
            {
                adapter = new RawFileAdapter(9600, 0);
            }
            else if (source == "snet")
            {
                adapter = new Snet1PlusFileAdapter(9600, 0);
            }
            else if (source.StartsWith("COM"))
            {
                // The digits after COM are the port number; int.Parse throws on an argument such
                // as COMX.
                adapter = new SerialAdapter(9600, int.Parse(source.Substring(3)));
            }
            else
            {
                communicator = new FileCommunicator(source, new UserInfo());
                // Any other argument is taken as a record file, and the communicator closes itself
                // once replay reaches the file's end.
                communicator.ReplayEndReached += delegate { communicator.Close(); };
            }

            if (adapter != null)
            {
                tokenizer = new PacketTokenizer(Adapter.MAX_BUFFER_SIZE);
                tokenizer.Initialize(adapter);
            }
            else
            {
                // The communicator's own tokenizer is joined to its adapter only when Open runs,
                // further below.
                tokenizer = communicator.Tokenizer;
            }

            ProtocolParser parser = new ProtocolParser();
            parser.Initialize(args[0], tokenizer);
            parser.EntityReceived += ServiceManager.ReportDataService.ProtocolParser_EntityReceived;

            TestRunResultController controller = new TestRunResultController();
            controller.ToggleShow(true);
            // OpenForms lists only shown forms, so the controller's call above must have opened
            // one. That form's closing ends the message loop.
            Form dialog = Application.OpenForms[0];

            if (!(communicator != null ? communicator.Open() : adapter.Open()))
            {
                MessageBox.Show("Cannot open " + source, "TalbeNia");
                return;
            }

            Application.Run(new ApplicationContext(dialog));

            if (communicator != null)
            {
                communicator.Close();
            }
            else
            {
                adapter.Close();
            }
        }
    }
}

using System;
using System.Data;
using TalbeNia.Shared;

namespace TalbeNia.Service
{
    public class DeviceAddedEventArgs : EventArgs
    {
        public int Address { get; private set; }

        public DeviceAddedEventArgs(int address)
        {
            Address = address;
        }
    }

    public class TestRunResultDataSet : DataSet
    {
        /// <summary>
        /// one row per inspect factor, one column per device address
        /// </summary>
        public DataTable TestRunResultTable { get; private set; }

        public TestRunResultDataSet()
        {
            TestRunResultTable = Tables.Add("TestRunResult");
            TestRunResultTable.PrimaryKey = new[] { TestRunResultTable.Columns.Add("InspectFactor") };
        }
    }

    /// <summary>
    /// Collects the decoded values into the test-run result table.
    /// </summary>
    public class ReportDataService
    {
        public event EventHandler TestRunResultDataTableUpdated;
        public event EventHandler<DeviceAddedEventArgs> DeviceAdded;

        private TestRunResultDataSet _testRunResultDataSet = new TestRunResultDataSet();

        public TestRunResultDataSet TestRunResultDataSet
        {
            get { return _testRunResultDataSet; }
        }

        /// <summary>
        /// Puts a decoded value in the row of its name and the column of its sender; a new sender
        /// adds its column.
        /// </summary>
        public void ProtocolParser_EntityReceived(object sender, DataEntityEventArgs e)
        {
            DataTable table = _testRunResultDataSet.TestRunResultTable;
            DataEntity entity = e.DataEntity;
            string column = entity.SenderAddress.ToString();

            if (!table.Columns.Contains(column))
            {
                table.Columns.Add(column);

                if (DeviceAdded != null)
                {
                    DeviceAdded(this, new DeviceAddedEventArgs(entity.SenderAddress));
                }
            }

            DataRow row = table.Rows.Find(entity.Name) ?? table.Rows.Add(entity.Name);
            row[column] = entity.Data == null ? (object)DBNull.Value : entity.Data.ToString();

            if (TestRunResultDataTableUpdated != null)
            {
                TestRunResultDataTableUpdated(this, EventArgs.Empty);
            }
        }
    }
}

using System;
using System.Collections.Generic;
using System.Data;
using TalbeNia.Shared;

namespace TalbeNia.Service
{
    public class DeviceAddedEventArgs : EventArgs
    {
        private int _address;
        public int Address { get { return _address; } }

        public DeviceAddedEventArgs(int address)
        {
            _address = address;
        }
    }

    public class TestRunResultDataSet : DataSet
    {
        private DataTable _testRunResultTable;

        /// <summary>
        /// one row per inspect factor, one column per device address
        /// </summary>
        public DataTable TestRunResultTable { get { return _testRunResultTable; } }

        public TestRunResultDataSet()
        {
            _testRunResultTable = Tables.Add("TestRunResult");
            _testRunResultTable.Columns.Add("InspectFactor");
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

        /// <summary>
        /// the row of each inspect factor, by the value's ID and name together
        /// </summary>
        private Dictionary<string, DataRow> _rows = new Dictionary<string, DataRow>();

        public TestRunResultDataSet TestRunResultDataSet
        {
            get { return _testRunResultDataSet; }
        }

        /// <summary>
        /// Puts a decoded value in the row of its ID and name, which shows the name, and the column
        /// of its sender; a new sender adds its column.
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

            string key = entity.ID + "\n" + entity.Name;
            DataRow row;

            if (!_rows.TryGetValue(key, out row))
            {
                row = table.Rows.Add(entity.Name);
                _rows.Add(key, row);
            }

            row[column] = entity.Data == null ? (object)DBNull.Value : entity.Data.ToString();

            if (TestRunResultDataTableUpdated != null)
            {
                TestRunResultDataTableUpdated(this, EventArgs.Empty);
            }
        }
    }
}

using System.Collections.Generic;
using System.Data;
using System.Drawing;
using System.Windows.Forms;
using Infragistics.Win.UltraWinGrid;

namespace TalbeNia.View
{
    /// <summary>
    /// Test-run result dialog
    /// </summary>
    public class TestRunResultDialog : Form
    {
        public TestRunResultGrid _testRunResultGrid = new TestRunResultGrid();

        public TestRunResultDialog()
        {
            Text = "TalbeNia";
            ClientSize = new Size(640, 480);
            _testRunResultGrid.Dock = DockStyle.Fill;
            Controls.Add(_testRunResultGrid);
        }
    }

    /// <summary>
    /// Test-run result grid: one row per inspect factor, one column per device
    /// </summary>
    public class TestRunResultGrid : UserControl
    {
        public UltraGrid _ultraGrid = new UltraGrid();

        public TestRunResultGrid()
        {
            _ultraGrid.Dock = DockStyle.Fill;
            Controls.Add(_ultraGrid);
        }

        /// <summary>
        /// InspectFactor first, then the device columns in address order
        /// </summary>
        public void SortColumn()
        {
            List<int> addresses = new List<int>();

            foreach (DataColumn column in _ultraGrid.DataSource.Columns)
            {
                if (column.ColumnName != "InspectFactor")
                {
                    addresses.Add(int.Parse(column.ColumnName));
                }
            }

            addresses.Sort();
            _ultraGrid.DisplayLayout.Bands[0].Columns["InspectFactor"].Header.Position = 0;

            for (int i = 0; i < addresses.Count; i++)
            {
                _ultraGrid.DisplayLayout.Bands[0].Columns[addresses[i].ToString()].Header.Position = i + 1;
            }
        }

        /// <summary>
        /// fits the rows to their content
        /// </summary>
        public void AdjustRowDisplay()
        {
            _ultraGrid.AutoResizeRows(DataGridViewAutoSizeRowsMode.AllCells);
        }
    }
}

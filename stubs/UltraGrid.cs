// Stand-in for the commercial grid control Infragistics.Win.UltraWinGrid.UltraGrid, which no
// package registry serves: a DataGridView that shows its bound table as it changes, with the layout members the
// program calls (DisplayLayout.Bands[i].Columns[key].Header.Caption).
using System.Collections.Generic;
using System.Data;
using System.Windows.Forms;

namespace Infragistics.Win.UltraWinGrid
{
    public class UltraGrid : DataGridView
    {
        private DataTable _table;

        public UltraGridLayout DisplayLayout { get; private set; }

        public UltraGrid()
        {
            DisplayLayout = new UltraGridLayout(this);
            AllowUserToAddRows = false;
            ReadOnly = true;
        }

        /// <summary>
        /// The bound table: its columns and rows are copied into the grid as they change, so that
        /// captions and column order set on the grid stay.
        /// </summary>
        public new DataTable DataSource
        {
            get { return _table; }
            set
            {
                _table = value;

                foreach (DataColumn column in _table.Columns)
                {
                    Columns.Add(column.ColumnName, column.ColumnName);
                }

                foreach (DataRow row in _table.Rows)
                {
                    ShowRow(row);
                }

                _table.Columns.CollectionChanged += (sender, e) => Columns.Add(((DataColumn)e.Element).ColumnName, ((DataColumn)e.Element).ColumnName);
                _table.RowChanged += (sender, e) => ShowRow(e.Row);
            }
        }

        private void ShowRow(DataRow row)
        {
            int index = _table.Rows.IndexOf(row);

            if (index == Rows.Count)
            {
                Rows.Add();
            }

            foreach (DataColumn column in _table.Columns)
            {
                Rows[index].Cells[column.ColumnName].Value = row[column];
            }
        }
    }

    public class UltraGridLayout
    {
        /// <summary>
        /// the bound table is the one band
        /// </summary>
        public List<UltraGridBand> Bands { get; private set; }

        public UltraGridLayout(UltraGrid grid)
        {
            Bands = new List<UltraGridBand> { new UltraGridBand(grid) };
        }
    }

    public class UltraGridBand
    {
        public ColumnsCollection Columns { get; private set; }

        public UltraGridBand(UltraGrid grid)
        {
            Columns = new ColumnsCollection(grid);
        }
    }

    public class ColumnsCollection
    {
        private readonly UltraGrid _grid;

        public ColumnsCollection(UltraGrid grid)
        {
            _grid = grid;
        }

        public UltraGridColumn this[string key]
        {
            get { return new UltraGridColumn(_grid.Columns[key]); }
        }
    }

    public class UltraGridColumn
    {
        public ColumnHeader Header { get; private set; }

        public UltraGridColumn(DataGridViewColumn column)
        {
            Header = new ColumnHeader(column);
        }
    }

    public class ColumnHeader
    {
        private readonly DataGridViewColumn _column;

        public ColumnHeader(DataGridViewColumn column)
        {
            _column = column;
        }

        public string Caption
        {
            get { return _column.HeaderText; }
            set { _column.HeaderText = value; }
        }
    }
}

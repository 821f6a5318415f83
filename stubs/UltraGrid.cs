// Stand-in for the commercial grid control Infragistics.Win.UltraWinGrid.UltraGrid, which no
// package registry serves: a DataGridView that shows its bound table as it changes, with the
// layout members the program calls (DisplayLayout.Bands[i].Columns[key].Header.Caption and
// Header.Position), and its Text as a caption bar above the rows. It lays out its own columns,
// since Mono's DataGridView neither adds the columns of a bound table that grows nor moves
// columns by DisplayIndex reliably.
using System;
using System.Collections.Generic;
using System.Data;
using System.Drawing;
using System.Windows.Forms;

namespace Infragistics.Win.UltraWinGrid
{
    public class UltraGrid : DataGridView
    {
        private DataTable _table;
        private List<string> _order = new List<string>();
        private Dictionary<string, string> _captions = new Dictionary<string, string>();
        private Label _caption = new Label();

        public UltraGridLayout DisplayLayout { get; private set; }

        public UltraGrid()
        {
            DisplayLayout = new UltraGridLayout(this);
            AllowUserToAddRows = false;
            ReadOnly = true;
            _caption.Dock = DockStyle.Top;
            _caption.TextAlign = ContentAlignment.MiddleCenter;
            _caption.BackColor = SystemColors.ActiveCaption;
            _caption.ForeColor = SystemColors.ActiveCaptionText;
        }

        protected override void OnTextChanged(EventArgs e)
        {
            base.OnTextChanged(e);
            _caption.Text = Text;
        }

        /// <summary>
        /// The caption bar goes above the grid in its parent, since a DataGridView draws over
        /// its whole area.
        /// </summary>
        protected override void OnParentChanged(EventArgs e)
        {
            base.OnParentChanged(e);

            if (Parent != null)
            {
                Parent.Controls.Add(_caption);
            }
        }

        /// <summary>
        /// The bound table: its columns, in their shown order, and its rows are copied into the
        /// grid as they change.
        /// </summary>
        public new DataTable DataSource
        {
            get { return _table; }
            set
            {
                _table = value;

                foreach (DataColumn column in _table.Columns)
                {
                    _order.Add(column.ColumnName);
                }

                _table.Columns.CollectionChanged += (sender, e) =>
                {
                    _order.Add(((DataColumn)e.Element).ColumnName);
                    Rebuild();
                };
                _table.RowChanged += (sender, e) => ShowRow(e.Row);
                Rebuild();
            }
        }

        private string GetCaption(string key)
        {
            return _captions.ContainsKey(key) ? _captions[key] : key;
        }

        internal void SetCaption(string key, string caption)
        {
            _captions[key] = caption;
            Rebuild();
        }

        internal void SetPosition(string key, int position)
        {
            _order.Remove(key);
            _order.Insert(position, key);
            Rebuild();
        }

        private void Rebuild()
        {
            Rows.Clear();
            Columns.Clear();

            foreach (string key in _order)
            {
                Columns.Add(key, GetCaption(key));
            }

            foreach (DataRow row in _table.Rows)
            {
                ShowRow(row);
            }
        }

        private void ShowRow(DataRow row)
        {
            int index = _table.Rows.IndexOf(row);

            if (index == Rows.Count)
            {
                Rows.Add();
            }

            foreach (string key in _order)
            {
                Rows[index].Cells[key].Value = row[key];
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

        /// <summary>
        /// a column of the bound table; null before the bind
        /// </summary>
        public UltraGridColumn this[string key]
        {
            get { return _grid.DataSource != null && _grid.DataSource.Columns.Contains(key) ? new UltraGridColumn(_grid, key) : null; }
        }
    }

    public class UltraGridColumn
    {
        public ColumnHeader Header { get; private set; }

        public UltraGridColumn(UltraGrid grid, string key)
        {
            Header = new ColumnHeader(grid, key);
        }
    }

    public class ColumnHeader
    {
        private readonly UltraGrid _grid;
        private readonly string _key;

        public ColumnHeader(UltraGrid grid, string key)
        {
            _grid = grid;
            _key = key;
        }

        public string Caption
        {
            set { _grid.SetCaption(_key, value); }
        }

        /// <summary>
        /// place among the shown columns, from 0
        /// </summary>
        public int Position
        {
            set { _grid.SetPosition(_key, value); }
        }
    }
}

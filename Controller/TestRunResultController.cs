/*
 * Binds the report data service's test-run result table to the grid of a single result dialog, and
 * keeps that grid sorted and its rows adjusted as the service raises events. The constructor
 * subscribes to the table-update and device-added events, then creates the dialog and prepares its
 * grid. ToggleShow only shows or hides that same dialog instance.
 */
using System;

using TalbeNia.Controller;
using TalbeNia.Service;
using TalbeNia.Shared;
using TalbeNia.View;

namespace TalbeNia.Controller
{
    /// <summary>
    /// 検査瞳孔径結果の制御用クラス
    /// </summary>
    public class TestRunResultController
    {
        #region --------------------------------------- Variables ---
   
        /// <summary>検査設定/結果ダイアログ</summary>
        private TestRunResultDialog _dialog = null;
        #endregion

        #region --------------------------------------- Constructors ---
        /// <summary>
        /// コンストラクタ
        /// </summary>
        public TestRunResultController()
        {
            // 検査瞳孔径結果
            ServiceManager.ReportDataService.TestRunResultDataTableUpdated += new EventHandler(ReportDataService_UpdatedTestRunResultData);

            // デバイス接続
            ServiceManager.ReportDataService.DeviceAdded += new EventHandler<DeviceAddedEventArgs>(ReportDataService_DeviceAdded);

            // Created once here; ToggleShow and both event handlers all use this instance.
            _dialog = new TestRunResultDialog();
            // Binds the data source, then sorts and adjusts rows, so the grid is ready before the
            // dialog is first shown.
            SetDisplayGrid();
        }
        #endregion

        #region ------------------------------------------ Methods ---

        /// <summary>
        /// 表示切替
        /// </summary>
        /// <param name="bShow">表示・非表示</param>
        public void ToggleShow(bool bShow)
        {
            if (bShow)
            {
                _dialog.Show();
            }
            else
            {
                _dialog.Hide();
            }
        }
        #endregion

        #region --------------------------------- Event Handler ---
        /// <summary>
        /// デバイスが接続された際に呼び出されるアクション
        /// </summary>
        /// <param name="sender">イベントの発生インスタンス</param>
        /// <param name="e">デバイス接続イベントデータ</param>
        private void ReportDataService_DeviceAdded(object sender, DeviceAddedEventArgs e)
        {
            // Only addresses 200 through 203 inclusive re-sort the grid; for example 201 triggers
            // it and 204 does nothing.
            if (e.Address >= 200
                && e.Address <= 203)
            {
                // Same sort-then-adjust sequence that SetDisplayGrid uses at startup.
                _dialog._testRunResultGrid.SortColumn();
                _dialog._testRunResultGrid.AdjustRowDisplay();
            }
        }

        /// <summary>
        /// 検査瞳孔径結果データ更新イベント
        /// </summary>
        /// <param name="sender">Object</param>
        /// <param name="e">EventArgs</param>
        private void ReportDataService_UpdatedTestRunResultData(object sender, EventArgs e)
        {
            // Data updates only re-adjust the rows and do not re-sort them.
            _dialog._testRunResultGrid.AdjustRowDisplay();
        }
        #endregion

        /// <summary>
        /// 検査結果表示
        /// </summary>
        private void SetDisplayGrid()
        {
            _dialog._testRunResultGrid._ultraGrid.DataSource = ServiceManager.ReportDataService.TestRunResultDataSet.TestRunResultTable;

            // 見出し表示テキストを再設定
            _dialog._testRunResultGrid._ultraGrid.Text = LocalText.GetInstance().GetAppText("Idiom_Result");
            // The band 0 column "InspectFactor" is looked up after the DataSource is assigned,
            // because the grid's columns come from the bound table.
            _dialog._testRunResultGrid._ultraGrid.DisplayLayout.Bands[0].Columns["InspectFactor"].Header.Caption = LocalText.GetInstance().GetAppText("TestRun_InspectFactor");

            _dialog._testRunResultGrid.SortColumn();
            _dialog._testRunResultGrid.AdjustRowDisplay();
        }
    }
}

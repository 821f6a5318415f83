/*
 * Checks the test-run result view and the flicker timer. Values are pushed straight into the
 * report data service's entity handler, without the parser, and the assertions read the dialog's
 * grid: one row per value, one column per sender. The flicker test starts and stops the static
 * timer and checks the toggles it raised.
 */
using System.Collections.Generic;
using System.Linq;
using System.Windows.Forms;
using TalbeNia.Controller;
using TalbeNia.Service;
using TalbeNia.Shared;
using TalbeNia.View;
using Xunit;

namespace TalbeNia.Tests
{
    public class ResultViewTests
    {
        static void Feed(int sender, string name, object data, string id = null)
        {
            // Calls the handler directly, as the parser's EntityReceived event would, with only
            // sender, ID, name and data set.
            ServiceManager.ReportDataService.ProtocolParser_EntityReceived(null, new DataEntityEventArgs(new DataEntity { SenderAddress = sender, ID = id, Name = name, Data = data }));
        }

        [Fact]
        public void ResultsShowAsRowsAndDeviceColumns()
        {
            var controller = new TestRunResultController();
            controller.ToggleShow(true);
            // ToggleShow opens the dialog, found as the last open TestRunResultDialog, and the
            // test reads its inner grid.
            DataGridView grid = Application.OpenForms.OfType<TestRunResultDialog>().Last()._testRunResultGrid._ultraGrid;
            System.Func<string[]> shownColumns = () => grid.Columns.Cast<DataGridViewColumn>().OrderBy(c => c.DisplayIndex).Select(c => c.HeaderText).ToArray();

            Feed(17, "Room temperature", 23.0);
            Feed(16, "Room temperature", 25.5);
            Feed(16, "Operation mode", "Cool");
            // a value derived by a trigger keeps its source's name under its own ID
            Feed(16, "Supply temperature", 20, "SupplyTemp");
            Feed(16, "Supply temperature", 40, "SupplyTempDouble");
            // Columns first follow arrival order: sender 17 before 16, and two values sharing a
            // name stay separate rows because their IDs differ.
            Assert.Equal(new[] { "Inspect factor", "17", "16" }, shownColumns());
            Feed(200, "Outdoor temperature", 3.0);

            // Adding sender 200 puts the device columns in ascending order.
            Assert.Equal(new[] { "Inspect factor", "16", "17", "200" }, shownColumns());
            // Cells are looked up by column name, not header; 23.0 shows as 23 and senders without
            // a value leave empty cells.
            Assert.Equal(new[] { "Room temperature|25.5|23|", "Operation mode|Cool||", "Supply temperature|20||", "Supply temperature|40||", "Outdoor temperature|||3" },
                grid.Rows.Cast<DataGridViewRow>().Select(r => string.Join("|", new[] { "InspectFactor", "16", "17", "200" }.Select(c => r.Cells[c].Value))));
            controller.ToggleShow(false);
            Assert.False(grid.FindForm().Visible);
        }

        [Fact]
        public void FlickerTimerTogglesUntilStopped()
        {
            var toggles = new List<bool>();
            FlickerTimer.FlickerToggled += (s, e) => toggles.Add(e.Value);

            FlickerTimer.Start();
            Support.Until(() => toggles.Count == 2);
            FlickerTimer.Stop();
            // Waits and pumps pending messages, so any toggle raised after Stop would show up as a
            // third entry.
            System.Threading.Thread.Sleep(800);
            Application.DoEvents();

            Assert.Equal(new[] { true, false }, toggles);
        }
    }
}

/*
 * Opens the GoodSearch and WeightDisplayer forms under Mono Windows Forms and drives them through
 * their named controls. Forms are shown but no message loop runs, so Ui.PumpUntil processes
 * pending messages until a condition holds or 5 s pass. GoodSearchTests reads goods from a
 * TdsServer on port 14331, started by a class fixture that also sets Tools.ConnectionString before
 * any form exists. WeightDisplayerTests connects to a missing port and then changes the Scale
 * directly.
 */
using System;
using System.Threading;
using System.Windows.Forms;
using SqlServerStandIn;
using Xunit;

// Mono's Windows Forms keeps one X11 connection for the process: forms on two test threads at
// once can crash it.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace CydaLin.Tests
{
    static class Ui
    {
        public static T Find<T>(Form form, string name) where T : Control
        {
            // Searches child controls at every depth and takes the first match; a missing name
            // throws IndexOutOfRangeException rather than returning null.
            return (T)form.Controls.Find(name, true)[0];
        }

        public static void PumpUntil(Func<bool> condition)
        {
            // Returns silently on timeout, so callers assert the condition again afterwards.
            DateTime end = DateTime.Now.AddSeconds(5);
            while (!condition() && DateTime.Now < end)
            {
                Application.DoEvents();
                Thread.Sleep(10);
            }
        }
    }

    public sealed class SqlServerFixture : IDisposable
    {
        /// <summary>
        /// As an IClassFixture, one server is created for each test class using it and disposed
        /// after that class's tests.
        /// </summary>
        private readonly TdsServer server = new TdsServer(14331);

        public SqlServerFixture()
        {
            server.Start();
            // Set before any form reads it: a missing Provider.txt would stop on a message box.
            Tools.ConnectionString = "Server=127.0.0.1,14331;DataBase=Shop;Uid=sa;Pwd=shop";
        }

        public void Dispose()
        {
            server.Stop();
        }
    }

    public class GoodSearchTests : IClassFixture<SqlServerFixture>
    {
        [Fact]
        public void Search_ListsGoodsOnLoad_AndFiltersNarrowThem()
        {
            using (var search = new GoodSearch())
            {
                search.Show();
                var grid = Ui.Find<DataGridView>(search, "dgGoods");
                // The grid lists all 12 goods on load; the name filter leaves 2, with the EAN
                // column given its header text and Price hidden.
                Assert.Equal(12, grid.Rows.Count);

                Ui.Find<TextBox>(search, "txtName").Text = "برنج";
                Ui.Find<Button>(search, "btnStart").PerformClick();
                Assert.Equal(2, grid.Rows.Count);
                Assert.Equal("کد کالا", grid.Columns["Ean_Code"].HeaderText);
                Assert.False(grid.Columns["Price"].Visible);

                // With both the name and the code boxes filled, the search returns no row.
                Ui.Find<TextBox>(search, "txtEANCode").Text = "999";
                Ui.Find<Button>(search, "btnStart").PerformClick();
                Assert.Equal(0, grid.Rows.Count);
            }
        }

        [Fact]
        public void Ok_HandsBackTheSelectedRowsEanCode()
        {
            using (var search = new GoodSearch())
            {
                search.Show();
                var grid = Ui.Find<DataGridView>(search, "dgGoods");
                // The third row is made current; Ok hands back its EAN code and hides the form,
                // which can still be read.
                grid.CurrentCell = grid.Rows[2].Cells[0];
                Ui.Find<Button>(search, "btnOk").PerformClick();
                Assert.Equal("6260100300031", search.EanCode);
                Assert.False(search.Visible);
            }
        }
    }

    /// <summary>
    /// Under Mono the scale's port can't be opened, so the window is connected to a missing port
    /// (ConnectionFailed) and the test changes CurrentScale itself.
    /// </summary>
    public class WeightDisplayerTests
    {
        private static WeightDisplayer ConnectedToMissingPort()
        {
            var form = new WeightDisplayer();
            form.Show();
            Ui.Find<ComboBox>(form, "cmbPort").Text = "/dev/no-such-port";
            Ui.Find<Button>(form, "btnConnect").PerformClick();
            return form;
        }

        [Fact]
        public void ScaleChange_OnAnotherThread_IsShown()
        {
            using (var form = ConnectedToMissingPort())
            {
                var weight = Ui.Find<Label>(form, "lblWeight");
                var status = Ui.Find<Label>(form, "lblStatus");
                Assert.Equal("ConnectionFailed", status.Text);

                // The weight is set on a separate thread; the label changes only once pending
                // messages are pumped, so the form passes the change to its UI thread.
                var serial = new Thread(() => form.Manager.CurrentScale.Weight = 1.25);
                serial.Start();
                serial.Join();
                Ui.PumpUntil(() => weight.Text == "1.250");
                Assert.Equal("1.250", weight.Text);
                // Setting a weight also moves the shown status from ConnectionFailed to Online,
                // and the weight is shown with three decimals.
                Assert.Equal("Online", status.Text);
            }
        }

        [Fact]
        public void Tare_TakesTheManualTareBox_AndClearTareDropsIt()
        {
            using (var form = ConnectedToMissingPort())
            {
                var weight = Ui.Find<Label>(form, "lblWeight");
                Ui.Find<TextBox>(form, "txtManualTare").Text = "0.2";
                Ui.Find<Button>(form, "btnTare").PerformClick();
                // The 0.2 manual tare is taken at zero weight, so the label shows -0.200; clearing
                // the tare gives back 0.000.
                Assert.Equal("-0.200", weight.Text);

                Ui.Find<Button>(form, "btnClearTare").PerformClick();
                Assert.Equal("0.000", weight.Text);
            }
        }
    }
}

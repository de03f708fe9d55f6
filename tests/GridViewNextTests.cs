/*
 * Drives the example site over HTTP through Browser and checks what each GridViewNext grid and its
 * backing Table show afterwards. Each test starts a new Browser, so it gets its own session and
 * starts from the same rows: Fruits with apple|3 and pear|5, and Stock with rice|10 and tea|4.
 * Steps chain because each Browser call posts the page returned by the one before. The Report grid
 * lists Table's rows plus a "rows in Table|n" row, so it shows what was actually stored rather
 * than what the edited grid displays.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using Xunit;

namespace GridViewNext.Tests
{
    /// <summary>
    /// One test for each thing GridViewNext offers a page, through the example site served by
    /// fastcgi-mono-server4 behind nginx (tests/run.sh starts it), then the branches they rest on.
    /// </summary>
    public class GridViewNextTests
    {
        /// <summary>
        /// Pairs the edit row's text boxes, in page order, with the given values, so Typed(b,
        /// "Fruits", "kiwi", "1") gives (first box, "kiwi") and (second box, "1"). The count check
        /// fails the test if a different row or no row is in edit mode.
        /// </summary>
        private static (string, string)[] Typed(Browser browser, string grid, params string[] values)
        {
            string[] boxes = browser.EditBoxes(grid);
            Assert.Equal(values.Length, boxes.Length);
            (string, string)[] typed = new (string, string)[values.Length];
            for (int i = 0; i < values.Length; i++) { typed[i] = (boxes[i], values[i]); }
            return typed;
        }

        [Fact]
        public void Build_MakesTheDll()
        {
            string root = AppContext.BaseDirectory;
            // Climbs parent directories from the test output folder until it finds the one holding
            // src.
            while (!File.Exists(Path.Combine(root, "src", "GridViewNext.cs"))) { root = Path.GetDirectoryName(root); }
            // A new Guid in the name keeps each run's output apart.
            string output = Path.Combine(Path.GetTempPath(), "gridviewnext-build-" + Guid.NewGuid());
            Process build = Process.Start("dotnet", new[] { "build", Path.Combine(root, "src", "GridViewNext.csproj"), "-o", output });
            build.WaitForExit();
            Assert.Equal(0, build.ExitCode);
            Assert.True(File.Exists(Path.Combine(output, "GridViewNext.dll")));
            Directory.Delete(output, true);
        }

        [Fact]
        public void TitleTable_IsKeptInTheSession_AndChangedFromThePagesCode()
        {
            Browser b = new Browser();
            Assert.Equal(new[] { "apple|3", "pear|5" }, b.Rows("Fruits"));
            // The final empty postback renders the page again after the two button clicks, and the
            // assertions below read that page.
            b.Button("RemoveFirst").Button("AddBanana").Post();
            Assert.Equal(new[] { "pear|5", "banana|7" }, b.Rows("Fruits"));
            Assert.Equal(new[] { "pear|5", "banana|7", "rows in Table|2" }, b.Rows("Report"));
        }

        [Fact]
        public void Insert_RaisesRowInserting_KeepsWhatWasTyped_AndAddsABlankRowInEditMode()
        {
            // With row 0 in edit mode, Insert writes kiwi|1 over apple|3 and appends a blank row
            // that is now the one in edit mode.
            Browser b = new Browser().Click("Fruits", 0, "Edit");
            b.Insert(Typed(b, "Fruits", "kiwi", "1"));
            Assert.Equal("RowInserting", b.Message);
            Assert.Equal(new[] { "kiwi|1", "pear|5", "[]|[]" }, b.Rows("Fruits"));
        }

        [Fact]
        public void EditThenUpdate_WritesTheTypedValuesIntoTable()
        {
            Browser b = new Browser().Click("Fruits", 1, "Edit");
            // Rows shows a text box's value in brackets, so [pear]|[5] means row 1 is being
            // edited.
            Assert.Equal(new[] { "apple|3", "[pear]|[5]" }, b.Rows("Fruits"));
            b.Click("Fruits", 1, "Update", Typed(b, "Fruits", "changed", "99"));
            Assert.Equal(new[] { "apple|3", "changed|99" }, b.Rows("Fruits"));
            Assert.Equal(new[] { "apple|3", "changed|99", "rows in Table|2" }, b.Rows("Report"));
        }

        [Fact]
        public void Cancel_DropsWhatWasTyped_AndRemovesTheRowThatInsertAdded()
        {
            Browser b = new Browser().Click("Fruits", 1, "Edit");
            b.Click("Fruits", 1, "Cancel", Typed(b, "Fruits", "changed", "99"));
            Assert.Equal(new[] { "apple|3", "pear|5" }, b.Rows("Fruits"));
            // Insert appends a blank row at index 2, and cancelling that row removes it again.
            b.Insert().Click("Fruits", 2, "Cancel");
            Assert.Equal(new[] { "apple|3", "pear|5" }, b.Rows("Fruits"));
        }

        [Fact]
        public void Cancel_AfterInsertThenEdit_KeepsTheEditedRow()
        {
            Browser b = new Browser().Insert().Click("Fruits", 0, "Edit").Click("Fruits", 0, "Cancel");
            // Moving edit mode away from the inserted row keeps that row, and its empty cells read
            // as "|".
            Assert.Equal(new[] { "apple|3", "pear|5", "|" }, b.Rows("Fruits"));
        }

        [Fact]
        public void Delete_RemovesTheRowFromTable()
        {
            Browser b = new Browser().Click("Fruits", 0, "Delete");
            Assert.Equal(new[] { "pear|5", "rows in Table|1" }, b.Rows("Report"));
        }

        [Fact]
        public void AutoInsert_ShowsABlankRowInEditMode_WhenTheGridHasNoRows()
        {
            // Two deletes empty Stock, and the grid then shows a blank row in edit mode by itself.
            Browser b = new Browser().Click("Stock", 0, "Delete").Click("Stock", 0, "Delete");
            Assert.Equal(new[] { "[]|[]" }, b.Rows("Stock"));
        }

        [Fact]
        public void DataSourceNextId_CopiesTheRowsOnce_ThenEditsThemAsItsOwn()
        {
            Browser b = new Browser();
            Assert.Equal(new[] { "rice|10", "tea|4" }, b.Rows("Stock"));
            b.Click("Stock", 1, "Edit");
            b.Click("Stock", 1, "Update", Typed(b, "Stock", "green tea", "8")).Post();
            Assert.Equal(new[] { "rice|10", "green tea|8" }, b.Rows("Stock"));
            // Shelf still shows the original values, so the update stayed in Stock's own copy.
            Assert.Equal(new[] { "1|rice|10|A1", "2|tea|4|B2" }, b.Rows("Shelf", 4));
        }

        [Fact]
        public void StopRenewAction_FromThePagesHandlers_StopsTheGridsOwnAction()
        {
            // Post sends Locked only when typed or checked on the page, so this ticks it. The
            // message comes from the last click, Insert.
            Browser b = new Browser().Post("", "", ("Locked", "on")).Click("Fruits", 0, "Edit").Click("Fruits", 0, "Delete").Insert();
            Assert.Equal("Locked: EventArgs", b.Message);
            Assert.Equal(new[] { "apple|3", "pear|5" }, b.Rows("Fruits"));
            // A null value removes Locked from the form, which unticks the box.
            b.Post("", "", ("Locked", null)).Insert();
            b.Click("Fruits", 2, "Update", Typed(b, "Fruits", "kiwi", "1").Append(("Locked", "on")).ToArray());
            Assert.Equal(new[] { "apple|3", "pear|5", "[kiwi]|[1]" }, b.Rows("Fruits"));
            // Table holds the inserted row still blank, so the stopped update stored nothing.
            Assert.Equal(new[] { "apple|3", "pear|5", "|", "rows in Table|3" }, b.Rows("Report"));
            // Locked stays ticked because Post resends checked boxes from the returned page.
            b.Click("Fruits", 2, "Cancel");
            Assert.Equal("Locked: GridViewCancelEditEventArgs", b.Message);
            Assert.Equal(new[] { "apple|3", "pear|5", "rows in Table|2" }, b.Rows("Report"));
        }

        [Fact]
        public void PlainGridView_WithDataSourceId_OrWithoutTableTitle()
        {
            Browser b = new Browser();
            Assert.Equal(new[] { "1|rice|10|A1", "2|tea|4|B2" }, b.Rows("Shelf", 4));
            Assert.Equal(new[] { "apple|3", "pear|5", "rows in Table|2" }, b.Rows("Report"));
        }

        [Fact]
        public void Values_GoIntoTableAsTyped_AndStaySo()
        {
            Browser b = new Browser().Insert();
            // The ampersand and the empty count check that values are stored without encoding or
            // defaults.
            b.Click("Fruits", 2, "Update", Typed(b, "Fruits", "a&b", ""));
            // Update is posted without typing, so row 0's boxes go back with their rendered
            // values.
            b.Click("Fruits", 0, "Edit").Click("Fruits", 0, "Update").Insert().Click("Fruits", 1, "Delete");
            Assert.Equal("a&b|", b.Rows("Fruits")[1]);
            Assert.Equal(new[] { "apple|3", "a&b|", "|", "rows in Table|3" }, b.Rows("Report"));
        }
    }
}

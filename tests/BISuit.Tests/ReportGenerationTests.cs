/*
 * Tests the ReportGeneration task. NewGeneratorTask stores a generator with a raw data sheet
 * filled from a SQL script and a pivot sheet built on that data; some tests add a chart sheet.
 * Each test runs the task in a case, then opens the published workbook with EPPlus to check cells,
 * pivot fields and chart settings, or checks the status and log line an invalid setting produces.
 * The file copy tests also call NewGeneratorTask to get a report to copy.
 */
using System;
using System.IO;
using System.Linq;
using Newtonsoft.Json.Linq;
using OfficeOpenXml;
using OfficeOpenXml.Drawing.Chart;
using Xunit;
using static BISuit.Tests.TestPlatform;

namespace BISuit.Tests
{
    public class ReportGenerationTests
    {
        /// <summary>
        /// The union yields three rows: North pen 2, South pen 3, North ink 5. Under a header row,
        /// the last Qty (5) sits at row 4, column 3.
        /// </summary>
        private const string RawScript = "SELECT 'North' AS Region, 'pen' AS Item, 2 AS Qty UNION ALL SELECT 'South', 'pen', 3 UNION ALL SELECT 'North', 'ink', 5";

        internal static string NewGeneratorTask(string suffix, string rawScript = RawScript, string valueFields = "Sum of [Qty]")
        {
            // Resets the platform configuration to a single row that points generated files at
            // /tmp/bisuit-reports.
            Exec("DELETE FROM PLT_PlatformConfigure");
            Exec("INSERT INTO PLT_PlatformConfigure (ConfigID, FolderForGenerator) VALUES ('P1', '/tmp/bisuit-reports')");
            string taskID = NewTask("ReportGeneration", null, null, "DB_PLATFORM");
            // The braces are doubled here, while the PreScriptOnDst value passed as an argument in
            // the first test uses single braces, so the stored template carries the {@Region}
            // placeholder. With Region=All it yields 'Sales All.xlsx'.
            Exec("INSERT INTO PKG_TaskGenerator VALUES ({0}, {1}, 'Sales {{@Region}}', {2})", NewID("G"), taskID, suffix);
            Exec("INSERT INTO PKG_TaskGeneratorSheets (SheetID, TaskID, SheetIndex, SheetCategory, SheetName, DataSourceSQLScript) VALUES ({0}, {1}, 1, 'RawData', 'Data', {2})",
                NewID("SH"), taskID, rawScript);
            // The pivot reads sheet [Data], groups rows by [Item] and columns by [Region], and
            // takes the value setting. The error test shows the field must be written as 'Sum of
            // [name]'.
            Exec("INSERT INTO PKG_TaskGeneratorSheets (SheetID, TaskID, SheetIndex, SheetCategory, SheetName, DataSourceObjectName, DataObjectName, PivotRowFields, PivotColumnFields, PivotValueFields) " +
                "VALUES ({0}, {1}, 2, 'Pivot', 'Pivot', '[Data]', 'QtyPivot', '[Item]', '[Region]', {2})", NewID("SH"), taskID, valueFields);
            return taskID;
        }

        [Fact]
        public void GenerateReport_WritesDataPivotAndChartSheets_AndPublishesTheFile()
        {
            string taskID = NewGeneratorTask(".xlsx");
            // The chart names its source as sheet and pivot, '[Pivot],[QtyPivot]', and sets its
            // type, title and size in the same row.
            Exec("INSERT INTO PKG_TaskGeneratorSheets (SheetID, TaskID, SheetIndex, SheetCategory, SheetName, DataSourceObjectName, DataObjectName, DataObjectType, ChartTitle, DataObjectWidth, DataObjectHeight) " +
                "VALUES ({0}, {1}, 3, 'Chart', 'Chart', '[Pivot],[QtyPivot]', 'QtyChart', 'BarClustered', 'Qty by item', 500, 300)", NewID("SH"), taskID);
            string caseID = NewID("C");
            string execTaskID = NewCase(caseID, taskID)[0];
            // PreTable is a fresh table name per case. The pre-script creates a table with that
            // name, and the count check below shows the placeholder was resolved and the script
            // ran.
            Exec("INSERT INTO EXEC_CaseParameter VALUES ({0}, 'Region', 'All'), ({0}, 'PreTable', {1})", caseID, NewID("pre_"));
            Exec("UPDATE PKG_TaskConfigure SET PreScriptOnDst = {0} WHERE TaskID = {1}", "CREATE TABLE {@PreTable} (id INT)", taskID);

            Invoke("ReportGeneration", caseID, execTaskID, taskID);

            Assert.Equal("ReportGenerationSuccessful", Status(execTaskID));
            Assert.Equal(1, Convert.ToInt32(Scalar("SELECT COUNT(*) FROM information_schema.TABLES WHERE TABLE_NAME = (SELECT ParamValue FROM EXEC_CaseParameter WHERE ExecCaseID = {0} AND ParamName = 'PreTable')", caseID)));
            // ExecResults holds JSON that includes the produced file name.
            JObject results = JObject.Parse(Convert.ToString(Scalar("SELECT ExecResults FROM EXEC_Task WHERE ExecTaskID = {0}", execTaskID)));
            Assert.Equal("Sales All.xlsx", (string)results["FileName"]);
            string fileName = string.Empty;
            // PickUpGeneratorFile returns the stored workbook bytes for this task and case, and
            // sets fileName by reference.
            byte[] content = new PrilaNor.BISuit.BizLogic.ServiceManagement.clsServiceBasicDataOpr().PickUpGeneratorFile(taskID, caseID, ref fileName);
            using (ExcelPackage package = new ExcelPackage(new MemoryStream(content)))
            {
                ExcelWorksheet data = package.Workbook.Worksheets["Data"];
                Assert.Equal("Region", data.Cells[1, 1].Value);
                Assert.Equal(5.0, Convert.ToDouble(data.Cells[4, 3].Value));
                var pivot = package.Workbook.Worksheets["Pivot"].PivotTables["QtyPivot"];
                Assert.Equal("Item", pivot.RowFields.Single().Name);
                Assert.Equal("Region", pivot.ColumnFields.Single().Name);
                // The bracketed setting 'Sum of [Qty]' becomes the data field name 'Sum of Qty'.
                Assert.Equal("Sum of Qty", pivot.DataFields.Single().Name);
                ExcelChart chart = package.Workbook.Worksheets["Chart"].Drawings["QtyChart"] as ExcelChart;
                Assert.Equal(eChartType.BarClustered, chart.ChartType);
                Assert.Equal("Qty by item", chart.Title.Text);
            }
        }

        /// <summary>
        /// Runs a generator task in a fresh case with Region=All. It returns the final status
        /// followed by every log line, so one Contains can check either.
        /// </summary>
        private static string[] Generate(string taskID)
        {
            string caseID = NewID("C");
            string execTaskID = NewCase(caseID, taskID)[0];
            Exec("INSERT INTO EXEC_CaseParameter VALUES ({0}, 'Region', 'All')", caseID);
            Invoke("ReportGeneration", caseID, execTaskID, taskID);
            return new[] { Status(execTaskID) }.Concat(Log(execTaskID)).ToArray();
        }

        [Fact]
        public void GenerateReport_SubQueryBatches_FillOneSheetUnderOneHeader()
        {
            // The pens come after ink even though ink has the largest Qty. That order fits each
            // batch of values after the marker being queried and sorted on its own, then appended
            // under the one header. 'cap' matches no row, and row 5 stays empty.
            string taskID = NewGeneratorTask(".xlsx", "SELECT Region, Item, Qty FROM (" + RawScript + ") t WHERE Item IN ((##SubQuery##)) ORDER BY Qty " +
                "##SubQuery[2,0]## SELECT 'ink' UNION ALL SELECT 'cap' UNION ALL SELECT 'pen'", "Count of [Qty]");
            string caseID = NewID("C");
            string execTaskID = NewCase(caseID, taskID)[0];
            Exec("INSERT INTO EXEC_CaseParameter VALUES ({0}, 'Region', 'All')", caseID);
            Invoke("ReportGeneration", caseID, execTaskID, taskID);
            Assert.Equal("ReportGenerationSuccessful", Status(execTaskID));
            string fileName = string.Empty;
            using (ExcelPackage package = new ExcelPackage(new MemoryStream(new PrilaNor.BISuit.BizLogic.ServiceManagement.clsServiceBasicDataOpr().PickUpGeneratorFile(taskID, caseID, ref fileName))))
            {
                ExcelWorksheet data = package.Workbook.Worksheets["Data"];
                Assert.Equal(new object[] { "Item", "ink", "pen", "pen", null }, Enumerable.Range(1, 5).Select(r => data.Cells[r, 2].Value).ToArray());
            }
        }

        [Fact]
        public void GenerateReport_ErrorBranches_EndHandlingFailed()
        {
            // The .xls suffix is refused before anything is generated.
            Assert.Contains("HandlingFailed: Current service only support to generate the .xlsx file.", Generate(NewGeneratorTask(".xls")));

            // A value field given as plain 'Qty', not 'Sum of [Qty]', ends the task in
            // HandlingFailed.
            string[] result = Generate(NewGeneratorTask(".xlsx", RawScript, "Qty"));
            Assert.Equal("HandlingFailed", result[0]);
            Assert.Contains("HandlingFailed: Value field setting format is incorrect, please follow this kind of format: Sum of [your field name]", result);

            string taskID = NewGeneratorTask(".xlsx");
            // A chart row without DataObjectType fails for having no chart type.
            Exec("INSERT INTO PKG_TaskGeneratorSheets (SheetID, TaskID, SheetIndex, SheetCategory, SheetName, DataSourceObjectName, DataObjectName) " +
                "VALUES ({0}, {1}, 3, 'Chart', 'Chart', '[Pivot],[QtyPivot]', 'QtyChart')", NewID("SH"), taskID);
            Assert.Contains("HandlingFailed: User must point out specific chart type.", Generate(taskID));

            // through the node: its working folder stays in the web root, which the next build of the node must pass over
            taskID = NewGeneratorTask(".xlsx");
            // ColumnClustered is outside the allowed list, so the run ends in HandlingFailed even
            // though the type is otherwise valid.
            Exec("INSERT INTO PKG_TaskGeneratorSheets (SheetID, TaskID, SheetIndex, SheetCategory, SheetName, DataSourceObjectName, DataObjectName, DataObjectType) " +
                "VALUES ({0}, {1}, 3, 'Chart', 'Chart', '[Pivot],[QtyPivot]', 'QtyChart', 'ColumnClustered')", NewID("SH"), taskID);
            string caseID = NewID("C");
            string execTaskID = NewCase(caseID, taskID)[0];
            ServiceCoreTests.RunMaster(string.Join(" ", "ReportGeneration", caseID, execTaskID, taskID));
            Assert.Equal("HandlingFailed", Status(execTaskID));
            Assert.Contains("HandlingFailed: Currently only BarClustered, Line, Pie are allowed for pivot chart generation.", Log(execTaskID));
        }
    }
}

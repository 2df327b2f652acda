/*
 * Fills the task's destination table with rows taken from one of two kinds of source.
 * FetchFromDatabase runs the task's source script on the source database. FetchDataFromShareFolder
 * downloads each matching file of the source folder and parses it as comma-delimited text. Both
 * run inside RunDatabaseTask with a lambda that first confirms the destination table exists and
 * then returns the number of rows inserted. InsertRows turns each DataTable into one multi-row
 * INSERT addressed by column name, so a source's column order need not match the table's.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Linq;
using System.Text;
using PrilaNor.BISuit.BizLogic.ServiceManagement;
using PrilaNor.BISuit.DataAccess;
using PrilaNor.BISuit.FileAccess;
using PrilaNor.BISuit.Framework;

namespace PrilaNor.BISuit.Utilities.Database
{
    /// <summary>
    /// Loads rows into the task's destination table: from the source database, or from delimited text files of a folder
    /// </summary>
    public class clsFetchDBProvider : clsDatabaseProvider
    {
        public void FetchFromDatabase(string execCaseID, string execTaskID, string taskCategory)
        {
            RunDatabaseTask(execCaseID, execTaskID, taskCategory, "FetchFromDatabase", true, ctx =>
            {
                // Throws before the source script runs, so a missing destination table stops the
                // task without reading the source.
                CheckDstTableExisting(ctx);
                // The whole result of the source script is inserted, and its row count is what the
                // lambda hands back to RunDatabaseTask.
                return InsertRows(ctx, GetSourceAccess(ctx).ExecuteTable(ctx.mScriptOnSrc));
            });
        }

        /// <summary>
        /// The source database of the task is a folder (ShareFolder or SFTP); the task's source script holds the file filter.
        /// Each file is comma delimited, its first line holding the column names
        /// </summary>
        public void FetchDataFromShareFolder(string execCaseID, string execTaskID, string taskCategory)
        {
            RunDatabaseTask(execCaseID, execTaskID, taskCategory, "FetchDataFromShareFolder", true, ctx =>
            {
                CheckDstTableExisting(ctx);
                // The source database's credential: its category picks the class that reads the
                // folder, and its DatabaseName is the folder passed to GetFileList.
                clsConnectionCredential srcCred = _ObjResProvider.GetConnectionCredForDatabase(ctx.mTask.mSrcDatabaseID, enuAccountCategory.Administrator, enuDataAccessLevel.DenyAccess);
                clsFileAccessOpr srcFileAccess;
                switch (srcCred.DataSourceCategory)
                {
                    case enuDataSourceCategory.ShareFolder:
                        srcFileAccess = new ShareFolder.clsShareFolderOps(srcCred);
                        break;
                    case enuDataSourceCategory.SFTP:
                        srcFileAccess = new SFTP.clsSFTPOps(srcCred);
                        break;
                    // Any other category throws, so a database source cannot be used with this
                    // method.
                    default:
                        throw new clsException("FetchDataFromShareFolder", srcCred.DataSourceCategory.ToString(), "Not supported data source category.");
                }
                int rowCount = 0;
                // Subfolders are not scanned (third argument false), and the task's source script
                // serves as the file-name filter.
                foreach (clsFolderInfo folder in srcFileAccess.GetFileList(srcCred.DatabaseName, ctx.mScriptOnSrc, false))
                {
                    foreach (string fileName in folder.mFileList)
                    {
                        // Each file is inserted on its own and its count added to the total; for
                        // example, files with 2 and 1 data rows give 3.
                        rowCount += InsertRows(ctx, ReadDelimitedText(srcFileAccess.DownloadFile(folder.mFolderName, fileName)));
                    }
                }
                return rowCount;
            });
        }

        #region Support Methods
        private void CheckDstTableExisting(typDBTaskContext ctx)
        {
            // Looks only in the schema the destination connection is currently using (DATABASE()),
            // with the table name passed as a quoted value through clsQuery.ToSQLValue.
            object objCount = ctx.mDstAccess.ExecuteScalar(string.Format("SELECT COUNT(*) FROM information_schema.TABLES WHERE TABLE_SCHEMA = DATABASE() AND TABLE_NAME = {0}",
                clsQuery.ToSQLValue(ctx.mTask.mvDstDataTableName)));
            if (Convert.ToInt32(objCount) == 0)
            {
                throw new clsException("CheckDstTable", ctx.mTask.mvDstDataTableName, "The destination table doesn't exist.");
            }
        }

        private int InsertRows(typDBTaskContext ctx, DataTable tblData)
        {
            // An empty table returns 0 without sending a statement, because INSERT with an empty
            // VALUES list is not valid SQL.
            if (tblData.Rows.Count == 0)
            {
                return 0;
            }
            // Columns are named in backquotes from the DataTable, so a file whose header reads
            // Qty,Name still puts each value into the right column.
            string columns = string.Join(", ", tblData.Columns.Cast<DataColumn>().Select(c => "`" + c.ColumnName + "`"));
            IEnumerable<string> values = tblData.Rows.Cast<DataRow>().Select(r => "(" + string.Join(", ", r.ItemArray.Select(clsQuery.ToSQLValue)) + ")");
            // All rows go in one statement; two rows give INSERT INTO `t` (`Name`, `Qty`) VALUES
            // (...), (...).
            ctx.mDstAccess.ExecuteNonQuery(string.Format("INSERT INTO `{0}` ({1}) VALUES {2}", ctx.mTask.mvDstDataTableName, columns, string.Join(", ", values)));
            return tblData.Rows.Count;
        }

        private static DataTable ReadDelimitedText(byte[] fileContent)
        {
            DataTable tblData = new DataTable();
            // Splits on CRLF or LF and drops empty lines, so a trailing newline or a blank line
            // makes no row; an empty file yields no columns and no rows, which InsertRows then
            // skips.
            string[] lines = Encoding.UTF8.GetString(fileContent).Split(new string[] { "\r\n", "\n" }, StringSplitOptions.RemoveEmptyEntries);
            foreach (string columnName in lines.Length > 0 ? lines[0].Split(',') : new string[0])
            {
                tblData.Columns.Add(columnName.Trim());
            }
            foreach (string line in lines.Skip(1))
            {
                // Fields beyond the header's column count are dropped, and values stay as
                // untrimmed strings. Example: "Name,Qty\nfile-a,4\nfile-b,5\n" gives columns Name
                // and Qty and two rows.
                tblData.Rows.Add(line.Split(',').Take(tblData.Columns.Count).Cast<object>().ToArray());
            }
            return tblData;
        }
        #endregion
    }
}

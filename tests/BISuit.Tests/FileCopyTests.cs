/*
 * Tests the file copy task against a local SFTP server and a SharePoint site whose document
 * library sits on disk under SharePointLibrary, and also unit-tests the name filter and the
 * relative path helpers. The static constructor registers both peers once. NewFileCopyTask stores
 * a task with its copy settings and source item rows. Each test then builds a case and invokes the
 * service once per task, in list order, so a later copy can read a folder that an earlier one
 * filled. Results are checked on disk, in the task status and in the log.
 */
using System;
using System.IO;
using System.Linq;
using PrilaNor.BISuit.BizLogic.MarkHelper;
using PrilaNor.BISuit.DataAccess;
using PrilaNor.BISuit.Utilities.SFTP;
using PrilaNor.BISuit.Utilities.SharePoint;
using Xunit;
using static BISuit.Tests.TestPlatform;

namespace BISuit.Tests
{
    public class FileCopyTests
    {
        /// <summary>
        /// Disk path of the SFTP account's home. Source and destination folders are given relative
        /// to it and read back by prefixing it.
        /// </summary>
        private const string SftpHome = "/home/bisuitsftp/";
        /// <summary>
        /// Disk folder behind the 'Shared Documents' library of the DS_SP site. Files are planted
        /// and checked here directly, not through SharePoint.
        /// </summary>
        private const string SharePointLibrary = "/tmp/bisuit-peers/sharepoint/sites/bi/Shared Documents/";

        /// <summary>
        /// INSERT IGNORE lets a rerun against the same database keep the existing peer rows instead
        /// of failing on their keys.
        /// </summary>
        static FileCopyTests()
        {
            Exec("INSERT IGNORE INTO COMM_DataSource VALUES ('DS_SFTP', '127.0.0.1', 'SFTP', 2222, 'bisuitsftp', 'bisuitsftp')");
            Exec("INSERT IGNORE INTO COMM_DataSource VALUES ('DS_SP', 'http://127.0.0.1:8702/sites/bi', 'SharePoint', 8702, 'spuser', 'sppwd')");
            // The database names 'home' and 'Shared Documents' are what the relative path checks
            // below strip from full paths.
            Exec("INSERT IGNORE INTO COMM_Database (DatabaseID, DataSourceID, DatabaseName) VALUES ('DB_SFTP', 'DS_SFTP', 'home'), ('DB_SP', 'DS_SP', 'Shared Documents')");
        }

        /// <summary>A file copy task to the destination database with its source items (category, location, sub folder or file name, bytes)</summary>
        private static string NewFileCopyTask(string dstDatabaseID, string dstFolder, bool isOverwrite, params object[][] srcItems)
        {
            // Every task made here uses the filter '*.csv;*.XLSX;note*'. That filter picks up CSV
            // files, the workbook and the stored note file, and leaves b.txt out.
            string taskID = NewTask("FileCopyOperation", null, null, dstDatabaseID), fileCopyID = NewID("FC");
            Exec("INSERT INTO PKG_TaskFileCopy VALUES ({0}, {1}, {2}, '*.csv;*.XLSX;note*', 1, {3})", fileCopyID, taskID, dstFolder, isOverwrite ? 1 : 0);
            foreach (object[] item in srcItems)
            {
                // Each item is five values in column order: category, location (a database ID or a
                // generator task ID), sub folder, file name and bytes. Unused values are null.
                // Passing no items leaves the task with no source rows.
                Exec("INSERT INTO PKG_TaskFileCopySrcItems VALUES ({0}, {1}, {2}, {3}, {4}, {5}, {6})", NewID("SI"), fileCopyID, item[0], item[1], item[2], item[3], item[4]);
            }
            return taskID;
        }

        [Fact]
        public void FileCopy_BetweenSftpAndSharePoint_AndFromGeneratorAndStoredSources()
        {
            // The NewID prefixes keep each run's folders apart on the shared peers. The note file
            // ends in .txt but still matches 'note*'.
            string src = NewID("src_"), toSftp = NewID("dst_"), toSharePoint = NewID("sp_"), back = NewID("back_"), note = NewID("note_") + ".txt", reports = NewID("rep_");
            Directory.CreateDirectory(SftpHome + src + "/sub");
            File.WriteAllText(SftpHome + src + "/a.csv", "a");
            File.WriteAllText(SftpHome + src + "/b.txt", "b");
            // An apostrophe, a hash, spaces and a percent sign in one name check that it survives
            // both peers. It is expected back unchanged in the back folder.
            File.WriteAllText(SftpHome + src + "/it's #1 100%.csv", "q");
            File.WriteAllText(SftpHome + src + "/sub/c.csv", "c");
            File.WriteAllText(SftpHome + src + "/locked.csv", "locked");
            // chmod 600 leaves locked.csv readable only by its owner, the test process. The copy
            // running as the SFTP account therefore logs a permission error for it and carries on.
            System.Diagnostics.Process.Start("chmod", "600 " + SftpHome + src + "/locked.csv").WaitForExit();
            Directory.CreateDirectory(SharePointLibrary + toSharePoint);
            // Both destinations already hold an a.csv containing 'old'. With overwrite off, the
            // existing file must stay as it is.
            File.WriteAllText(SharePointLibrary + toSharePoint + "/a.csv", "old");
            Directory.CreateDirectory(SftpHome + toSftp);
            File.WriteAllText(SftpHome + toSftp + "/a.csv", "old");
            // chown hands the destination folder to the SFTP account so the copy can write new
            // files into it.
            System.Diagnostics.Process.Start("chown", "-R bisuitsftp " + SftpHome + toSftp).WaitForExit();

            // The generator runs first in the case. The two GeneratedReport items point at its
            // task ID, so its workbook must exist before they copy.
            string generatorTaskID = ReportGenerationTests.NewGeneratorTask(".xlsx");
            // Task order matters. Tasks 2 and 3 copy src to SFTP and to SharePoint. Task 4 copies
            // that SharePoint folder back to SFTP, so it depends on task 3. The last two send the
            // report and a stored note to each peer.
            string[] taskIDs =
            {
                generatorTaskID,
                NewFileCopyTask("DB_SFTP", toSftp, false, new object[] { "SFTP", "DB_SFTP", src, null, null }),
                NewFileCopyTask("DB_SP", toSharePoint, false, new object[] { "SFTP", "DB_SFTP", src, null, null }),
                NewFileCopyTask("DB_SFTP", back, false, new object[] { "SharePoint", "DB_SP", toSharePoint, null, null }),
                NewFileCopyTask("DB_SFTP", reports, false, new object[] { "GeneratedReport", generatorTaskID, null, null, null },
                    new object[] { "Customized", null, null, note, System.Text.Encoding.UTF8.GetBytes("stored") }),
                NewFileCopyTask("DB_SP", reports, false, new object[] { "GeneratedReport", generatorTaskID, null, null, null },
                    new object[] { "Customized", null, null, note, System.Text.Encoding.UTF8.GetBytes("stored") })
            };
            string caseID = NewID("C");
            string[] execTaskIDs = NewCase(caseID, taskIDs);
            // Region=All fills the generator's file name template, giving 'Sales All.xlsx'.
            Exec("INSERT INTO EXEC_CaseParameter VALUES ({0}, 'Region', 'All')", caseID);
            Invoke("ReportGeneration", caseID, execTaskIDs[0], taskIDs[0]);
            for (int i = 1; i < taskIDs.Length; i++)
            {
                Invoke("FileCopyOperation", caseID, execTaskIDs[i], taskIDs[i]);
            }

            // Only the copy tasks are checked for Completed, because the generator ends in its own
            // status.
            Assert.All(execTaskIDs.Skip(1), e => Assert.Equal("Completed", Status(e)));
            // a.csv keeps 'old' because overwrite is off, and c.csv arrives inside its sub folder.
            Assert.Equal(new[] { "old", "c" }, new[] { "/a.csv", "/sub/c.csv" }.Select(f => File.ReadAllText(SftpHome + toSftp + f)).ToArray());
            Assert.False(File.Exists(SftpHome + toSftp + "/b.txt"));
            Assert.Contains("Error: Failed to read the file content:Permission denied", Log(execTaskIDs[1]));
            Assert.Contains("Success: File copy completed", Log(execTaskIDs[1]));
            // The matching files are a.csv, the special-character CSV, locked.csv and sub/c.csv.
            // a.csv already exists and locked.csv can't be read, which fits an expected count of
            // 2.
            Assert.Equal(2, Convert.ToInt32(Scalar("SELECT ProcessedCount FROM SVC_OpsLog WHERE ExecTaskID = {0} AND LogMessage = 'File copy completed'", execTaskIDs[1])));
            Assert.Equal("old", File.ReadAllText(SharePointLibrary + toSharePoint + "/a.csv"));
            Assert.Equal("c", File.ReadAllText(SharePointLibrary + toSharePoint + "/sub/c.csv"));
            // Each sub folder gets its own completion line in the log, and this one holds a single
            // matching file.
            Assert.Contains("Completed: 1 files copied from " + src + "/sub", Log(execTaskIDs[2]));
            // The round trip through SharePoint returns the kept a.csv, the sub folder and the
            // special-character name, all unchanged.
            Assert.Equal(new[] { "old", "c", "q" }, new[] { "/a.csv", "/sub/c.csv", "/it's #1 100%.csv" }.Select(f => File.ReadAllText(SftpHome + back + f)).ToArray());
            // Both report tasks must place the workbook and the stored note bytes under the same
            // folder name on each peer.
            foreach (string dstFolder in new[] { SftpHome + reports, SharePointLibrary + reports })
            {
                Assert.True(File.Exists(dstFolder + "/Sales All.xlsx"));
                Assert.Equal("stored", File.ReadAllText(dstFolder + "/" + note));
            }
        }

        [Fact]
        public void FileCopy_ToTheSftpUserFolder_KeepsSubFolders_AndAnUnknownHostKeyIsRefused()
        {
            string src = NewID("src_"), sub = NewID("sub_");
            Directory.CreateDirectory(SftpHome + src + "/" + sub);
            File.WriteAllText(SftpHome + src + "/" + sub + "/c.csv", "c");
            // 'localhost' reaches the same server as DS_SFTP, but the test expects key exchange to
            // fail for it. The second task therefore errors while fetching the file list.
            Exec("INSERT IGNORE INTO COMM_DataSource VALUES ('DS_SFTP_UNKNOWN', 'localhost', 'SFTP', 2222, 'bisuitsftp', 'bisuitsftp')");
            Exec("INSERT IGNORE INTO COMM_Database (DatabaseID, DataSourceID, DatabaseName) VALUES ('DB_SFTP_UNKNOWN', 'DS_SFTP_UNKNOWN', 'home')");
            // An empty destination folder means the account's home itself.
            string[] taskIDs =
            {
                NewFileCopyTask("DB_SFTP", string.Empty, false, new object[] { "SFTP", "DB_SFTP", src, null, null }),
                NewFileCopyTask("DB_SFTP", NewID("dst_"), false, new object[] { "SFTP", "DB_SFTP_UNKNOWN", src, null, null })
            };
            string caseID = NewID("C");
            string[] execTaskIDs = NewCase(caseID, taskIDs);
            Invoke("FileCopyOperation", caseID, execTaskIDs[0], taskIDs[0]);
            Invoke("FileCopyOperation", caseID, execTaskIDs[1], taskIDs[1]);

            // Paths are kept relative to the source folder, so src/<sub>/c.csv lands as
            // <sub>/c.csv directly under the home.
            Assert.Equal("c", File.ReadAllText(SftpHome + sub + "/c.csv"));
            Assert.Equal("Error", Status(execTaskIDs[1]));
            Assert.Contains("Error: Fetch file list failed:Key exchange negotiation failed.", Log(execTaskIDs[1]));
        }

        [Fact]
        public void FileCopy_UnsupportedDestinationOrUnknownTask_EndsInError()
        {
            // No source items are passed, and the destination DB_PLATFORM is expected to be
            // refused by its data source category.
            string taskID = NewFileCopyTask("DB_PLATFORM", "x", false);
            string caseID = NewID("C");
            string execTaskID = NewCase(caseID, taskID)[0];
            Invoke("FileCopyOperation", caseID, execTaskID, taskID);
            Assert.Contains("Error: Not supported data source category.", Log(execTaskID));
            Assert.Equal("Error", Status(execTaskID));

            // This task has no PKG_TaskFileCopy row, which is logged as an invalid copy task ID.
            taskID = NewTask("FileCopyOperation", null, null, "DB_SFTP");
            caseID = NewID("C");
            execTaskID = NewCase(caseID, taskID)[0];
            Invoke("FileCopyOperation", caseID, execTaskID, taskID);
            Assert.Contains("Error: Invalid File Copy TaskID", Log(execTaskID));
        }

        [Fact]
        public void FileNameFilter_MatchesEachPatternIgnoringCase_AndEmptyMatchesAll()
        {
            // The space before 'report_' is expected to be trimmed. '?' must match exactly one
            // character and the whole name must match, so 'report_001.txt' and 'data.csv.bak' both
            // fail.
            clsFileNameMatcher matcher = new clsFileNameMatcher("*.csv; report_??.txt");
            Assert.True(matcher.IsScope("DATA.CSV"));
            Assert.True(matcher.IsScope("report_01.txt"));
            Assert.False(matcher.IsScope("report_001.txt"));
            Assert.False(matcher.IsScope("data.csv.bak"));
            // An empty filter puts every name in scope.
            Assert.True(new clsFileNameMatcher(string.Empty).IsScope("anything"));
        }

        [Fact]
        public void RelativePathConversion_IsRelativeToTheSourceSubFolder()
        {
            // The SharePoint form strips the site path, the library name and the source sub folder
            // from a server-relative path. The result is '' for the sub folder itself and starts
            // with '/' otherwise.
            clsConnectionCredential cred = new clsConnectionCredential { DataSourceName = "http://127.0.0.1:8702/sites/bi", DatabaseName = "Shared Documents" };
            clsSharePointOps sharePoint = new clsSharePointOps(cred) { _relativedSubFolderName = "src" };
            Assert.Equal("/sub/deep", sharePoint.ConvertFullPathToRelatived("/sites/bi/Shared Documents/src/sub/deep"));
            Assert.Equal(string.Empty, sharePoint.ConvertFullPathToRelatived("/sites/bi/Shared Documents/src"));
            // The SFTP form takes paths already relative to the home, so it strips only the sub
            // folder.
            clsSFTPOps sftp = new clsSFTPOps(new clsConnectionCredential { DataSourceName = "127.0.0.1", AccountName = "bisuitsftp" }) { _relativedSubFolderName = "src" };
            Assert.Equal("/sub/deep", sftp.ConvertFullPathToRelatived("src/sub/deep"));
            Assert.Equal(string.Empty, sftp.ConvertFullPathToRelatived("src"));
        }
    }
}

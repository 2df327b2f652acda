/*
 * Tests the email task against an SMTP peer that leaves each received message as an .eml file in
 * MailFolder, and tests clsEmailParser directly on in-memory DataTables. The end-to-end tests
 * build a task, its case parameters and a PKG_TaskEMail row through NewEmailTask, invoke
 * EmailOperation, and read the stored mail back. The parser tests check how the body template
 * expands row templates, $ID$ numbering and formats. They also cover the SUM, AVG, COUNT, MAX and
 * MIN tags, nulls, and fields missing from the data.
 */
using System;
using System.Data;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using PrilaNor.BISuit.Utilities.Email;
using Xunit;
using static BISuit.Tests.TestPlatform;

namespace BISuit.Tests
{
    public class EmailTests
    {
        private const string MailFolder = "/tmp/bisuit-peers/mail";

        private static string NewEmailTask(string caseID, out string execTaskID, out string emailID, string generatorTaskID = null)
        {
            // Source rows come from the table named by the SrcTable case parameter, ordered by Qty
            // so that pen (2) comes before ink (5).
            string taskID = NewTask("EmailOperation", "SELECT * FROM {@SrcTable} ORDER BY Qty", null, "DB_PLATFORM");
            string table = NewID("mail_src_");
            // The pre script creates and fills that table. The fin script sets every Item to
            // "sent", and the first test checks for that value to see the fin script ran.
            Exec("UPDATE PKG_TaskConfigure SET PreScriptOnDst = {0}, FinScriptOnDst = {1} WHERE TaskID = {2}",
                "CREATE TABLE {@SrcTable} (Item VARCHAR(20), Qty INT, Price DECIMAL(10,2)); INSERT INTO {@SrcTable} VALUES ('pen', 2, 1.50), ('ink', 5, 3.25)",
                "UPDATE {@SrcTable} SET Item = 'sent'", taskID);
            // With a generator task, the case holds two tasks and the email task is the second one
            // (index 1).
            execTaskID = generatorTaskID == null ? NewCase(caseID, taskID)[0] : NewCase(caseID, generatorTaskID, taskID)[1];
            Exec("INSERT INTO EXEC_CaseParameter VALUES ({0}, 'SrcTable', {1}), ({0}, 'Region', 'North')", caseID, table);
            emailID = NewID("M");
            // The subject has a CRLF before emailID. The first address list holds a duplicate, an
            // entry that is not an address, and a plus-tagged address. In the body, $ID$ numbers
            // the rows, {{Price|0.00}} formats prices, and the footer holds SUM of Qty and AVG of
            // Price.
            Exec("INSERT INTO PKG_TaskEMail VALUES ({0}, {1}, {2}, {3}, {4}, {5}, {6}, 'High', {7})", emailID, taskID, "Sales {@Region}\r\n" + emailID,
                "a@x.org;b@x.org;a@x.org;not-an-address;first.last+tag@x.example", "c@x.org", "d@x.org", "receipt@x.org",
                "<mailBody><p>Hello {@Region}</p><img src='logo.png'/><table><thead><tr><th>No</th></tr></thead><tbody><tr><td>$ID$</td><td>{{Item}}</td><td>{{Price|0.00}}</td></tr></tbody>" +
                "<tfoot><tr><td><SUM {{Qty|0}}></SUM></td><td><AVG {{Price|0.000}}></AVG></td></tr></tfoot></table></mailBody>");
            return table;
        }

        [Fact]
        public void SendEmail_ReachesTheSmtpPeer()
        {
            // The generator produces an .xlsx report that is attached to the mail later on.
            string generatorTaskID = ReportGenerationTests.NewGeneratorTask(".xlsx");
            Exec("UPDATE PLT_PlatformConfigure SET EmailSMTPServer = '127.0.0.1', EmailFromAddress = 'bisuit@x.org', EmailPort = 2525, EmailIsSSL = 0");
            string caseID = NewID("C"), execTaskID, emailID;
            string table = NewEmailTask(caseID, out execTaskID, out emailID, generatorTaskID);
            // The generator is the exec task at SortIndex 1, and it must run before the email so
            // its file exists to be attached.
            Invoke("ReportGeneration", caseID, Convert.ToString(Scalar("SELECT ExecTaskID FROM EXEC_Task WHERE ExecCaseID = {0} AND SortIndex = 1", caseID)), generatorTaskID);
            Exec("INSERT INTO PKG_TaskEMailAttachments (AttachmentID, EMailID, IsTaskRelated, GenTaskID) VALUES ({0}, {1}, 1, {2})", NewID("A"), emailID, generatorTaskID);
            Exec("INSERT INTO PKG_TaskEMailAttachments (AttachmentID, EMailID, AttachmentFileName, AttachmentByteData) VALUES ({0}, {1}, 'note.txt', 'attached text')", NewID("A"), emailID);
            // The SQL literal '''logo.png''' stores the name together with its single quotes; the
            // body's logo.png is expected to become cid:img_0.
            Exec("INSERT INTO PKG_TaskEMailEmbeddedImgs VALUES ({0}, {1}, '''logo.png''', 'PNGDATA')", NewID("I"), emailID);

            Invoke("EmailOperation", caseID, execTaskID, NewTaskOf(execTaskID));

            Assert.Equal("Succeed", Status(execTaskID));
            Assert.Contains("Success: Email has been sent", Log(execTaskID));
            // Single: exactly one stored mail must carry this run's emailID, and mails from other
            // runs in the folder are ignored.
            string mail = Directory.GetFiles(MailFolder, "*.eml").Select(File.ReadAllText).Single(m => Decode(m).Contains(emailID));
            string text = Decode(mail);
            Assert.Contains("From: bisuit@x.org", mail);
            Assert.Contains("X-Rcpt-To: a@x.org,b@x.org,first.last+tag@x.example,c@x.org,d@x.org", mail);
            // The subject's CRLF is removed, joining "Sales North" directly to emailID.
            Assert.Contains("Sales North" + emailID, text);
            Assert.Contains("Disposition-Notification-To: receipt@x.org", mail);
            // Accepts any of three common header forms for a High priority.
            Assert.Matches("(?i)X-Priority: 1|Priority: urgent|Importance: high", mail);
            // The table section tags are removed, and rows follow Qty order. The footer holds SUM
            // Qty 2+5=7 and AVG Price (1.50+3.25)/2=2.375 to three places.
            Assert.Contains("<p>Hello North</p><img src=\"cid:img_0\"/><table><tr><th>No</th></tr><tr><td>1</td><td>pen</td><td>1.50</td></tr><tr><td>2</td><td>ink</td><td>3.25</td></tr><tr><td>7</td><td>2.375</td></tr></table>", text);
            // The byte-data attachment and the embedded image appear base64 encoded in the raw
            // mail.
            Assert.Contains(Convert.ToBase64String(Encoding.UTF8.GetBytes("attached text")), mail);
            Assert.Contains(Convert.ToBase64String(Encoding.UTF8.GetBytes("PNGDATA")), mail);
            Assert.True(mail.IndexOf("content-type: text/plain") < mail.IndexOf("content-type: multipart/related"), "the HTML view with its images is the last alternative");
            // The generated report is expected as an attachment named "Sales North.xlsx".
            Assert.Contains("attachment; filename=\"Sales North.xlsx\"", mail);
            Assert.Equal("sent", Scalar("SELECT DISTINCT Item FROM " + table));
        }

        [Fact]
        public void SendEmail_WithoutSmtpSettingsOrWithUnknownExecTask_Fails()
        {
            // With the platform settings removed, no SMTP server is configured.
            Exec("DELETE FROM PLT_PlatformConfigure");
            string caseID = NewID("C"), execTaskID, emailID;
            NewEmailTask(caseID, out execTaskID, out emailID);
            Invoke("EmailOperation", caseID, execTaskID, NewTaskOf(execTaskID));
            Assert.Contains("Failure: Doesn't set the email service infor.", Log(execTaskID));
            Assert.Equal("Failure", Status(execTaskID));

            string unknownExecTaskID = NewID("E");
            // Called directly with an exec task ID that exists nowhere, so the failure can only be
            // seen in SVC_OpsLog.
            new clsEmailOps().SendEmail(caseID, unknownExecTaskID, "EmailOperation");
            Assert.Equal("Failure: Invalid ExecTaskID", Convert.ToString(Scalar(
                "SELECT CONCAT(LogStatus, ': ', LogMessage) FROM SVC_OpsLog WHERE ExecTaskID = {0}", unknownExecTaskID)));
        }

        [Fact]
        public void Parser_AggregatesOnNumbersTextAndDates_AndRowTemplateWithID()
        {
            DataTable data = new DataTable();
            data.Columns.Add("Name", typeof(string));
            data.Columns.Add("Qty", typeof(int));
            data.Columns.Add("Day", typeof(DateTime));
            data.Rows.Add("beta", 4, new DateTime(2026, 3, 2));
            data.Rows.Add("alpha", 1, new DateTime(2026, 1, 5));
            data.Rows.Add("gamma", 7, new DateTime(2026, 2, 9));
            string html = new clsEmailParser("<table><tbody><tr><td>$ID$ {{Name}}</td></tr></tbody><tfoot><tr><td><COUNT {{Name}}></COUNT>|<MAX {{Qty}}></MAX>|<MIN {{Qty}}></MIN>|" +
                "<MAX {{Name}}></MAX>|<MIN {{Name}}></MIN>|<MAX {{Day|yyyy-MM-dd}}></MAX>|<MIN {{Day|yyyy-MM-dd}}></MIN></td></tr></tfoot></table>", data).ToString();
            // Rows keep input order with $ID$ running 1 to 3. MAX and MIN compare names as text
            // (gamma, alpha) and dates as dates, each formatted by its pattern.
            Assert.Equal("<table><tr><td>1 beta</td></tr><tr><td>2 alpha</td></tr><tr><td>3 gamma</td></tr><tr><td>3|7|1|gamma|alpha|2026-03-02|2026-01-05</td></tr></table>", html);
        }

        [Fact]
        public void Parser_NullsNegativesTableWithoutBodyAndFieldsNamedLikeAFunction()
        {
            DataTable data = new DataTable();
            data.Columns.Add("MAXLoss", typeof(int));
            data.Columns.Add("Day", typeof(DateTime));
            data.Rows.Add(-5, new DateTime(2026, 3, 2));
            data.Rows.Add(-2, DBNull.Value);
            data.Rows.Add(DBNull.Value, DBNull.Value);
            // MAXLoss begins with MAX but must be read as a field, not as an aggregate tag.
            string html = new clsEmailParser("<table><thead><tr><th>h</th></tr></thead><tfoot>P<tr><td><MAX {{MAXLoss}}></MAX>|<SUM {{MAXLoss}}></SUM>|" +
                "<AVG {{MAXLoss}}></AVG>|<COUNT {{MAXLoss}}></COUNT></td></tr></tfoot></table><table><tbody><tr><td>{{MAXLoss}}</td><td>{{Day|yyyy}}</td></tr></tbody></table>", data).ToString();
            // Aggregates skip nulls: MAX -2, SUM -5+-2=-7, AVG -7/2=-3.5, COUNT 2. A null field
            // renders as an empty cell, and the text P between tfoot and tr is kept.
            Assert.Equal("<table><tr><th>h</th></tr>P<tr><td>-2|-7|-3.5|2</td></tr></table>" +
                "<table><tr><td>-5</td><td>2026</td></tr><tr><td>-2</td><td></td></tr><tr><td></td><td></td></tr></table>", html);
        }

        [Fact]
        public void Parser_FieldMissingFromTheData_Throws()
        {
            DataTable data = new DataTable();
            data.Columns.Add("Name", typeof(string));
            Exception ex = Assert.ThrowsAny<Exception>(() => new clsEmailParser("<mailBody><table><tbody><tr><td>{{Price}}</td></tr></tbody></table></mailBody>", data).ToString());
            Assert.Equal("The defined raw data filed can't be found:Price", ex.Message);
        }

        private static string NewTaskOf(string execTaskID)
        {
            // The task ID of an exec task, since Invoke needs both.
            return Convert.ToString(Scalar("SELECT TaskID FROM EXEC_Task WHERE ExecTaskID = {0}", execTaskID));
        }

        /// <summary>The mail with its quoted-printable parts decoded</summary>
        private static string Decode(string mail)
        {
            // Undoes quoted-printable soft line breaks and =3D only; other encoded bytes stay as
            // they are, which is enough for the checks here.
            mail = mail.Replace("\r\n", "\n").Replace("=\n", string.Empty).Replace("=3D", "=");
            return mail;
        }
    }
}

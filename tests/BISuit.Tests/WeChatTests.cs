/*
 * Tests for sending WeChat messages. Each test seeds an app, its service URLs and a message task,
 * runs the task with Invoke, and then checks the exec task's status, its ops log and the messages
 * recorded by a local stub on port 8701. NewMessageTask stores the app's token as last used three
 * hours ago against a 7200-second lifetime, so every run starts with an expired token. It also
 * points the token, send and upload URLs at the stub. Messages reads back what the stub recorded
 * and keeps only those that contain a per-test marker, which separates a test's sends from those
 * of other runs. The stub must be running before these tests start.
 */
using System;
using System.Linq;
using Newtonsoft.Json.Linq;
using Xunit;
using static BISuit.Tests.TestPlatform;

namespace BISuit.Tests
{
    public class WeChatTests
    {
        /// <summary>
        /// Its host and port match the DS_WX data source row.
        /// </summary>
        private const string StubURL = "http://127.0.0.1:8701/";

        /// <summary>A WeChat app (its token expired) with its token and send URLs, and a message task; returns the task ID</summary>
        private static string NewMessageTask(string appID, string msgType, string toObjectIDs, int batchSize, string script, string content)
        {
            // INSERT IGNORE keeps the shared DS_WX row from an earlier call, while the app, table
            // and task rows get new IDs on every call.
            Exec("INSERT IGNORE INTO COMM_DataSource VALUES ('DS_WX', '127.0.0.1', 'API', 8701, NULL, NULL)");
            // The last use three hours ago plus a 7200-second (two-hour) lifetime makes old-token
            // stale; the first test expects it to be replaced by a token starting with tok-.
            Exec("INSERT INTO COMM_Database (DatabaseID, DataSourceID, DatabaseName, WX_CorpID, WX_AgentID, WX_Secret, WX_ServiceToken, WX_LastInvokeDateTime, WX_Expires_In) " +
                "VALUES ({0}, 'DS_WX', 'app', 'corp1', '1000002', 'secret1', 'old-token', NOW() - INTERVAL 3 HOUR, 7200)", appID);
            // The URL templates keep {ID}, {SECRET}, {ACCESS_TOKEN} and {TYPE} single-braced,
            // because they are passed as values and not as part of the format string.
            Exec("INSERT INTO COMM_DataTable (DataTableID, DatabaseID, DataTableName, WX_ServiceURL) VALUES ({0}, {1}, 'AccessToken', {2})",
                NewID("DT"), appID, StubURL + "cgi-bin/gettoken?corpid={ID}&corpsecret={SECRET}");
            string sendTableID = NewID("DT");
            // This MessageSend row becomes the task's destination table, so messages are sent to
            // its URL.
            Exec("INSERT INTO COMM_DataTable (DataTableID, DatabaseID, DataTableName, WX_ServiceURL) VALUES ({0}, {1}, 'MessageSend', {2})",
                sendTableID, appID, StubURL + "cgi-bin/message/send?access_token={ACCESS_TOKEN}");
            Exec("INSERT INTO COMM_DataTable (DataTableID, DatabaseID, DataTableName, WX_ServiceURL) VALUES ({0}, {1}, 'AAService', {2})",
                NewID("DT"), appID, StubURL + "cgi-bin/media/upload?access_token={ACCESS_TOKEN}&type={TYPE}");
            // A script needs a source database, so DB_PLATFORM is set only when a script is given,
            // and the script then runs on the platform database itself.
            string taskID = NewTask("SendMsgToWeiXin", script, script == null ? null : "DB_PLATFORM", appID, sendTableID);
            Exec("INSERT INTO PKG_TaskWXMsg (WX_MsgID, TaskID, BatchSize, MsgType, ToObjectIDs, ObjectType, MsgContent) VALUES ({0}, {1}, {2}, {3}, {4}, 'UserID', {5})",
                NewID("W"), taskID, batchSize, msgType, toObjectIDs, content);
            return taskID;
        }

        private static JObject[] Messages(string marker)
        {
            using (var client = new System.Net.WebClient())
            {
                // Matching on each message's whole JSON text lets the marker sit in any field,
                // whether content, title or touser.
                return JArray.Parse(client.DownloadString(StubURL + "messages")).Cast<JObject>()
                    .Where(m => m.ToString().Contains(marker)).ToArray();
            }
        }

        [Fact]
        public void DispatchToWx_TextToFixedRecipients_RenewsTheExpiredTokenAndSendsOnce()
        {
            string appID = NewID("WX"), marker = NewID("msg");
            // Two fixed recipients, batch size 0 and no script: the test expects a single message
            // with touser u1|u2 unchanged.
            string taskID = NewMessageTask(appID, "text", "u1|u2", 0, null, "Hello " + marker);
            string caseID = NewID("C");
            string execTaskID = NewCase(caseID, taskID)[0];

            Invoke("SendMsgToWeiXin", caseID, execTaskID, taskID);

            Assert.Equal("TASK_FULL_DONE", Status(execTaskID));
            JObject message = Messages(marker).Single();
            Assert.Equal("u1|u2", (string)message["touser"]);
            Assert.Equal("text", (string)message["msgtype"]);
            Assert.Equal("1000002", (string)message["agentid"]);
            // The renewed token must also be written back to the app row.
            Assert.StartsWith("tok-", Convert.ToString(Scalar("SELECT WX_ServiceToken FROM COMM_Database WHERE DatabaseID = {0}", appID)));
        }

        [Fact]
        public void DispatchToWx_BatchSizeGroupsRecipients_AndBelowTwoSendsOnePerRowWithItsFields()
        {
            // Five rows; the test expects the stub to reject any send that includes the recipient
            // refused, with code 81013.
            string script = "SELECT 'a1' AS Acc, 'x' AS Item UNION ALL SELECT 'a2', 'y' UNION ALL SELECT 'a3', 'z' UNION ALL SELECT 'refused', 'w' UNION ALL SELECT 'a5', 'v'";
            string marker = NewID("batch");
            // With batch size 2 the rows form three batches: a1|a2, a3|refused and a5. The middle
            // batch is rejected and only logged as a Warning, so two messages go out and the task
            // still ends done. ProcessedCount 3 matches the rows a1, a2 and a5.
            string batchTask = NewMessageTask(NewID("WX"), "text", "{{Acc}}", 2, script, marker);
            string caseID = NewID("C");
            string execTaskID = NewCase(caseID, batchTask)[0];
            Invoke("SendMsgToWeiXin", caseID, execTaskID, batchTask);
            Assert.Equal(new[] { "a1|a2", "a5" }, Messages(marker).Select(m => (string)m["touser"]).ToArray());
            Assert.Contains("Warning: [81013] user & party & tag all invalid", Log(execTaskID));
            Assert.Equal("TASK_FULL_DONE", Status(execTaskID));
            Assert.Equal(3, Convert.ToInt32(Scalar("SELECT ProcessedCount FROM EXEC_Task WHERE ExecTaskID = {0}", execTaskID)));

            marker = NewID("single");
            // Batch size 0 sends one message per row. {{Item}} and {{ Item }} both fill from the
            // row, with the spaces inside the braces ignored, so a1's content ends in xx. The
            // refused row yields no message, which leaves four.
            string singleTask = NewMessageTask(NewID("WX"), "text", "{{Acc}}", 0, script, marker + " {{Item}}{{ Item }}");
            caseID = NewID("C");
            execTaskID = NewCase(caseID, singleTask)[0];
            Invoke("SendMsgToWeiXin", caseID, execTaskID, singleTask);
            Assert.Equal(new[] { "a1:" + marker + " xx", "a2:" + marker + " yy", "a3:" + marker + " zz", "a5:" + marker + " vv" },
                Messages(marker).Select(m => m["touser"] + ":" + m["text"]["content"]).ToArray());
            Assert.Equal(4, Convert.ToInt32(Scalar("SELECT ProcessedCount FROM EXEC_Task WHERE ExecTaskID = {0}", execTaskID)));
        }

        [Fact]
        public void DispatchToWx_CardsCarryTheirFields_AndMediaIsUploadedFirst()
        {
            string marker = NewID("card");
            string textCard = NewMessageTask(NewID("WX"), "textcard", "u1", 0, null, null);
            // The doubled braces in this SQL text reach the table as {@Region}, which is filled
            // from the case parameter Region, giving desc North.
            Exec("UPDATE PKG_TaskWXMsg SET Msg_Ttile = {0}, Msg_Description = 'desc {{@Region}}', Msg_Url = 'http://bi/r', Msg_Btn_Text = 'More' WHERE TaskID = {1}", marker, textCard);
            string taskCard = NewMessageTask(NewID("WX"), "taskcard", "u1", 0, null, null);
            // IsBold values '1' and '0' are expected back as JSON true and false in the buttons.
            Exec("UPDATE PKG_TaskWXMsg SET Msg_Ttile = {0}, Msg_Description = 'approve', Msg_Url = 'http://bi/t', Msg_Task_ID = 'task-{{@Region}}', " +
                "Msg_Task_Btn1_Key = 'yes', Msg_Task_Btn1_Name = 'Yes', Msg_Task_Btn1_Replace_Name = 'Approved', Msg_Task_Btn1_Color = 'red', Msg_Task_Btn1_IsBold = '1', " +
                "Msg_Task_Btn2_Key = 'no', Msg_Task_Btn2_Name = 'No', Msg_Task_Btn2_Replace_Name = 'Rejected', Msg_Task_Btn2_Color = 'blue', Msg_Task_Btn2_IsBold = '0' WHERE TaskID = {1}", marker, taskCard);
            string imageAppID = NewID("WX");
            // The marker is the image message's recipient, so Messages finds that message by its
            // touser.
            string image = NewMessageTask(imageAppID, "image", marker, 0, null, null);
            // One Image file row tied to the message; the test expects it to be uploaded first and
            // its media- id to be placed in the message.
            Exec("INSERT INTO PKG_TaskWXMediaFiles (MediaID, WX_MsgID, MediaFileType, MediaFileName, MediaFileData) SELECT {0}, WX_MsgID, 'Image', 'a.png', 'PNG' FROM PKG_TaskWXMsg WHERE TaskID = {1}",
                NewID("MF"), image);
            string caseID = NewID("C");
            string[] taskIDs = { textCard, taskCard, image };
            string[] execTaskIDs = NewCase(caseID, taskIDs);
            // The Region parameter is inserted before any task runs, so the templates can be
            // filled.
            Exec("INSERT INTO EXEC_CaseParameter VALUES ({0}, 'Region', 'North')", caseID);
            // The assertions below index sent by this invocation order: text card, task card, then
            // image.
            for (int i = 0; i < taskIDs.Length; i++)
            {
                Invoke("SendMsgToWeiXin", caseID, execTaskIDs[i], taskIDs[i]);
            }

            Assert.All(execTaskIDs, e => Assert.Equal("TASK_FULL_DONE", Status(e)));
            JObject[] sent = Messages(marker);
            Assert.Equal(JObject.Parse("{title:'" + marker + "',description:'desc North',url:'http://bi/r',btntxt:'More'}"), sent[0]["textcard"]);
            Assert.Equal("task-North", (string)sent[1]["taskcard"]["task_id"]);
            Assert.Equal(JArray.Parse("[{key:'yes',name:'Yes',replace_name:'Approved',color:'red',is_bold:true},{key:'no',name:'No',replace_name:'Rejected',color:'blue',is_bold:false}]"),
                sent[1]["taskcard"]["btn"]);
            Assert.Equal(marker, (string)sent[2]["touser"]);
            Assert.StartsWith("media-", (string)sent[2]["image"]["media_id"]);
        }

        [Fact]
        public void DispatchToWx_InvalidMessageTypeNoRecipientsOrARefusedSend_Fails()
        {
            // a text or other message with these recipients, sent in a case of its own; returns its exec task
            string Dispatch(string msgType, string toObjectIDs)
            {
                string taskID = NewMessageTask(NewID("WX"), msgType, toObjectIDs, 0, null, "x");
                string caseID = NewID("C");
                string execTaskID = NewCase(caseID, taskID)[0];
                Invoke("SendMsgToWeiXin", caseID, execTaskID, taskID);
                return execTaskID;
            }

            // A type outside the supported ones fails the task with this log line.
            Assert.Contains("TASK_FAIL_DONE: Invalid message type", Log(Dispatch("fax", "u1")));

            string execTaskIDNoRecipients = Dispatch("text", "");
            Assert.Contains("TASK_FAIL_DONE: toObjectIDs is empty", Log(execTaskIDNoRecipients));
            Assert.Equal("TASK_FAIL_DONE", Status(execTaskIDNoRecipients));

            // Without batching, a single rejected send fails the whole task, whereas in the
            // batched run above the same code was only a Warning.
            string execTaskIDRefused = Dispatch("text", "refused");
            Assert.Contains("TASK_FAIL_DONE: [81013] user & party & tag all invalid", Log(execTaskIDRefused));
            Assert.Equal("TASK_FAIL_DONE", Status(execTaskIDRefused));
        }
    }
}

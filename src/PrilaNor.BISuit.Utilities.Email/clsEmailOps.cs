/*
 * Runs one email task of an execution case from start to finish. It first loads the task row and
 * its email definition. It then resolves customized parameters in the scripts, subject and body,
 * and reads the SMTP settings from the platform configuration. Next it opens the destination
 * database under an impersonated credential and builds the message. The body is filled from the
 * script's data table by clsEmailParser, then gets attachments and embedded images. The mail is
 * sent only while the task is still Executing, after which the final script runs. Any error is
 * logged, and the task status is always updated at the end.
 */
using System;
using System.Data;
using System.Collections;
using System.Net.Mail;
using PrilaNor.BISuit.Framework;
using PrilaNor.BISuit.DataAccess;
using PrilaNor.BISuit.BizLogic.BizData;
using PrilaNor.BISuit.BizLogic.ServiceManagement;
using System.Text.RegularExpressions;

namespace PrilaNor.BISuit.Utilities.Email
{
    /// <summary>
    /// Relies on the inherited data provider, execution provider and resource provider members for
    /// task lookups, parameter resolution, credentials and logging.
    /// </summary>
    public class clsEmailOps : clsServiceBasicDataOpr
    {
        /// <summary>
        /// Does not rethrow: every failure inside the body is caught and turned into a Failure
        /// status and log entry. execCaseID drives parameter resolution and generated attachments,
        /// while taskCategory is only written to the logs.
        /// </summary>
        public void SendEmail(string execCaseID, string execTaskID, string taskCategory)
        {
            // Read in the finally block to choose the final task status, so each failure path must
            // clear it.
            bool bPerformSucess = true;
            string sExecMessage = string.Empty;
            string sActionName = "SendEMail";
            //start to fetch execution task info
            string sTaskID = string.Empty;
            string sTaskName = string.Empty;
            string sDstDatabaseID = string.Empty;
            string sPreScriptOnDst = string.Empty;
            string sScriptOnSrc = string.Empty;
            string sFinScriptOnDst = string.Empty;
            int iDataVersion = 0;
            //start to fetch email info
            string sSubject = string.Empty;
            string sSendTo = string.Empty;
            string sSendToCC = string.Empty;
            string sSendToBCC = string.Empty;
            string sDispositionNotification = string.Empty;
            MailPriority iPriority = MailPriority.Normal;
            string sHTMLBodyContent = string.Empty;
            string sEmailID = string.Empty;
            //start to fetch email basic config
            string sEmailSMTPServer = string.Empty;
            string sEmailFromAddress = string.Empty;
            // Default SMTP port, also used later when the configured port is zero or negative.
            int iEmailPort = 25;
            int iIsSSL = 0;
            string sCredAcc = string.Empty;
            string sCredPassword = string.Empty;

            clsConnectionCredential objDstAccessCred = null;
            clsDataAccessOpr objDstDataAccess = null;
            try
            {
                // A null result means no task matches execTaskID and ends the run with "Invalid
                // ExecTaskID".
                dtEXECTaskListVw objTaskDataset = new dtBaseOpr(new dtEXECTaskListVw(new typLoginUserInfo()), _CurDataProvider).SearchByID(execTaskID) as dtEXECTaskListVw;

                if (objTaskDataset != null)
                {
                    sTaskID = objTaskDataset.mTaskID;
                    sTaskName = objTaskDataset.mTaskName;
                    sDstDatabaseID = objTaskDataset.mDstDatabaseID;
                    sPreScriptOnDst = objTaskDataset.mPreScriptOnDst;
                    sScriptOnSrc = objTaskDataset.mScriptOnSrc;
                    sFinScriptOnDst = objTaskDataset.mFinScriptOnDst;
                    iDataVersion = objTaskDataset.mTaskDataVersion;

                    dtBaseOpr objEmailOpr = new dtBaseOpr(new dtPKGTaskEMail(new typLoginUserInfo()), _CurDataProvider);
                    clsQuery objQuery = objEmailOpr.mCurDataInfo.GetQuerySet();
                    objQuery.mWhereSet.AddItem("TaskID", sTaskID);
                    ArrayList arEmails = objEmailOpr.SearchIntoArrayList(objQuery);
                    // Only the first email row for the task is used; no row at all fails the run.
                    if (arEmails != null && arEmails.Count > 0)
                    {
                        Hashtable hsEmail = arEmails[0] as Hashtable;
                        sEmailID = clsArrayOpr.GetHashTableString(hsEmail, "EMailID");
                        sSubject = clsArrayOpr.GetHashTableString(hsEmail, "Subject");
                        sSendTo = clsArrayOpr.GetHashTableString(hsEmail, "SendTo");
                        sSendToCC = clsArrayOpr.GetHashTableString(hsEmail, "SendToCC");
                        sSendToBCC = clsArrayOpr.GetHashTableString(hsEmail, "SendToBCC");
                        sDispositionNotification = clsArrayOpr.GetHashTableString(hsEmail, "DispositionNotification");
                        string sTempPriority = clsArrayOpr.GetHashTableString(hsEmail, "Priority");
                        sHTMLBodyContent = clsArrayOpr.GetHashTableString(hsEmail, "HTMLBodyContent");
                        // Enum.IsDefined with a string matches enum names exactly and
                        // case-sensitively, so "High" gives MailPriority.High while "high" or an
                        // empty value leaves Normal.
                        if (Enum.IsDefined(typeof(MailPriority), sTempPriority))
                        {
                            iPriority = (MailPriority)Enum.Parse(typeof(MailPriority), sTempPriority);
                        }
                    }
                    else
                    {
                        throw new clsException(sActionName, "", "Invalid EMail TaskID");
                    }
                }
                else
                {
                    throw new clsException(sActionName, "", "Invalid ExecTaskID");
                }

                //process sql customized parameters
                _ObjExecProvider.ParseSQLScriptByCustomizedParameters(execCaseID, sPreScriptOnDst, ref sPreScriptOnDst);
                _ObjExecProvider.ParseSQLScriptByCustomizedParameters(execCaseID, sScriptOnSrc, ref sScriptOnSrc);
                _ObjExecProvider.ParseSQLScriptByCustomizedParameters(execCaseID, sFinScriptOnDst, ref sFinScriptOnDst);
                _ObjExecProvider.ParseSQLScriptByCustomizedParameters(execCaseID, sSubject, ref sSubject);
                _ObjExecProvider.ParseSQLScriptByCustomizedParameters(execCaseID, sHTMLBodyContent, ref sHTMLBodyContent);

                //prepare email basic config
                dtPLTPlatformConfigure objConfig = Get_Platform_Configuration();
                sEmailSMTPServer = objConfig.mEmailSMTPServer;
                sEmailFromAddress = objConfig.mEmailFromAddress;
                iEmailPort = objConfig.mEmailPort;
                iIsSSL = objConfig.mEmailIsSSL;
                sCredAcc = objConfig.mEmailCredAcc;
                sCredPassword = objConfig.mEmailCredPwd;
                if (string.IsNullOrWhiteSpace(sEmailSMTPServer) || string.IsNullOrWhiteSpace(sEmailFromAddress))
                {
                    throw new clsException(sActionName, "", "Doesn't set the email service infor.");
                }

                //start to prepare destination connection
                objDstAccessCred = _ObjResProvider.GetConnectionCredForDatabase(sDstDatabaseID, enuAccountCategory.Individual, enuDataAccessLevel.ReadWrite);

                if (objDstAccessCred.IsEmpty)
                {
                    throw new clsException(sActionName, sDstDatabaseID, "Invalid dst database connection");
                }
                objDstDataAccess = GetSpeicalDataSourceAccessOpr(objDstAccessCred);

                //prepare email dst info
                if (!string.IsNullOrWhiteSpace(sPreScriptOnDst))
                {
                    // Impersonation lasts only for the using block; the data-version check runs
                    // first so a task whose data version no longer matches fails before the
                    // pre-script writes anything.
                    using (clsSecurityManagerExt objAcsExt = new clsSecurityManagerExt(objDstAccessCred))
                    {
                        objAcsExt.BeginImpersonate();
                        _ObjExecProvider.CheckExecTaskDataVersionIsAligned(execTaskID, iDataVersion);
                        objDstDataAccess.ExecuteNonQuery(sPreScriptOnDst);
                    }
                }

                //prepare email formational info
                MailMessage mail = new MailMessage();
                mail.From = new MailAddress(sEmailFromAddress);
                // Accepts an address with optional surrounding whitespace, a local part of
                // letters, digits, underscore, plus or minus with dot-separated parts, and one or
                // more domain labels ending in at least two word characters; entries that do not
                // match are skipped silently.
                Regex reg = new Regex(@"^\s*([A-Za-z0-9_+-]+(\.[\w+-]+)*@([\w-]+\.)+\w{2,})\s*$");            // [新增:处理email为null的情况]
                //添加电邮收件人
                if (!string.IsNullOrWhiteSpace(sSendTo))
                {
                    // The list is split on semicolons; blank or non-matching entries are dropped.
                    // CC and BCC below follow the same rule.
                    string[] emails = clsArrayOpr.GetUniqueListResutl(sSendTo.Split(new char[] { ';' }));
                    foreach (string email in emails)
                    {
                        if (!string.IsNullOrWhiteSpace(email) && reg.IsMatch(email))
                        {
                            mail.To.Add(new MailAddress(email));
                        }
                    }
                }
                if (!string.IsNullOrWhiteSpace(sSendToCC))
                {
                    string[] CCs = clsArrayOpr.GetUniqueListResutl(sSendToCC.Split(new char[] { ';' }));
                    foreach (string CC in CCs)
                    {
                        if (!string.IsNullOrWhiteSpace(CC) && reg.IsMatch(CC))
                        {
                            mail.CC.Add(new MailAddress(CC));
                        }
                    }
                }
                if (!string.IsNullOrWhiteSpace(sSendToBCC))
                {
                    string[] BCCs = clsArrayOpr.GetUniqueListResutl(sSendToBCC.Split(new char[] { ';' }));
                    foreach (string BCC in BCCs)
                    {
                        if (!string.IsNullOrWhiteSpace(BCC) && reg.IsMatch(BCC))
                        {
                            mail.Bcc.Add(new MailAddress(BCC));
                        }
                    }
                }
                #region [处理gmail主题存在换行符的情况
                // MailMessage rejects a subject containing carriage returns or line feeds, so both
                // are removed after parameter resolution.
                mail.Subject = sSubject.Replace("\r", "").Replace("\n", "");
                #endregion
                mail.IsBodyHtml = true;
                mail.SubjectEncoding = System.Text.Encoding.UTF8;
                mail.BodyEncoding = System.Text.Encoding.UTF8;
                mail.Priority = iPriority;
                if (!string.IsNullOrWhiteSpace(sDispositionNotification))
                {
                    // Asks the receiving client to send a read receipt to the configured address.
                    mail.Headers.Add("Disposition-Notification-To", sDispositionNotification);
                }
                //start to fetch data to replace the data in body content
                DataTable tblData = new DataTable();
                if (!string.IsNullOrWhiteSpace(sScriptOnSrc))
                {
                    using (clsSecurityManagerExt objAcsExt = new clsSecurityManagerExt(objDstAccessCred))
                    {
                        objAcsExt.BeginImpersonate();
                        tblData = objDstDataAccess.ExecuteTable(sScriptOnSrc);
                    }
                }
                // Table expansion runs before attachments because embedded image names are
                // searched for in the finished body text.
                sHTMLBodyContent = ParseMailBodyContent(sHTMLBodyContent, tblData);
                //start to fetch attachments or embeeded images and append to body content and mail content
                AppendAttachments(mail, execCaseID, sTaskID, sEmailID, ref sHTMLBodyContent);
                mail.Body = sHTMLBodyContent;

                try
                {
                    //check connection provider status before email sending
                    if (Check_ExecTask_CurrentStatus(execTaskID) != enuTaskStatusCategory.Executing)
                    {
                        throw new clsException(sActionName, string.Empty, "The current task has been cancelled or any exception happened.");
                    }

                    SmtpClient smp = new SmtpClient();
                    smp.Host = sEmailSMTPServer;
                    smp.DeliveryMethod = SmtpDeliveryMethod.Network;
                    // Value is in milliseconds: 1,000,000 ms is about 16.7 minutes.
                    smp.Timeout = 1000000;
                    smp.EnableSsl = iIsSSL > 0;
                    smp.Port = iEmailPort > 0 ? iEmailPort : 25;
                    // Credentials are attached only when an account name is configured; otherwise
                    // the client connects without them.
                    if(!string.IsNullOrWhiteSpace(sCredAcc))
                    {
                        smp.UseDefaultCredentials = true;
                        smp.Credentials = new System.Net.NetworkCredential(sCredAcc, sCredPassword);
                    }
                    
                    smp.Send(mail);
                    // Success entry carries the subject as its message.
                    Record_SvcOpsLog(enuServiceCategory.Launchpad.ToString(), taskCategory, execCaseID, execTaskID, sTaskID, sTaskName, "SendEmail", "", iDataVersion, enuTaskStatusCategory.Succeed.ToString(), sSubject, 0);
                }
                catch (Exception ex)
                {
                    // Uses the inner exception when present so the log shows the underlying cause;
                    // otherwise the caught exception itself is wrapped.
                    throw new clsException("SendEmail", "Send", (ex.InnerException == null ? ex : ex.InnerException));
                }

                //finally, update the status of email task

                if (!string.IsNullOrWhiteSpace(sFinScriptOnDst))
                {
                    using (clsSecurityManagerExt objAcsExt = new clsSecurityManagerExt(objDstAccessCred))
                    {
                        objAcsExt.BeginImpersonate();
                        _ObjExecProvider.CheckExecTaskDataVersionIsAligned(execTaskID, iDataVersion);
                        objDstDataAccess.ExecuteNonQuery(sFinScriptOnDst);
                    }
                }
            }
            catch (clsException ex)
            {
                bPerformSucess = false;
                sExecMessage = ex.Message;
                Record_SvcOpsLog(enuServiceCategory.Launchpad.ToString(), taskCategory, execCaseID, execTaskID, sTaskID, sTaskName, ex.mActionName, ex.mActionData, iDataVersion, enuTaskStatusCategory.Failure.ToString(), ex.Message, 0);
            }

            catch (Exception ex)
            {
                bPerformSucess = false;
                sExecMessage = ex.Message;
                Record_SvcOpsLog(enuServiceCategory.Launchpad.ToString(), taskCategory, execCaseID, execTaskID, sTaskID, sTaskName, sActionName, "", iDataVersion, false, sExecMessage,0);
            }
            finally
            {
                // Always runs, so the task never stays in Executing after this method; a
                // successful run also gets this second log entry besides the one written after
                // sending.
                Update_ExecTask_Status(execTaskID, (bPerformSucess ? enuTaskStatusCategory.Succeed : enuTaskStatusCategory.Failure), sExecMessage, 0);
                if (bPerformSucess)
                {
                    Record_SvcOpsLog(enuServiceCategory.Launchpad.ToString(), taskCategory, execCaseID, execTaskID, sTaskID, sTaskName, sActionName, "", iDataVersion,true, "Email has been sent",0);
                }
            }
        }

        /// <summary>
        /// clsEmailParser.ToString extracts the Body segment and expands each table segment in it
        /// from tblData.
        /// </summary>
        private string ParseMailBodyContent(string preContent, DataTable tblData)
        {
            return new clsEmailParser(preContent, tblData).ToString();
        }

        /// <summary>
        /// Loads attachment rows and embedded image rows by emailID. When image rows exist, it adds
        /// a plain-text view and an HTML view whose images are linked resources; bodyContent is
        /// updated in place.
        /// </summary>
        private void AppendAttachments(MailMessage mail, string execCaseID, string taskID,string emailID, ref string bodyContent)
        {
            #region append attachments and append into mail content
            dtBaseOpr objAttachOpr = new dtBaseOpr(new dtPKGTaskEMailAttachments(new typLoginUserInfo()), _CurDataProvider);
            clsQuery objAttachQuery = objAttachOpr.mCurDataInfo.GetQuerySet();
            objAttachQuery.mWhereSet.AddItem("EMailID", emailID);
            ArrayList arAttachments = objAttachOpr.SearchIntoArrayList(objAttachQuery);
            if (arAttachments != null && arAttachments.Count > 0)
            {
                foreach (Hashtable hsAttachment in arAttachments)
                {
                    // A positive value takes the file bytes and name from PickUpGeneratorFile for
                    // this case; zero or less uses the bytes and file name stored on the row.
                    int iAttachmentCategory = clsArrayOpr.GetHashTableInt(hsAttachment, "IsTaskRelated"); // [新增:0为附件，1为外链]
                    string sAttachName = string.Empty;
                    byte[] bAttachmentByteData = null;
                    if (iAttachmentCategory > 0)
                    {
                        string sGenTaskID = clsArrayOpr.GetHashTableString(hsAttachment, "GenTaskID"); // [新增:外链的情况下，GenTaskID一定设置在附件表内了，可以从文件产生器里面拿到数据，仍以流的形式传到Stream中]
                        bAttachmentByteData = PickUpGeneratorFile(sGenTaskID, execCaseID, ref sAttachName);
                    }
                    else
                    {
                        sAttachName = clsArrayOpr.GetHashTableString(hsAttachment, "AttachmentFileName");
                        bAttachmentByteData = clsArrayOpr.GetHashTableByteArray(hsAttachment, "AttachmentByteData");
                    }
                    // A null byte array here makes MemoryStream throw, and SendEmail then records
                    // the run as failed.
                    mail.Attachments.Add(new Attachment(new System.IO.MemoryStream(bAttachmentByteData), sAttachName));
                }
            }
            #endregion
            #region append embedded images and append into mail content

            dtBaseOpr objEmbImgOpr = new dtBaseOpr(new dtPKGTaskEMailEmbeddedImgs(new typLoginUserInfo()), _CurDataProvider);
            clsQuery objEmbImgQuery = objEmbImgOpr.mCurDataInfo.GetQuerySet();
            objEmbImgQuery.mWhereSet.AddItem("EMailID", emailID);
            arAttachments = objEmbImgOpr.SearchIntoArrayList(objEmbImgQuery);
            if (arAttachments != null && arAttachments.Count > 0)
            {

                System.Collections.Generic.List<LinkedResource> resources = new System.Collections.Generic.List<LinkedResource>();

                for (int i = 0; i < arAttachments.Count; i++)
                {
                    Hashtable hsEmbeddedImgs = arAttachments[i] as Hashtable;
                    string sImgFileName = clsArrayOpr.GetHashTableString(hsEmbeddedImgs, "ImgFileName");
                    byte[] bImgByteData = clsArrayOpr.GetHashTableByteArray(hsEmbeddedImgs, "ImgByteData");
                    // An image is embedded only when its file name text appears in the body; rows
                    // with a blank name or an unused name are left out.
                    if (!string.IsNullOrEmpty(sImgFileName) && bodyContent.IndexOf(sImgFileName) > -1)
                    {
                        LinkedResource resLogo = new LinkedResource(new System.IO.MemoryStream(bImgByteData));
                        // The ID comes from the row index, so IDs can skip numbers: if only the
                        // second row is used it becomes img_1.
                        string sID = string.Format("img_{0}", i);
                        resLogo.ContentId = sID;
                        // Every occurrence of the name is replaced with a quoted cid reference,
                        // e.g. src=logo.png becomes src="cid:img_0", so the template is expected
                        // to reference the name without its own quotes.
                        bodyContent = bodyContent.Replace(sImgFileName, string.Format("\"cid:{0}\"", sID));
                        resources.Add(resLogo);
                    }
                }
                // Built from the body after the cid replacements so the HTML view and the linked
                // resources agree.
                AlternateView avHtml = AlternateView.CreateAlternateViewFromString(bodyContent, System.Text.Encoding.UTF8, "text/html");

                foreach (LinkedResource resource in resources)
                {
                    avHtml.LinkedResources.Add(resource);
                }
                AlternateView avPlain = AlternateView.CreateAlternateViewFromString("You must use an e-mail client that supports HTML message",
                                                                        null, "text/plain");
                // Plain text is added before HTML because in multipart/alternative the last part
                // is the preferred one.
                mail.AlternateViews.Add(avPlain);
                mail.AlternateViews.Add(avHtml);
            }
            #endregion

        }
    }
}

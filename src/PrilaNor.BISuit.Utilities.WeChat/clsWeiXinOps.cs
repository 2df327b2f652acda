using System;
using System.Collections;
using System.Collections.Generic;
using System.Data;
using System.Linq;

using PrilaNor.BISuit.DataAccess;
using PrilaNor.BISuit.Framework;
using PrilaNor.BISuit.BizLogic.BizData;
using Newtonsoft.Json;
using PrilaNor.BISuit.BizLogic.RestHelper;
using PrilaNor.BISuit.BizLogic.WeiXinData;
using System.IO;
using PrilaNor.BISuit.BizLogic.MarkHelper;
using PrilaNor.BISuit.BizLogic.ServiceManagement;

namespace PrilaNor.BISuit.Utilities.WeChat
{
    /// <summary>
    /// Runs one message-dispatch task. It loads the task and its message settings and builds one
    /// WeChat message. It then sends that message once, per source row, or per batch of rows, and
    /// logs the outcome.
    /// </summary>
    public class clsWeiXinOps : clsServiceBasicDataOpr
    {
        clsWXServiceSupportBasic _objWXOpr = new clsWXServiceSupportBasic();

        /// <summary>
        /// Any exception ends the task as TASK_FAIL_DONE. Error replies inside the row loops are
        /// only logged as warnings and leave the task TASK_FULL_DONE. _dataCount counts what was
        /// delivered without an error reply.
        /// </summary>
        public void DispatchToWx(string execCaseID, string execTaskID, string taskCategory)
        {
            bool _bResult = true;
            string _strException = string.Empty;
            string _strActionName = "DispatchToWx";

            string _strTaskID = string.Empty, _strTaskName = string.Empty, _strSrcDataSourceID = string.Empty, _strSrcDatabaseID = string.Empty;
            string _strSrcDatabaseName = string.Empty, _strDstDatabaseID = string.Empty, _strTableID = string.Empty, _strTableName = string.Empty;
            string _strScriptOnSrc = string.Empty, _strTaskStatus = string.Empty;
            int _intTaskDataVer = 0;

            string _strWX_MsgID = string.Empty;
            int _intBatchSize = 0;
            int _dataCount = 0;
            enuWeChatMessageTargetObjType _enuTarType = enuWeChatMessageTargetObjType.UserID;
            enuWeChatMessageType _enumMsgType = enuWeChatMessageType.text;
            string _strToObjectIDs = string.Empty, _strObjectType = string.Empty, _strMsgContent = string.Empty, _strMsg_TTitle = string.Empty, _strMsg_Description = string.Empty;
            string _strMsg_Url = string.Empty, _strMsg_Btn_Text = string.Empty;

            string _strMsg_Task_ID = string.Empty, _strMsg_Task_Btn1_Key = string.Empty, _strMsg_Task_Btn1_Name = string.Empty, _strMsg_Task_Btn1_Replace_Name = string.Empty;
            string _strMsg_Task_Btn1_Color = string.Empty, _strMsg_Task_Btn1_IsBold = string.Empty;
            string _strMsg_Task_Btn2_Key = string.Empty, _strMsg_Task_Btn2_Name = string.Empty, _strMsg_Task_Btn2_Replace_Name = string.Empty;
            string _strMsg_Task_Btn2_Color = string.Empty, _strMsg_Task_Btn2_IsBold = string.Empty;
            string _strDstDataService = string.Empty, _strDstDataTable = string.Empty;

            clsConnectionCredential _objSrcDbConn = null;
            clsDataAccessOpr _objSrcDbAccessOpr = null;

            try
            {
                // Task fields are copied to locals so the catch and finally blocks can still log
                // them when a later step throws.
                dtEXECTaskListVw _objTaskInfo = new dtBaseOpr(new dtEXECTaskListVw(new typLoginUserInfo()), this._CurDataProvider).SearchByID(execTaskID) as dtEXECTaskListVw;
                // A missing task, or a result of another type, gives null and ends at "Invalid
                // ExecTaskID".
                if (_objTaskInfo != null)
                {
                    _strTaskID = _objTaskInfo.mTaskID;
                    _strTaskName = _objTaskInfo.mTaskName;
                    _strSrcDataSourceID = _objTaskInfo.mvSrcDataSourceID;
                    _strSrcDatabaseID = _objTaskInfo.mSrcDatabaseID;
                    _strSrcDatabaseName = _objTaskInfo.mvSrcDatabaseName;
                    _strDstDatabaseID = _objTaskInfo.mDstDatabaseID;
                    _strTableID = _objTaskInfo.mDstDataTableID;
                    _strTableName = _objTaskInfo.mvDstDataTableName;
                    _strScriptOnSrc = _objTaskInfo.mScriptOnSrc; _strTaskStatus = _objTaskInfo.mTaskStatus;
                    _intTaskDataVer = _objTaskInfo.mTaskDataVersion;
                    clsQuery _q = null;
                    dtBaseOpr _msgOpr = new dtBaseOpr(new dtPKGTaskWXMsg(new typLoginUserInfo()), this._CurDataProvider);
                    _q = _msgOpr.mCurDataInfo.GetQuerySet();
                    _q.mWhereSet.AddItem("TaskID", _strTaskID);
                    ArrayList _msgItems = _msgOpr.SearchIntoArrayList(_q);
                    // Only the first message row for the task is used.
                    if (_msgItems != null && _msgItems.Count > 0)
                    {
                        Hashtable _itemSet = _msgItems[0] as Hashtable;

                        _strWX_MsgID = clsArrayOpr.GetHashTableString(_itemSet, "WX_MsgID");
                        _intBatchSize = clsArrayOpr.GetHashTableInt(_itemSet, "BatchSize");
                        string _strMsgType = clsArrayOpr.GetHashTableString(_itemSet, "MsgType");
                        _strToObjectIDs = clsArrayOpr.GetHashTableString(_itemSet, "ToObjectIDs");
                        string _strObjType = clsArrayOpr.GetHashTableString(_itemSet, "ObjectType");
                        _strMsgContent = clsArrayOpr.GetHashTableString(_itemSet, "MsgContent");
                        // Case-sensitive. A numeric string also parses and can yield a value that
                        // no case below handles, which then reaches the default branch and throws.
                        if (!Enum.TryParse(_strMsgType, out _enumMsgType))
                        {
                            throw new clsException(_strActionName, _strMsgType, "Invalid message type");
                        }
                        if (!Enum.TryParse(_strObjType, out _enuTarType))
                        {
                            throw new clsException(_strActionName, _strObjType, "Invalid message target type");
                        }
                        // Checked before parameter substitution, so a list that turns blank only
                        // after substitution passes here.
                        if (string.IsNullOrWhiteSpace(_strToObjectIDs))
                        {
                            throw new clsException(_strActionName, string.Empty, "toObjectIDs is empty");
                        }
                        //标题,描述,URL,按钮
                        _strMsg_TTitle = clsArrayOpr.GetHashTableString(_itemSet, "Msg_Ttile");
                        _strMsg_Description = clsArrayOpr.GetHashTableString(_itemSet, "Msg_Description");
                        _strMsg_Url = clsArrayOpr.GetHashTableString(_itemSet, "Msg_Url");
                        _strMsg_Btn_Text = clsArrayOpr.GetHashTableString(_itemSet, "Msg_Btn_Text");
                        //任务卡片消息及两个按钮
                        _strMsg_Task_ID = clsArrayOpr.GetHashTableString(_itemSet, "Msg_Task_ID");
                        _strMsg_Task_Btn1_Key = clsArrayOpr.GetHashTableString(_itemSet, "Msg_Task_Btn1_Key");
                        _strMsg_Task_Btn1_Name = clsArrayOpr.GetHashTableString(_itemSet, "Msg_Task_Btn1_Name");
                        _strMsg_Task_Btn1_Replace_Name = clsArrayOpr.GetHashTableString(_itemSet, "Msg_Task_Btn1_Replace_Name");
                        _strMsg_Task_Btn1_Color = clsArrayOpr.GetHashTableString(_itemSet, "Msg_Task_Btn1_Color");
                        _strMsg_Task_Btn1_IsBold = clsArrayOpr.GetHashTableString(_itemSet, "Msg_Task_Btn1_IsBold");

                        _strMsg_Task_Btn2_Key = clsArrayOpr.GetHashTableString(_itemSet, "Msg_Task_Btn2_Key");
                        _strMsg_Task_Btn2_Name = clsArrayOpr.GetHashTableString(_itemSet, "Msg_Task_Btn2_Name");
                        _strMsg_Task_Btn2_Replace_Name = clsArrayOpr.GetHashTableString(_itemSet, "Msg_Task_Btn2_Replace_Name");
                        _strMsg_Task_Btn2_Color = clsArrayOpr.GetHashTableString(_itemSet, "Msg_Task_Btn2_Color");
                        _strMsg_Task_Btn2_IsBold = clsArrayOpr.GetHashTableString(_itemSet, "Msg_Task_Btn2_IsBold");
                    }
                    else
                    {
                        throw new clsException(_strActionName, string.Empty, "Invalid WxMessage TaskID");
                    }
                    // Only checks that the destination table has a service URL registered. The
                    // send URL itself is read by RefreshAccessToken for the same table ID.
                    _q = new dtBaseOpr(new dtCOMMDataTable(new typLoginUserInfo()), this._CurDataProvider).mCurDataInfo.GetQuerySet();
                    _q.mSelectSet.AddSelItem("WX_ServiceURL");
                    _q.mWhereSet.AddItem("DataTableID", _strTableID);
                    if (string.IsNullOrWhiteSpace(this._CurDataProvider.ExecuteScalar(_q) as string))
                    {
                        throw new clsException(_strActionName, _strTableName, "Register the service invoke URL first.");
                    }
                }
                else
                {
                    throw new clsException(_strActionName, string.Empty, "Invalid ExecTaskID");
                }

                //相关parameter动态替换
                this._ObjExecProvider.ParseSQLScriptByCustomizedParameters(execCaseID, _strScriptOnSrc, ref _strScriptOnSrc);
                // Substitution in the script, recipient list and content happens before anything
                // uses them. Title, description, URL and button fields are substituted only in the
                // branches that send them.
                this._ObjExecProvider.ParseSQLScriptByCustomizedParameters(execCaseID, _strToObjectIDs, ref _strToObjectIDs);
                this._ObjExecProvider.ParseSQLScriptByCustomizedParameters(execCaseID, _strMsgContent, ref _strMsgContent);

                // Must precede the switch: media uploads need the loaded token and its service
                // URL, and agentid below comes from the app settings loaded here.
                _objWXOpr.RefreshAccessToken(_strTableID);

                clsMessage _objMsg = null;
                switch (_enumMsgType)
                {
                    case enuWeChatMessageType.text:
                        clsMessageText _textMsg = new clsMessageText();
                        _textMsg.text = new clsMessageContentText();
                        _textMsg.text.content = _strMsgContent;
                        _objMsg = _textMsg;
                        break;
                    case enuWeChatMessageType.image:
                        clsMessageImage _imageMsg = new clsMessageImage();
                        _imageMsg.image = new clsMessageContentImage();
                        // Media types upload the file again on every dispatch and send the
                        // media_id that comes back.
                        _imageMsg.image.media_id = this.ClaimMediaFileID(execCaseID, _strWX_MsgID, enuWeChatMediaFileType.Image, _strDstDatabaseID);
                        _objMsg = _imageMsg;
                        break;
                    case enuWeChatMessageType.video:
                        this._ObjExecProvider.ParseSQLScriptByCustomizedParameters(execCaseID, _strMsg_TTitle, ref _strMsg_TTitle);
                        this._ObjExecProvider.ParseSQLScriptByCustomizedParameters(execCaseID, _strMsg_Description, ref _strMsg_Description);
                        clsMessageVideo _videoMsg = new clsMessageVideo();
                        _videoMsg.video = new clsMessageContentVideo();
                        // Only the exact Environment.NewLine sequence is removed, so a lone line
                        // feed stays.
                        _videoMsg.video.title = _strMsg_TTitle.Replace(Environment.NewLine, string.Empty);
                        _videoMsg.video.description = _strMsg_Description;
                        _videoMsg.video.media_id = this.ClaimMediaFileID(execCaseID, _strWX_MsgID, enuWeChatMediaFileType.Video, _strDstDatabaseID);
                        _objMsg = _videoMsg;
                        break;
                    case enuWeChatMessageType.file:
                        clsMessageFile _fileMsg = new clsMessageFile();
                        _fileMsg.file = new clsMessageContentMedia();
                        _fileMsg.file.media_id = this.ClaimMediaFileID(execCaseID, _strWX_MsgID, enuWeChatMediaFileType.File, _strDstDatabaseID);
                        _objMsg = _fileMsg;
                        break;
                    case enuWeChatMessageType.textcard:
                        this._ObjExecProvider.ParseSQLScriptByCustomizedParameters(execCaseID, _strMsg_TTitle, ref _strMsg_TTitle);
                        this._ObjExecProvider.ParseSQLScriptByCustomizedParameters(execCaseID, _strMsg_Description, ref _strMsg_Description);
                        this._ObjExecProvider.ParseSQLScriptByCustomizedParameters(execCaseID, _strMsg_Url, ref _strMsg_Url);
                        this._ObjExecProvider.ParseSQLScriptByCustomizedParameters(execCaseID, _strMsg_Btn_Text, ref _strMsg_Btn_Text);
                        clsMessageTextCard _textCardMsg = new clsMessageTextCard();
                        _textCardMsg.textcard = new clsMessageContentTextCard();
                        _textCardMsg.textcard.title = _strMsg_TTitle.Replace(Environment.NewLine,string.Empty); //标题，不超过128个字符，超过自动截断
                        _textCardMsg.textcard.description = _strMsg_Description;
                        _textCardMsg.textcard.url = _strMsg_Url.Replace(Environment.NewLine, string.Empty); //点击后跳转的链接
                        _textCardMsg.textcard.btntxt = _strMsg_Btn_Text.Replace(Environment.NewLine, string.Empty); //按钮文字。 默认为“详情”， 不超过4个文字，超过自动截断。
                        _objMsg = _textCardMsg;
                        break;
                    case enuWeChatMessageType.taskcard:
                        this._ObjExecProvider.ParseSQLScriptByCustomizedParameters(execCaseID, _strMsg_TTitle, ref _strMsg_TTitle);
                        this._ObjExecProvider.ParseSQLScriptByCustomizedParameters(execCaseID, _strMsg_Description, ref _strMsg_Description);
                        this._ObjExecProvider.ParseSQLScriptByCustomizedParameters(execCaseID, _strMsg_Url, ref _strMsg_Url);
                        this._ObjExecProvider.ParseSQLScriptByCustomizedParameters(execCaseID, _strMsg_Task_ID, ref _strMsg_Task_ID);
                        this._ObjExecProvider.ParseSQLScriptByCustomizedParameters(execCaseID, _strMsg_Task_Btn1_Key, ref _strMsg_Task_Btn1_Key);
                        this._ObjExecProvider.ParseSQLScriptByCustomizedParameters(execCaseID, _strMsg_Task_Btn1_Name, ref _strMsg_Task_Btn1_Name);
                        this._ObjExecProvider.ParseSQLScriptByCustomizedParameters(execCaseID, _strMsg_Task_Btn1_Replace_Name, ref _strMsg_Task_Btn1_Replace_Name);
                        this._ObjExecProvider.ParseSQLScriptByCustomizedParameters(execCaseID, _strMsg_Task_Btn1_Color, ref _strMsg_Task_Btn1_Color);
                        this._ObjExecProvider.ParseSQLScriptByCustomizedParameters(execCaseID, _strMsg_Task_Btn2_Key, ref _strMsg_Task_Btn2_Key);
                        this._ObjExecProvider.ParseSQLScriptByCustomizedParameters(execCaseID, _strMsg_Task_Btn2_Name, ref _strMsg_Task_Btn2_Name);
                        this._ObjExecProvider.ParseSQLScriptByCustomizedParameters(execCaseID, _strMsg_Task_Btn2_Replace_Name, ref _strMsg_Task_Btn2_Replace_Name);
                        this._ObjExecProvider.ParseSQLScriptByCustomizedParameters(execCaseID, _strMsg_Task_Btn2_Color, ref _strMsg_Task_Btn2_Color);
                        clsMessageTaskCard _taskCardMsg = new clsMessageTaskCard();
                        _taskCardMsg.taskcard = new clsMessageContentTaskCard();
                        _taskCardMsg.taskcard.title = _strMsg_TTitle.Replace(Environment.NewLine, string.Empty); //标题，不超过128个字符，超过自动截断
                        _taskCardMsg.taskcard.description = _strMsg_Description;
                        _taskCardMsg.taskcard.url = _strMsg_Url.Replace(Environment.NewLine, string.Empty); //点击后跳转的链接
                        _taskCardMsg.taskcard.task_id = _strMsg_Task_ID.Replace(Environment.NewLine, string.Empty);
                        // Exactly two buttons are always sent. IsBold is true only for the exact
                        // string "1", and it is not passed through parameter substitution.
                        _taskCardMsg.taskcard.btn = new List<clsContentTaskCardBtn>();
                        _taskCardMsg.taskcard.btn.Add(new clsContentTaskCardBtn()
                        {
                            key = _strMsg_Task_Btn1_Key.Replace(Environment.NewLine, string.Empty),
                            name = _strMsg_Task_Btn1_Name.Replace(Environment.NewLine, string.Empty),
                            replace_name = _strMsg_Task_Btn1_Replace_Name.Replace(Environment.NewLine, string.Empty),
                            color = _strMsg_Task_Btn1_Color.Replace(Environment.NewLine, string.Empty),
                            is_bold = string.Equals(_strMsg_Task_Btn1_IsBold, "1")
                        });
                        _taskCardMsg.taskcard.btn.Add(new clsContentTaskCardBtn()
                        {
                            key = _strMsg_Task_Btn2_Key.Replace(Environment.NewLine, string.Empty),
                            name = _strMsg_Task_Btn2_Name.Replace(Environment.NewLine, string.Empty),
                            replace_name = _strMsg_Task_Btn2_Replace_Name.Replace(Environment.NewLine, string.Empty),
                            color = _strMsg_Task_Btn2_Color.Replace(Environment.NewLine, string.Empty),
                            is_bold = string.Equals(_strMsg_Task_Btn2_IsBold, "1")
                        });

                        _objMsg = _taskCardMsg;
                        break;
                    default:
                        throw new clsException(_strActionName, _enumMsgType.ToString(), "Unsupported message type");
                }
                _strToObjectIDs = _strToObjectIDs.Replace(Environment.NewLine, string.Empty);
                // Any mix of separators works and empty pieces are dropped: "u1,u2;;u3|u4" gives
                // u1, u2, u3, u4.
                string[] _arrKeyItems = _strToObjectIDs.Split(new char[] { ',', '|', ';' }, StringSplitOptions.RemoveEmptyEntries);
                // Recipients for the single send. Row-driven sends replace them on each clone.
                _objMsg.InitToObjectIDs(_arrKeyItems, _enuTarType);
                _objMsg.agentid = this._objWXOpr.mWXAppAgentID;
                DataTable _dtData = new DataTable();
                // With a source script, recipients come from the query rows. Without one, a single
                // message goes to the IDs above, and an error reply aborts the task.
                if (!string.IsNullOrWhiteSpace(_strScriptOnSrc))
                {
                    _objSrcDbConn = this._ObjResProvider.GetConnectionCredForDatabase(_strSrcDatabaseID, enuAccountCategory.CONN,enuDataAccessLevel.DBAccess);
                    if (_objSrcDbConn.IsEmpty)
                    {
                        throw new clsException(_strActionName, _strSrcDatabaseID, "Invalid src database connection");
                    }
                    _objSrcDbAccessOpr = this.GetSpeicalDataSourceAccessOpr(_objSrcDbConn);

                    //模拟登录身份
                    using (clsSecurityManagerExt userManager = new clsSecurityManagerExt(_objSrcDbConn))
                    {
                        userManager.BeginImpersonate();

                        _dtData = _objSrcDbAccessOpr.ExecuteTable(_strScriptOnSrc);

                    }
                    
                    // Field placeholders in the recipient text name the columns whose values
                    // become recipients for each row.
                    List<clsFieldPlaceHolder> _objFieldList = clsMarkHelper.PickUpFieldPlacerList(_strToObjectIDs, true);
                    //将_objMsg进一步细化成批发送，每批_intBatchSize的规模
                    List<string> _arrAccountWaitingForSend = new List<string>();
                    // A BatchSize below 2, including 0 from a missing value, means one message per
                    // row.
                    if (_intBatchSize < 2) //单发
                    {
                        _dataCount = 0;
                        int _successCount = 0;
                        foreach (DataRow _row in _dtData.Rows)
                        {
                            // Reset for each row. Duplicate values within one row's columns are
                            // dropped.
                            _arrAccountWaitingForSend.Clear();
                            foreach (clsFieldPlaceHolder _objField in _objFieldList)
                            {
                                if (!string.IsNullOrWhiteSpace(_objField.mFieldName))
                                {
                                    string _strValue = clsMarkHelper.PickUpFiledValue(_objField.mFieldName, _row);
                                    if (!_arrAccountWaitingForSend.Contains(_strValue))
                                    {
                                        _arrAccountWaitingForSend.Add(_strValue);
                                    }
                                }
                            }

                            // Cloned so per-row recipients and content never alter the template
                            // that later rows reuse.
                            clsMessage _objMsgClo = CloneObjMsg(_objMsg);
                            _objMsgClo.InitToObjectIDs(_arrAccountWaitingForSend.ToArray(), _enuTarType);
                            // Only per-row sends fill content from the row; batch sends keep the
                            // template content.
                            _objMsgClo.InitDataContent(_row);
                            string _sendResult = _objWXOpr.SendMessage(_objMsgClo);
                            // Counts attempts, not successes, and is used only as the "n/total"
                            // position in the warning.
                            _successCount++;
                            if (!string.IsNullOrWhiteSpace(_sendResult))
                            {
                                this.Record_SvcOpsWarning(
                                    enuServiceCategory.MSG.ToString(),
                                    taskCategory,
                                    execCaseID,
                                    execTaskID,
                                    _strTaskID,
                                    _strTaskName, "SendMsg",
                                    string.Format("{0}/{1}", _successCount, _dtData.Rows.Count), _intTaskDataVer, _sendResult, _dataCount);
                            }
                            else
                            {
                                _dataCount += 1;
                            }
                        }
                    }
                    else //批发
                    {
                        // _tempBatchSize counts rows, and recipients are deduplicated across the
                        // whole batch, so a batch can reach fewer users than it has rows. With
                        // BatchSize 3 and 7 rows, sends happen after rows 3 and 6, and row 7 goes
                        // out in the tail send below.
                        int _tempBatchSize = 0;
                        _dataCount = 0;
                        _arrAccountWaitingForSend.Clear();
                        foreach(DataRow _row in _dtData.Rows)
                        {
                            foreach (clsFieldPlaceHolder _objField in _objFieldList)
                            {
                                if (!string.IsNullOrWhiteSpace(_objField.mFieldName))
                                {
                                    string _strValue = clsMarkHelper.PickUpFiledValue(_objField.mFieldName, _row);
                                    if (!_arrAccountWaitingForSend.Contains(_strValue))
                                    {
                                        _arrAccountWaitingForSend.Add(_strValue);
                                    }
                                }
                            }
                            _tempBatchSize++;
                            if (_tempBatchSize == _intBatchSize)
                            {
                                clsMessage _objMsgClo = CloneObjMsg(_objMsg);
                                _objMsgClo.InitToObjectIDs(_arrAccountWaitingForSend.ToArray(), _enuTarType);
                                string _sendResult = _objWXOpr.SendMessage(_objMsgClo);
                                if (!string.IsNullOrWhiteSpace(_sendResult))
                                {
                                    this.Record_SvcOpsWarning(
                                        enuServiceCategory.MSG.ToString(),
                                        taskCategory,
                                        execCaseID, 
                                        execTaskID,
                                        _strTaskID,
                                        _strTaskName, "SendMsg",
                                        string.Format("{0}/{1}", _tempBatchSize, _dtData.Rows.Count), _intTaskDataVer, _sendResult, _dataCount);
                                }
                                else
                                {
                                    // On success adds the batch's row count, not its recipient
                                    // count.
                                    _dataCount += _intBatchSize;
                                }
                                _arrAccountWaitingForSend.Clear();
                                _tempBatchSize = 0;
                            }
                        }
                        // Sends the partial last batch. It is skipped when those rows produced no
                        // recipient.
                        if (_tempBatchSize > 0 && _arrAccountWaitingForSend.Count > 0)
                        {
                            clsMessage _objMsgClo = CloneObjMsg(_objMsg);
                            _objMsgClo.InitToObjectIDs(_arrAccountWaitingForSend.ToArray(), _enuTarType);
                            string _sendResult = _objWXOpr.SendMessage(_objMsgClo);
                            if (!string.IsNullOrWhiteSpace(_sendResult))
                            {
                                this.Record_SvcOpsWarning(
                                    enuServiceCategory.MSG.ToString(),
                                    taskCategory,
                                    execCaseID, 
                                    execTaskID,
                                    _strTaskID,
                                    _strTaskName, "SendMsg",
                                    string.Format("{0}/{1}", _tempBatchSize, _dtData.Rows.Count), _intTaskDataVer, _sendResult, _dataCount);
                            }
                            else
                            {
                                _dataCount += _tempBatchSize;
                            }
                            _arrAccountWaitingForSend.Clear();
                            _tempBatchSize = 0;
                        }
                    }
                }
                else
                {
                    string _sendResult = _objWXOpr.SendMessage(_objMsg);
                    if (!string.IsNullOrWhiteSpace(_sendResult))
                    {
                        throw new clsException("SendMsg", string.Empty, _sendResult);
                    }
                    // The single send counts as one delivery.
                    _dataCount++;
                }
            }
            catch (clsException _e)
            {
                // A clsException is logged with its own action name and data, while other
                // exceptions are logged under DispatchToWx.
                _bResult = false;
                _strException = _e.Message;
                this.Record_SvcOpsLog(enuServiceCategory.MSG.ToString(), taskCategory, execCaseID, execTaskID, _strTaskID, _strTaskName, _e.mActionName, _e.mActionData, _intTaskDataVer,
                    enuTaskStatusCategory.TASK_FAIL_DONE.ToString(), _e.Message, _dataCount);
            }
            catch (Exception _e)
            {
                _bResult = false;
                _strException = _e.Message;
                this.Record_SvcOpsLog(enuServiceCategory.MSG.ToString(), taskCategory, execCaseID, execTaskID, _strTaskID, _strTaskName, _strActionName, string.Empty, _intTaskDataVer,
                    false, _strException, _dataCount);
            }
            finally
            {
                // Runs on every path, so the task always gets a final status together with the
                // count reached before any failure.
                this.Update_ExecTask_Status(execTaskID, _bResult ? enuTaskStatusCategory.TASK_FULL_DONE : enuTaskStatusCategory.TASK_FAIL_DONE, _strException, _dataCount);
                if (_bResult)
                {
                    this.Record_SvcOpsLog(enuServiceCategory.MSG.ToString(), taskCategory, execCaseID, execTaskID, _strTaskID, _strTaskName, _strActionName, string.Empty, _intTaskDataVer,
                    true, "Message has been sent", _dataCount);
                }
            }
        }

        /// <summary>
        /// Uploads the first stored media file of this type for the message and returns its
        /// media_id. {ACCESS_TOKEN} and {TYPE} are filled in the URL, with the type taken from the
        /// enum name.
        /// </summary>
        private string ClaimMediaFileID(string execCaseID, string msgID, enuWeChatMediaFileType fileType, string wxAppID)
        {
            string _media_id = string.Empty;

            string _filename = string.Empty;
            byte[] _fileData = this.GetFirstMediaFileData(execCaseID, msgID, fileType, out _filename);

            string _url = this._objWXOpr.Get_WeChatAppServiceURL(wxAppID, enuWeChatServiceCategory.AAService);

            #region //成功返回类似
            //{
            //    "errcode": 0,
            //    "errmsg": "ok",
            //    "type":"image",
            //    "media_id": "1G6nrLmr5EC3MMb_-zK1dDdzmd0p7cNliYu9V5w7o8K0",
            //    "created_at": "1380000000"
            //}
            #endregion
            if (!string.IsNullOrWhiteSpace(_url))
            {
                // Renews only when the token is no longer valid, so the upload uses whichever
                // token is current.
                this._objWXOpr.objAccessToken.ReNewToken();
                _url = _url.Replace(clsWXServiceSupportBasic.CONST_AccessToken, this._objWXOpr.objAccessToken.mACCESS_TOKEN).Replace(clsWXServiceSupportBasic.CONST_Type, fileType.ToString());
                clsRestHelper _restHelper = new clsRestHelper(_url, enuHttpVerb.POST, enuHttpContentType.FormData);
                _restHelper.PostDataBytes = _fileData;
                _restHelper.PostHeader = string.Format(@"name=""media"";filename=""{0}"";filelength={1}", _filename, _fileData.Length);
                string _resultJson = _restHelper.MakeRequest();
                clsResultMediaMessage _result = JsonConvert.DeserializeObject<clsResultMediaMessage>(_resultJson);
                if (_result.errcode == 0)
                {
                    _media_id = _result.media_id;
                }
                else //失败则抛出异常
                {
                    // An error reply throws and aborts the dispatch.
                    throw new clsException("ClaimMediaID", msgID, _result.ToString());
                }
            }
            return _media_id;
        }

        /// <summary>
        /// Takes a single row for the message ID and file type. A task-related file is produced by
        /// the generator task for this exec case, otherwise the stored name and bytes are used. No
        /// row throws.
        /// </summary>
        private byte[] GetFirstMediaFileData(string execCaseID, string msgID, enuWeChatMediaFileType fileType, out string fileName)
        {
            byte[] _returnValue = null;
            fileName = string.Empty;

            dtBaseOpr _mediaOpr = new dtBaseOpr(new dtPKGTaskWXMediaFiles(new typLoginUserInfo()), this._CurDataProvider);
            clsQuery _q = _mediaOpr.mCurDataInfo.GetQuerySet();
            _q.mSelectSet.mTopNum = 1;
            _q.mWhereSet.AddItem("WX_MsgID", msgID);
            _q.mWhereSet.AddItem("MediaFileType",fileType.ToString());
            ArrayList _rows = _mediaOpr.SearchIntoArrayList(_q);
            if (_rows != null && _rows.Count > 0)
            {
                Hashtable _row = _rows[0] as Hashtable;

                if (clsArrayOpr.GetHashTableInt(_row, "IsTaskRelated") == 1) //任务相关的媒体文件
                {
                    string _generateTaskID = clsArrayOpr.GetHashTableString(_row, "GenTaskID");

                    _returnValue = this.PickUpGeneratorFile(_generateTaskID, execCaseID, ref fileName);
                    
                }
                else
                {
                    fileName=clsArrayOpr.GetHashTableString(_row, "MediaFileName");

                    _returnValue = clsArrayOpr.GetHashTableByteArray(_row, "MediaFileData");
                }
            }
            else
            {
                throw new clsException("PickupMediaData", fileType.ToString(), "No media file uploaded before.");
            }
            return _returnValue;
        }

        /// <summary>
        /// Deep copy through serialization, typed by msgtype so the concrete message class and its
        /// content survive. An msgtype string outside the enum makes Enum.Parse throw.
        /// </summary>
        private clsMessage CloneObjMsg(clsMessage objSrc)
        {
            switch ((enuWeChatMessageType)Enum.Parse(typeof(enuWeChatMessageType), objSrc.msgtype))
            {
                case enuWeChatMessageType.text:
                    return clsObjectClone<clsMessageText>.CloneBySerialize(objSrc);
                case enuWeChatMessageType.file:
                    return clsObjectClone<clsMessageFile>.CloneBySerialize(objSrc);
                case enuWeChatMessageType.video:
                    return clsObjectClone<clsMessageVideo>.CloneBySerialize(objSrc);
                case enuWeChatMessageType.image:
                    return clsObjectClone<clsMessageImage>.CloneBySerialize(objSrc);
                case enuWeChatMessageType.taskcard:
                    return clsObjectClone<clsMessageTaskCard>.CloneBySerialize(objSrc);
                case enuWeChatMessageType.textcard:
                    return clsObjectClone<clsMessageTextCard>.CloneBySerialize(objSrc);
                default:
                    throw new Exception("Unsupported message type");
            }
        }
    }
}

/*
 * Record classes over dtInfo for a task design and its parts. These cover condition switches,
 * e-mails with attachments and embedded images, file copies, generators with sheets and sheet
 * formats, and WX messages with media files. Each constructor only passes the logged-in user and a
 * key column name to dtInfo. dtPKGTaskConfigure alone also lists column names.
 */
using PrilaNor.BISuit.DataAccess;

namespace PrilaNor.BISuit.BizLogic.BizData
{
    public class dtPKGTaskConfigure : dtInfo
    {
        /// <summary>
        /// DataVersion is the PKG_TaskConfigure column that CheckExecTaskDataVersionIsAligned reads
        /// to refuse a task whose design version differs from the one the case was given.
        /// </summary>
        public enum enuDBColumns
        {
            TaskID,
            DataVersion,
            CaseDBKeepDays
        }

        public dtPKGTaskConfigure(typLoginUserInfo loginUser) : base(loginUser, "TaskID") { }
    }

    public class dtPKGTaskConditionSwitchVw : dtInfo
    {
        /// <summary>
        /// The switch table's ConditionScript, looked up by SwitchID together with TaskID, is what
        /// procEXECConditionCheck runs on the platform database.
        /// </summary>
        public dtPKGTaskConditionSwitchVw(typLoginUserInfo loginUser) : base(loginUser, "SwitchID") { }
    }

    public class dtPKGTaskEMail : dtInfo
    {
        public dtPKGTaskEMail(typLoginUserInfo loginUser) : base(loginUser, "EMailID") { }
    }

    public class dtPKGTaskEMailAttachments : dtInfo
    {
        public dtPKGTaskEMailAttachments(typLoginUserInfo loginUser) : base(loginUser, "AttachmentID") { }
    }

    public class dtPKGTaskEMailEmbeddedImgs : dtInfo
    {
        public dtPKGTaskEMailEmbeddedImgs(typLoginUserInfo loginUser) : base(loginUser, "ImgID") { }
    }

    public class dtPKGTaskFileCopy : dtInfo
    {
        public dtPKGTaskFileCopy(typLoginUserInfo loginUser) : base(loginUser, "FileCopyID") { }
    }

    public class dtPKGTaskFileCopySrcItemsVw : dtInfo
    {
        public dtPKGTaskFileCopySrcItemsVw(typLoginUserInfo loginUser) : base(loginUser, "SrcItemID") { }
    }

    public class dtPKGTaskGenerator : dtInfo
    {
        public dtPKGTaskGenerator(typLoginUserInfo loginUser) : base(loginUser, "GeneratorID") { }
    }

    public class dtPKGTaskGeneratorSheets : dtInfo
    {
        public dtPKGTaskGeneratorSheets(typLoginUserInfo loginUser) : base(loginUser, "SheetID") { }
    }

    public class dtPKGTaskGeneratorSheetFormat : dtInfo
    {
        public dtPKGTaskGeneratorSheetFormat(typLoginUserInfo loginUser) : base(loginUser, "FormatID") { }
    }

    public class dtPKGTaskWXMsg : dtInfo
    {
        public dtPKGTaskWXMsg(typLoginUserInfo loginUser) : base(loginUser, "WX_MsgID") { }
    }

    public class dtPKGTaskWXMediaFiles : dtInfo
    {
        public dtPKGTaskWXMediaFiles(typLoginUserInfo loginUser) : base(loginUser, "MediaID") { }
    }
}

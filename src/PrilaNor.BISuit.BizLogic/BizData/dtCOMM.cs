/*
 * Record classes over dtInfo for the platform's shared tables. Each constructor hands dtInfo the
 * logged-in user and the name of the column that identifies a record. dtCOMMDatabase also lists
 * its column names, and dtPLTPlatformConfigure adds mail fields.
 */
using PrilaNor.BISuit.DataAccess;

namespace PrilaNor.BISuit.BizLogic.BizData
{
    public class dtCOMMDatabase : dtInfo
    {
        public enum enuDBColumns
        {
            DatabaseID,
            IsDeleted,
            SYS_UpdatedBy,
            SYS_UpdatedTime
        }

        public dtCOMMDatabase(typLoginUserInfo loginUser) : base(loginUser, "DatabaseID") { }
    }

    public class dtCOMMDataTable : dtInfo
    {
        public dtCOMMDataTable(typLoginUserInfo loginUser) : base(loginUser, "DataTableID") { }
    }

    public class dtCOMMDataTableVw : dtInfo
    {
        public dtCOMMDataTableVw(typLoginUserInfo loginUser) : base(loginUser, "DataTableID") { }
    }

    public class dtWXVIServiceList : dtInfo
    {
        public dtWXVIServiceList(typLoginUserInfo loginUser) : base(loginUser, "DataTableID") { }
    }

    public class dtPLTPlatformConfigure : dtInfo
    {
        /// <summary>
        /// Mail settings. Get_Platform_Configuration fills them through LoadFromRow from the first
        /// configuration row, so with no row they keep these defaults: port 25, SSL flag 0 and
        /// empty strings.
        /// </summary>
        public string mEmailSMTPServer = string.Empty;
        public string mEmailFromAddress = string.Empty;
        public int mEmailPort = 25;
        public int mEmailIsSSL = 0;
        public string mEmailCredAcc = string.Empty;
        public string mEmailCredPwd = string.Empty;

        public dtPLTPlatformConfigure(typLoginUserInfo loginUser) : base(loginUser, "ConfigID") { }
    }
}

namespace PrilaNor.BISuit.DataAccess
{
    public enum enuDataSourceCategory
    {
        Mock,
        MariaDB,
        ShareFolder,
        SharedFolder = ShareFolder,
        SharePoint,
        SFTP,
        API
    }

    public enum enuAccountCategory
    {
        Administrator,
        CONN,
        Individual,
        OwnerConnCred,
        UseAsExternalDataSourceAccount
    }

    public enum enuDataAccessLevel
    {
        AllowSelectInsert,
        AllowSelectInsertUpdatePlusObjects,
        DBAccess,
        DenyAccess,
        ReadAndExecuteAndWrite,
        ReadWrite,
        SYS_Admin
    }

    public enum enuSQLCompare
    {
        Equal,
        LessThan
    }

    public enum enuQueryOperate
    {
        Select,
        Update
    }

    public class typLoginUserInfo
    {
        public string mUserID = string.Empty;
    }
}

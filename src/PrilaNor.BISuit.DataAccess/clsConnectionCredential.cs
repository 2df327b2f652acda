namespace PrilaNor.BISuit.DataAccess
{
    public class clsConnectionCredential
    {
        public enuDataSourceCategory DataSourceCategory = enuDataSourceCategory.Mock;
        public string DataSourceName = string.Empty;
        public string DatabaseName = string.Empty;
        public string DatabaseID = string.Empty;
        public int ServicePort = 0;
        public string AccountName = string.Empty;
        public string AccountPwd = string.Empty;

        public bool IsEmpty
        {
            get { return string.IsNullOrWhiteSpace(DataSourceName); }
        }

        public string GetConnectionString()
        {
            return new MySqlConnector.MySqlConnectionStringBuilder
            {
                Server = DataSourceName, Port = (uint)(ServicePort > 0 ? ServicePort : 3306), Database = DatabaseName,
                UserID = AccountName, Password = AccountPwd, AllowUserVariables = true
            }.ConnectionString;
        }
    }
}

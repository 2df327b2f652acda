using System.Data;
using MySqlConnector;

namespace PrilaNor.BISuit.DataAccess
{
    public class clsDataAccessOpr
    {
        private string _connectionString = string.Empty;

        public clsDataAccessOpr(string connectionString)
        {
            //each statement stands on its own: no connection enlists in an ambient System.Transactions transaction
            _connectionString = new MySqlConnectionStringBuilder(connectionString) { AutoEnlist = false }.ConnectionString;
        }

        public DataTable ExecuteTable(string sqlScript)
        {
            DataTable tblResult = new DataTable();
            using (MySqlConnection conn = new MySqlConnection(_connectionString))
            using (MySqlCommand cmd = new MySqlCommand(sqlScript, conn))
            {
                conn.Open();
                using (MySqlDataReader reader = cmd.ExecuteReader())
                {
                    tblResult.Load(reader);
                }
            }
            return tblResult;
        }

        public int ExecuteNonQuery(string sqlScript)
        {
            using (MySqlConnection conn = new MySqlConnection(_connectionString))
            using (MySqlCommand cmd = new MySqlCommand(sqlScript, conn))
            {
                conn.Open();
                return cmd.ExecuteNonQuery();
            }
        }

        public object ExecuteScalar(string sqlScript)
        {
            using (MySqlConnection conn = new MySqlConnection(_connectionString))
            using (MySqlCommand cmd = new MySqlCommand(sqlScript, conn))
            {
                conn.Open();
                return cmd.ExecuteScalar();
            }
        }

        public object ExecuteScalar(clsQuery query)
        {
            return ExecuteScalar(query.ToString());
        }
    }
}

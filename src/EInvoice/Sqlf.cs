using System;
using System.Data;
using System.Data.SqlClient;

namespace EInvoice
{
    /// <summary>
    /// The data access the service calls through sqf.
    /// </summary>
    public interface ISqlf
    {
        bool Connect();
        void ExecuteQuery(string lQuery, params SqlParameter[] lParams);
        SqlDataReader ExecuteDataReader(string lQuery, params SqlParameter[] lParams);
        DataTable ExecuteDataTable(string lQuery, params SqlParameter[] lParams);
        object ExecuteScalar(string lQuery);
    }

    /// <summary>
    /// Runs SQL text as it is against the database named in lObj. Connect builds the connection
    /// string and opens lObj.con; each Execute call takes its own pooled connection from
    /// lObj.mConnString, so readers may stay open side by side. SqlExceptions reach the caller.
    /// The Execute calls take the values of their SQL text as parameters (@name).
    /// </summary>
    public class Sqlf : ISqlf
    {
        public bool Connect()
        {
            try
            {
                SqlConnectionStringBuilder lBuilder = new SqlConnectionStringBuilder();
                lBuilder.DataSource = lObj.gServerName;
                lBuilder.InitialCatalog = lObj.gDBaseName;
                lBuilder.UserID = lObj.gServerUserID;
                lBuilder.Password = lObj.gServerUserPWD;
                lObj.mConnString = lBuilder.ConnectionString;
                lObj.con.ConnectionString = lObj.mConnString;
                lObj.con.Open();
                return true;
            }
            catch (Exception)
            {
                return false;
            }
        }

        public void ExecuteQuery(string lQuery, params SqlParameter[] lParams)
        {
            using (SqlConnection lCon = new SqlConnection(lObj.mConnString))
            {
                lCon.Open();
                SqlCommand lCmd = new SqlCommand(lQuery, lCon);
                lCmd.Parameters.AddRange(lParams);
                lCmd.ExecuteNonQuery();
            }
        }

        public SqlDataReader ExecuteDataReader(string lQuery, params SqlParameter[] lParams)
        {
            SqlConnection lCon = new SqlConnection(lObj.mConnString);
            try
            {
                lCon.Open();
                SqlCommand lCmd = new SqlCommand(lQuery, lCon);
                lCmd.Parameters.AddRange(lParams);
                return lCmd.ExecuteReader(CommandBehavior.CloseConnection);
            }
            catch
            {
                lCon.Close();
                throw;
            }
        }

        public DataTable ExecuteDataTable(string lQuery, params SqlParameter[] lParams)
        {
            DataTable lTable = new DataTable();
            using (SqlConnection lCon = new SqlConnection(lObj.mConnString))
            {
                SqlDataAdapter lAdapter = new SqlDataAdapter(lQuery, lCon);
                lAdapter.SelectCommand.Parameters.AddRange(lParams);
                lAdapter.Fill(lTable);
            }
            return lTable;
        }

        public object ExecuteScalar(string lQuery)
        {
            using (SqlConnection lCon = new SqlConnection(lObj.mConnString))
            {
                lCon.Open();
                return new SqlCommand(lQuery, lCon).ExecuteScalar();
            }
        }
    }
}

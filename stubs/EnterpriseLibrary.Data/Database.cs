// Stand-in for Microsoft.Practices.EnterpriseLibrary.Data (Enterprise Library Data Access
// Application Block), which is not served here. The program calls a changed form of it:
// DatabaseFactory.CreateDatabase takes a connection string (not a configuration name), and
// stored procedures are called with positional values. Only the members the program calls exist.
// Everything runs over System.Data.SqlClient with CommandType.StoredProcedure. The values are
// sent as unnamed parameters in order (no parameter discovery); null goes as DBNull and a char
// as a one-character string.
using System;
using System.Data;
using System.Data.Common;
using System.Data.SqlClient;

namespace Microsoft.Practices.EnterpriseLibrary.Data
{
    /// <summary>Creates Database objects from connection strings.</summary>
    public static class DatabaseFactory
    {
        /// <summary>A database for the given SQL Server connection string.</summary>
        /// <param name="strConnectionString">SQL Server connection string</param>
        public static Database CreateDatabase(string strConnectionString)
        {
            return new Database(strConnectionString);
        }

        /// <summary>A database for the given SQL Server connection string.</summary>
        /// <param name="strConnectionString">SQL Server connection string</param>
        /// <param name="bIsConnectionString">The first argument is a connection string (callers pass true; it is one either way)</param>
        public static Database CreateDatabase(string strConnectionString, bool bIsConnectionString)
        {
            return new Database(strConnectionString);
        }
    }

    /// <summary>
    /// Runs stored procedures on one SQL Server database. Each call opens its own connection and
    /// closes it before returning; errors come back as the SqlException that SqlClient throws.
    /// </summary>
    public class Database
    {
        #region Fields
        private readonly string strConnectionString;
        #endregion

        #region Constructor
        /// <summary>A database reached through the given connection string.</summary>
        /// <param name="strConnString">SQL Server connection string</param>
        public Database(string strConnString)
        {
            strConnectionString = strConnString;
        }
        #endregion

        #region Commands
        /// <summary>A stored-procedure command holding the values as positional parameters.</summary>
        /// <param name="strStoredProcName">Procedure name</param>
        /// <param name="oaParameterValues">Values in the procedure's parameter order</param>
        public DbCommand GetStoredProcCommand(string strStoredProcName, params object[] oaParameterValues)
        {
            SqlCommand sqlCmd = new SqlCommand(strStoredProcName);
            sqlCmd.CommandType = CommandType.StoredProcedure;
            if (oaParameterValues != null)
            {
                foreach (object oValue in oaParameterValues)
                {
                    SqlParameter sqlParam = new SqlParameter();
                    sqlParam.Value = ToParameterValue(oValue);
                    sqlCmd.Parameters.Add(sqlParam);
                    // The collection names an unnamed parameter "ParameterN"; clear it so that
                    // the value is sent by position.
                    sqlParam.ParameterName = string.Empty;
                }
            }
            return sqlCmd;
        }
        #endregion

        #region Execute
        /// <summary>Runs the procedure and returns all its result sets.</summary>
        /// <param name="strStoredProcName">Procedure name</param>
        /// <param name="oaParameterValues">Values in the procedure's parameter order</param>
        public DataSet ExecuteDataSet(string strStoredProcName, params object[] oaParameterValues)
        {
            using (DbCommand dbCmd = GetStoredProcCommand(strStoredProcName, oaParameterValues))
            {
                return ExecuteDataSet(dbCmd);
            }
        }

        /// <summary>Runs a command from GetStoredProcCommand and returns all its result sets.</summary>
        /// <param name="dbCmd">The command (its CommandTimeout is kept)</param>
        public DataSet ExecuteDataSet(DbCommand dbCmd)
        {
            using (SqlConnection sqlConn = OpenConnection())
            {
                dbCmd.Connection = sqlConn;
                using (SqlDataAdapter sqlAdapter = new SqlDataAdapter((SqlCommand)dbCmd))
                {
                    DataSet dsResult = new DataSet();
                    sqlAdapter.Fill(dsResult);
                    return dsResult;
                }
            }
        }

        /// <summary>Runs the procedure and returns the first column of its first row (null when there is no row).</summary>
        /// <param name="strStoredProcName">Procedure name</param>
        /// <param name="oaParameterValues">Values in the procedure's parameter order</param>
        public object ExecuteScalar(string strStoredProcName, params object[] oaParameterValues)
        {
            using (SqlConnection sqlConn = OpenConnection())
            using (DbCommand dbCmd = GetStoredProcCommand(strStoredProcName, oaParameterValues))
            {
                dbCmd.Connection = sqlConn;
                return dbCmd.ExecuteScalar();
            }
        }

        /// <summary>Runs the procedure and returns the number of rows it affected.</summary>
        /// <param name="strStoredProcName">Procedure name</param>
        /// <param name="oaParameterValues">Values in the procedure's parameter order</param>
        public int ExecuteNonQuery(string strStoredProcName, params object[] oaParameterValues)
        {
            using (SqlConnection sqlConn = OpenConnection())
            using (DbCommand dbCmd = GetStoredProcCommand(strStoredProcName, oaParameterValues))
            {
                dbCmd.Connection = sqlConn;
                return dbCmd.ExecuteNonQuery();
            }
        }
        #endregion

        #region Helpers
        private SqlConnection OpenConnection()
        {
            SqlConnection sqlConn = new SqlConnection(strConnectionString);
            try
            {
                sqlConn.Open();
            }
            catch
            {
                sqlConn.Dispose();
                throw;
            }
            return sqlConn;
        }

        private static object ToParameterValue(object oValue)
        {
            if (oValue == null)
            {
                return DBNull.Value;
            }
            if (oValue is char)
            {
                return oValue.ToString();
            }
            return oValue;
        }
        #endregion
    }
}

using System;
using System.Data;
using System.Data.SqlClient;

namespace GenericDBManipulation
{
    /// <summary>
    /// Runs SQL text against SQL Server through one connection that stays open from the first call
    /// until CloseConnection; a call after CloseConnection opens it again. It never throws:
    /// errNo 0 means success, otherwise errNo is the SqlException number (-1 for any other
    /// failure) and errMsg its message.
    /// </summary>
    public class DataFetcher
    {
        #region Fields
        private readonly string strConnectionString;
        private SqlConnection sqlConn;
        #endregion

        #region Constructor
        /// <summary>
        /// Keeps the connection string; the connection is opened by the first call.
        /// </summary>
        /// <param name="strConnString">SQL Server connection string</param>
        public DataFetcher(string strConnString)
        {
            strConnectionString = strConnString;
        }
        #endregion

        #region Properties
        /// <summary>True while the connection is open.</summary>
        public bool IsConnected
        {
            get { return sqlConn != null && sqlConn.State == ConnectionState.Open; }
        }
        #endregion

        #region Execute
        /// <summary>
        /// Runs the SQL text and returns one of its result sets.
        /// </summary>
        /// <param name="strSql">SQL text, e.g. "Exec stp_X 'a', 1"</param>
        /// <param name="iErrorNo">0 on success, else the SqlException number or -1</param>
        /// <param name="strErrorMsg">Empty on success, else the error message</param>
        /// <param name="iTableIndex">Which result set to return, 0 for the first</param>
        /// <returns>The result set (empty when the SQL returned fewer sets); null on error</returns>
        public DataTable ExecuteTable(string strSql, ref int iErrorNo, ref string strErrorMsg, int iTableIndex = 0)
        {
            iErrorNo = 0;
            strErrorMsg = string.Empty;
            try
            {
                OpenConnection();
                using (SqlCommand sqlCmd = new SqlCommand(strSql, sqlConn))
                using (SqlDataAdapter sqlAdapter = new SqlDataAdapter(sqlCmd))
                {
                    DataSet dsResult = new DataSet();
                    sqlAdapter.Fill(dsResult);
                    if (iTableIndex >= 0 && iTableIndex < dsResult.Tables.Count)
                    {
                        return dsResult.Tables[iTableIndex];
                    }
                    return new DataTable();
                }
            }
            catch (Exception ex)
            {
                SetError(ex, ref iErrorNo, ref strErrorMsg);
                return null;
            }
        }

        /// <summary>
        /// Runs SQL text that returns no rows.
        /// </summary>
        /// <param name="strSql">SQL text, e.g. "Exec stp_X 'a', 1"</param>
        /// <param name="iErrorNo">0 on success, else the SqlException number or -1</param>
        /// <param name="strErrorMsg">Empty on success, else the error message</param>
        public void ExecuteQuery(string strSql, ref int iErrorNo, ref string strErrorMsg)
        {
            iErrorNo = 0;
            strErrorMsg = string.Empty;
            try
            {
                OpenConnection();
                using (SqlCommand sqlCmd = new SqlCommand(strSql, sqlConn))
                {
                    sqlCmd.ExecuteNonQuery();
                }
            }
            catch (Exception ex)
            {
                SetError(ex, ref iErrorNo, ref strErrorMsg);
            }
        }
        #endregion

        #region Connection
        /// <summary>Closes the connection (if open). Never throws.</summary>
        public void CloseConnection()
        {
            try
            {
                if (sqlConn != null)
                {
                    sqlConn.Dispose();
                }
            }
            catch
            {
                // Closing a broken connection may fail; it is dropped either way.
            }
            sqlConn = null;
        }

        private void OpenConnection()
        {
            if (IsConnected)
            {
                return;
            }
            CloseConnection();
            sqlConn = new SqlConnection(strConnectionString);
            sqlConn.Open();
        }

        private static void SetError(Exception ex, ref int iErrorNo, ref string strErrorMsg)
        {
            SqlException sqlEx = ex as SqlException;
            iErrorNo = (sqlEx != null && sqlEx.Number != 0) ? sqlEx.Number : -1;
            strErrorMsg = ex.Message;
        }
        #endregion
    }
}

using System;
using System.Data;
using System.Data.SqlClient;
using FT.GenericBL;
using Microsoft.Practices.EnterpriseLibrary.Data;

namespace FT.UserBL
{
    /// <summary>
    /// The WebAdmin user who asks for a user list; the export window passes none.
    /// </summary>
    public class AdminUser
    {
    }

    /// <summary>
    /// Users of the WebAdmin database.
    /// </summary>
    public static class User
    {
        /// <summary>
        /// Reads the users of one user type for export, through the WebAdmin procedure
        /// stp_WAGetUserDetailsForExport, which is given every filter in the order received.
        /// ResponseObject is the DataSet (one table per list, named UserList, UserList1, ...);
        /// ResponseStatus is false when the database call fails. When the database cannot be reached
        /// (a connection failure, severity 20 and up, or the database cannot be opened, 4060) the
        /// SqlException is logged and thrown on, so that the caller reports the fetch error.
        /// </summary>
        public static GenericResponse GetUserDetailsForExport(int iMaxRecords, AdminUser objAdminUser, string strUserType, string strUserId,
            string strUserName, string strGroupId, string strBranchId, string strEmailId, string strStatus, string strLocked, string strMode,
            int iPageIndex, string strSortColumn, int iSortOrder, string strManagerIP)
        {
            GenericResponse objResponse = new GenericResponse();
            try
            {
                Database objDatabase = DatabaseFactory.CreateDatabase(GenericConfigManager.WEBADMIN_CONN_STRING, true);
                DataSet dsUsers = objDatabase.ExecuteDataSet("stp_WAGetUserDetailsForExport", iMaxRecords, strUserType, strUserId, strUserName,
                    strGroupId, strBranchId, strEmailId, strStatus, strLocked, strMode, iPageIndex, strSortColumn, iSortOrder, strManagerIP);
                for (int i = 0; i < dsUsers.Tables.Count; i++)
                {
                    dsUsers.Tables[i].TableName = "UserList" + (i == 0 ? "" : i.ToString());
                }
                objResponse.ResponseObject = dsUsers;
                objResponse.ResponseStatus = true;
            }
            catch (SqlException ex) when (ex.Class >= 20 || ex.Number == 4060)
            {
                ErrorLog.WriteLog("User.cs", "GetUserDetailsForExport", GenericConfigManager.EXCEPTION_STACKTRACE_STATUS, ex);
                throw;
            }
            catch (Exception ex)
            {
                ErrorLog.WriteLog("User.cs", "GetUserDetailsForExport", GenericConfigManager.EXCEPTION_STACKTRACE_STATUS, ex);
                objResponse.ResponseStatus = false;
            }
            return objResponse;
        }
    }
}

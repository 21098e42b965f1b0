/*
 * Keeps the process-wide state of the data layer. PrepareConnection tests the School connection
 * string by opening and closing a connection, then keeps that closed connection in
 * ConnectionPublicForView, whose connection string every DL_General command copies. Until it has
 * run, that property is null, so it must come before any DL_General call. CL_Variable keeps the
 * logged-in user and the permission list as static fields, and its message texts as instance
 * fields.
 */
using System;
using System.Collections;
using System.Configuration;
using System.Data.SqlClient;
using CommonLayer.Enums;
using CommonLayer.UserAccount;

namespace CommonLayer.Variables
{
    /// <summary>
    /// The connection to the School database, from the host program's App.config (connectionStrings, name School)
    /// </summary>
    public class CL_Connections
    {
        public static SqlConnection ConnectionPublicForView { get; private set; }

        public static void PrepareConnection()
        {
            try
            {
                ConnectionStringSettings setting = ConfigurationManager.ConnectionStrings["School"];
                // A missing School entry gives null rather than an exception, so the EOS_Exception
                // is raised by hand.
                if (setting == null)
                    throw new EOS_Exception.EOS_Exception("No connection string named School in the settings", CL_Enums.OperatorCondition.ERROR);

                SqlConnection connection = new SqlConnection(setting.ConnectionString);
                // Opening once checks the server, the database and the login before the connection
                // is kept; on failure ConnectionPublicForView keeps its old value.
                connection.Open();
                connection.Close();
                ConnectionPublicForView = connection;
            }//end of try
            catch (EOS_Exception.EOS_Exception)
            {
                // Rethrown unchanged so that the general catch below does not wrap it a second
                // time.
                throw;
            }//end of catch
            catch (Exception ex)
            {
                // Any other failure, such as an unreachable server, becomes an EOS_Exception with
                // the same message, which is the type the example catches.
                throw new EOS_Exception.EOS_Exception(ex.Message, CL_Enums.OperatorCondition.ERROR);
            }
        }//end of PrepareConnection
    }

    /// <summary>
    /// The methods the logged-in user may run
    /// </summary>
    public class CL_Permision
    {
        public ArrayList myMethodList = new ArrayList();
    }

    public class CL_Variable
    {
        /// <summary>
        /// Shared by the whole process; it is an empty account until something replaces it.
        /// </summary>
        public static CL_UserAccount MainUser = new CL_UserAccount();
        public static CL_Permision myPermision = new CL_Permision();

        #region DlSec messages
        public string Dlseccantupdate = "Cannot update the permissions.";
        public string Dlseccantdelgroup = "cannot be deleted.";
        public string Dlsecbcisuseringroup = "The group has users.";
        public string Dlsecannteditgroup = "Another group has this name.";
        public string Dlsecisnot = "The user name";
        public string Dlseccannot = "Cannot do this.";
        public string Dlsecrepgroup = "A group with this name exists.";
        public string Dlsecinvaliduserinfo = "Invalid user name or password.";
        public string DlsecrepuserCode = "A user with this name exists.";
        public string Dlseccannotdeluser = "The user is in use and cannot be deleted.";
        #endregion
    }
}

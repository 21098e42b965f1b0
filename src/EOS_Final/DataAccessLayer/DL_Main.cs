/*
 * Runs SQL Server database backups and a few queries and stored-procedure calls through one class.
 * The constructor prepares the shared connection settings and creates the DL_General helper, which
 * is held in a static field, so the query methods need at least one instance to have been built
 * first. Each backup method opens its own SqlConnection from the view connection string, builds a
 * BACKUP DATABASE statement with a generated file name, and reports the outcome as true or false.
 * The other methods pass SQL text or parameter arrays to the shared helper and convert its scalar
 * results, falling back to fixed values when a call fails.
 */
using System;
using System.Data.SqlClient;
using System.Data;
using System.Windows.Forms;

namespace DataAccessLayer
{
    public class DL_Main
    {
        /// <summary>
        /// Every DL_Main instance shares this value. Each constructor call replaces it with a new
        /// DL_General, and the setter lets callers put in their own.
        /// </summary>
        public static DL_General DLGeneral
        {
            get { return dl; }
            set { dl = value; }
        }
        static DL_General dl;

        /// <summary>
        /// The connection settings must be prepared before DL_General is created, so these two
        /// steps run in this order. An EOS_Exception from either step is rethrown as a new one with
        /// the same message and operator condition, and other exception types pass through
        /// unchanged.
        /// </summary>
        public DL_Main()
        {
            try
            {
                CommonLayer.Variables.CL_Connections.PrepareConnection();
                dl = new DL_General();
            }
            catch (CommonLayer.EOS_Exception.EOS_Exception ex)
            {
                throw new CommonLayer.EOS_Exception.EOS_Exception(ex.Message, ex.OprCondition);
            }

        }

        /// <summary>
        /// Registers a disk dump device for the given path, then backs up the School database to a
        /// file named from the current date and time. Every failure in the backup step ends in the
        /// outer catch, including the rewrapped SqlException, so the caller only sees false.
        /// </summary>
        public bool MakeBackUp(string PathOfBackUp)
        {
            SqlConnection _sqlconnection = new SqlConnection(CommonLayer.Variables.CL_Connections.ConnectionPublicForView.ConnectionString);
            SqlCommand _sqlcom = new SqlCommand("sp_addumpdevice", _sqlconnection);
            _sqlcom.CommandType = CommandType.StoredProcedure;
            _sqlcom.Parameters.Add("@devtype", SqlDbType.VarChar).Value = "disk";
            _sqlcom.Parameters.Add("@logicalname", SqlDbType.VarChar).Value = "NetWorkeDeviceBackUp";
            _sqlcom.Parameters.Add("@physicalname", SqlDbType.NVarChar).Value = PathOfBackUp;
            #region Del Device
            // The device is dropped before it is added so the same logical name can be registered
            // again. If the drop throws, the add is skipped, the empty catch ignores the error,
            // and the backup below still runs.
            SqlCommand _delDevicecom = new SqlCommand("sp_dropdevice", _sqlconnection);
            _delDevicecom.CommandType = CommandType.StoredProcedure;
            _delDevicecom.Parameters.Add("@logicalname", SqlDbType.VarChar).Value = "NetWorkeDeviceBackUp";
            #endregion
            try
            {
                _sqlconnection.Open();
                _delDevicecom.ExecuteNonQuery();
                _sqlcom.ExecuteNonQuery();
                _sqlconnection.Close();
            }
            catch { }



            string[] sqlStrings = new string[1] { "" };


            // Slashes are removed from the date text and colons in the time become hyphens, so the
            // name can be used as part of a file name.
            string nameBackUp = new CommonLayer.Utility.CL_FarsiDate(System.DateTime.Now.Date).ToString().Replace("/", "") + " " + new CommonLayer.Utility.CL_FarsiDate(System.DateTime.Now).SystemTime().Replace(":", "-");

            // Single quotes in the path are doubled so the whole path stays one T-SQL string
            // literal. No extension is added to the file name here.
            sqlStrings[0] = "BACKUP DATABASE School TO DISK = '"
                            + (PathOfBackUp + "School" + nameBackUp).Replace("'", "''") + "'";
            try
            {
                SqlConnection sqlConnection = new SqlConnection(CommonLayer.Variables.CL_Connections.ConnectionPublicForView.ConnectionString);
                SqlCommand sqlCommand = new SqlCommand(sqlStrings[0], sqlConnection);
                sqlConnection.Open();
                try
                {
                    sqlCommand.ExecuteNonQuery();
                }
                catch (SqlException ex)
                {
                    throw new CommonLayer.EOS_Exception.EOS_Exception(ex.Message, CommonLayer.Enums.CL_Enums.OperatorCondition.ERROR);
                }
                finally
                {
                    sqlConnection.Dispose();
                    sqlCommand.Dispose();
                }

                return true;

            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Builds the name "&lt;db&gt;_Daily_&lt;date&gt;" from the short date with its slashes
        /// removed, then adds ".BAK". The options include NOINIT, so two calls on the same day
        /// write to the same file and the second backup set is appended rather than overwriting the
        /// first.
        /// </summary>
        public bool MakeBackUpDaily(string myPath, string myDataBase)
        {
            #region BackUp name configuration
            string myBackUpName = "<MyDb>_Daily_<Date>";
            // Slashes are stripped before the database name is inserted, so any slashes in the
            // database name are kept. A null myDataBase just removes the placeholder, because
            // string.Replace treats a null replacement as empty.
            myBackUpName = myBackUpName.Replace("<Date>", DateTime.Now.Date.ToShortDateString()).Replace("/", "").Replace("<MyDb>", myDataBase);
            #endregion
            #region First solution
            string myFilePath = "'" + (myPath + myBackUpName).Replace("'", "''") + ".BAK'";

            // Closing brackets in the database name are doubled so it stays one bracketed
            // identifier. STATS = 10 makes the server report progress every ten percent.
            string sql = "BACKUP DATABASE [" + (myDataBase ?? "").Replace("]", "]]") + "] TO DISK = " + myFilePath + " WITH NOINIT, NOUNLOAD," +
                         " NAME = N'My Backup', NOSKIP, STATS = 10, NOFORMAT";
            #endregion
            try
            {
                SqlConnection sqlConnection = new SqlConnection(CommonLayer.Variables.CL_Connections.ConnectionPublicForView.ConnectionString);
                SqlCommand sqlCommand = new SqlCommand(sql, sqlConnection);
                sqlConnection.Open();
                try
                {
                    sqlCommand.ExecuteNonQuery();
                }
                catch (SqlException ex)
                {
                    // The log entry records the path and database name before the error is
                    // rethrown, but the outer catch still turns that rethrow into a false return.
                    CommonLayer.Utility.CL_TFile.Log("Error In Backup Daily School : Path =" + myPath + " , DataBase =" + myDataBase,"222222");
                    throw new CommonLayer.EOS_Exception.EOS_Exception(ex.Message, CommonLayer.Enums.CL_Enums.OperatorCondition.ERROR);
                }
                finally
                {
                    sqlConnection.Dispose();
                    sqlCommand.Dispose();
                }

                return true;

            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Works like the daily backup except that the version text goes in square brackets in the
        /// file name, giving "&lt;db&gt;_NewVersion[&lt;Ver&gt;]_&lt;date&gt;.BAK".
        /// </summary>
        public bool MakeBackNewVersion(string myPath, string myDataBase,string Ver)
        {
            #region BackUp name configuration
            string myBackUpName = "<MyDb>_NewVersion[<Ver>]_<Date>";
            myBackUpName = myBackUpName.Replace("<Date>", DateTime.Now.Date.ToShortDateString()).Replace("/", "").Replace("<Ver>", Ver).Replace("<MyDb>", myDataBase);
            #endregion
            #region First solution
            string myFilePath = "'" + (myPath + myBackUpName).Replace("'", "''") + ".BAK'";

            string sql = "BACKUP DATABASE [" + (myDataBase ?? "").Replace("]", "]]") + "] TO DISK = " + myFilePath + " WITH NOINIT, NOUNLOAD," +
                         " NAME = N'My Backup', NOSKIP, STATS = 10, NOFORMAT";
            #endregion
            try
            {
                SqlConnection sqlConnection = new SqlConnection(CommonLayer.Variables.CL_Connections.ConnectionPublicForView.ConnectionString);
                SqlCommand sqlCommand = new SqlCommand(sql, sqlConnection);
                sqlConnection.Open();
                try
                {
                    sqlCommand.ExecuteNonQuery();
                }
                catch (SqlException ex)
                {
                    throw new CommonLayer.EOS_Exception.EOS_Exception(ex.Message, CommonLayer.Enums.CL_Enums.OperatorCondition.ERROR);
                }
                finally
                {
                    sqlConnection.Dispose();
                    sqlCommand.Dispose();
                }

                return true;

            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Names the file from the database, the date, the zero-padded time, the current Windows
        /// user and the machine name. For a backup taken at 9:05:03 the time part becomes "090503",
        /// because each single-digit part gets a leading zero.
        /// </summary>
        public bool MakeBackUp(string myPath, string myDataBase)
        {
            #region BackUp name configuration
            string myBackUpName = "<MyDb>_<Date>_<Time>_<UserName>_<MachineName>";
            string hour = "", min = "", sec = "",_time;

            hour = DateTime.Now.Hour.ToString();
            min = DateTime.Now.Minute.ToString();
            sec = DateTime.Now.Second.ToString();
            hour = (hour.Length == 1) ? ("0" + hour) : hour;
            min = (min.Length == 1) ? ("0" + min) : min;
            sec = (sec.Length == 1) ? ("0" + sec) : sec;

            _time = hour + min + sec;

            // The ":", "/" and "." replacements run before the database name is inserted, so they
            // clean the date, user name and machine name but leave the database name as given.
            // Removing dots also removes any dot from the user or machine name.
            myBackUpName = myBackUpName.Replace("<Date>", DateTime.Now.Date.ToShortDateString()).Replace("<Time>",_time).Replace("<UserName>",System.Environment.UserName).Replace("<MachineName>",System.Environment.MachineName).Replace(":","-").Replace("/","-").Replace(".","").Replace("<MyDb>",myDataBase);            
            #endregion
            #region First solution
            string myFilePath = "'" + (myPath + myBackUpName).Replace("'", "''") + ".BAK'";

            string sql = "BACKUP DATABASE [" + (myDataBase ?? "").Replace("]", "]]") + "] TO DISK = " + myFilePath + " WITH NOINIT, NOUNLOAD," +
                         " NAME = N'My Backup', NOSKIP, STATS = 10, NOFORMAT";
            #endregion
            try
            {
                SqlConnection sqlConnection = new SqlConnection(CommonLayer.Variables.CL_Connections.ConnectionPublicForView.ConnectionString);
                SqlCommand sqlCommand = new SqlCommand(sql, sqlConnection);
                sqlConnection.Open();
                try
                {
                    sqlCommand.ExecuteNonQuery();
                }
                catch (SqlException ex)
                {
                    throw new CommonLayer.EOS_Exception.EOS_Exception(ex.Message, CommonLayer.Enums.CL_Enums.OperatorCondition.ERROR);
                }
                finally
                {
                    sqlConnection.Dispose();
                    sqlCommand.Dispose();
                }

                return true;

            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Returns the UserAccountId for the user name, or -1 when the helper returns DBNull. Any
        /// exception, including an EOS_Exception with a different operator condition, is rethrown
        /// as an EOS_Exception marked ERROR with the original message.
        /// </summary>
        public int GetUserId(string UserName)
        {
            try
            {
                // Quotes are doubled so the name stays inside its string literal. A null name
                // searches for an empty user name.
                string sqlQuery = "SELECT UserAccountId FROM  tblUserAccount Where UserName = '" + (UserName ?? "").Replace("'", "''") + "'";
                object objectUserId = dl.ExecuteSqlScalar(sqlQuery);
                if (objectUserId != DBNull.Value)
                    return Convert.ToInt32(objectUserId);
                else
                    return -1;
            }
            catch (CommonLayer.EOS_Exception.EOS_Exception ex)
            {
                throw new CommonLayer.EOS_Exception.EOS_Exception(ex.Message, CommonLayer.Enums.CL_Enums.OperatorCondition.ERROR);
            }
            catch (Exception ex)
            {
                throw new CommonLayer.EOS_Exception.EOS_Exception(ex.Message, CommonLayer.Enums.CL_Enums.OperatorCondition.ERROR);
            }
        }

        #region New Method

        public void InsertNewRecord()
        {
        }

        /// <summary>
        /// An empty parameter array returns false without calling the procedure, and a null array
        /// throws NullReferenceException at the Length check. The three methods below follow the
        /// same rule, each passing the array to a different stored procedure and returning the
        /// helper's result.
        /// </summary>
        public bool DeleteRelatedActivityBySubPrgCode(SqlParamStruct[] s)
        {
            if (s.Length == 0)
                return false;
            else
                return dl.sp_ExecuteSqlNonQuery("sp_DeleteRelatedActivity", s);
        }

        public bool DeleteSchooPersonServices(SqlParamStruct[] s)
        {
            if (s.Length == 0)
                return false;
            else
                return dl.sp_ExecuteSqlNonQuery("sp_DelSchoolPersonService", s);
        }

        public bool InsertSchoolPersonServices(SqlParamStruct[] s)
        {
            if (s.Length == 0)
                return false;
            else
                return dl.sp_ExecuteSqlNonQuery("sp_InsertSchoolPersonService", s);
        }

        public bool InsertRelatedActivityBySubPrgCode(SqlParamStruct[] s)
        {
            if (s.Length == 0)
                return false;
            else
                return dl.sp_ExecuteSqlNonQuery("sp_InsertRelatedLessonActivity", s);
        }

        public string GetDateFarsi()
        {
            // Calls a server-side scalar function on the server's current time, so the result
            // follows the server clock. A DBNull or non-string result, or any error, makes the
            // cast fail and the method returns an empty string.
            string sqlQuery = "SELECT dbo.ShamsiDate(Getdate()) ";
            try
            {
                return (string)dl.ExecuteSqlScalar(sqlQuery);
            }
            catch
            {
                return string.Empty;
            }
        }

        public DateTime GetServerDateTime()
        {
            try
            {
                // The cast fails on anything other than a DateTime. In that case, or on any other
                // error, the method falls back to today's local date at midnight, without the time
                // of day.
                return (DateTime)dl.ExecuteSqlScalar("Select GetDate()");
            }
            catch
            {
                return DateTime.Today.Date;
            }
        }
        #endregion

        /// <summary>
        /// Writes one row to tblEventLogs and ignores every failure, so logging never stops the
        /// caller. The date is formatted with the current culture and must parse on the server. A
        /// null description becomes empty through the string concatenation. NameForm and
        /// CodeTypeOperation are inserted without quotes, so their text must already be valid SQL
        /// values.
        /// </summary>
        public void RegisterEvent(CommonLayer.Event e, long userId)
        {
            try
            {
                string sql = "INSERT INTO tblEventLogs(UserId, EventDate, EventDescription, CodeTypeOperation, CodeType) " +
                             "VALUES(" + userId + ",'" + e.Date.ToString() + "','" + ("" + e.Description).Replace("'", "''") + "'," +
                             e.NameForm + "," + e.CodeTypeOperation + ")";
                dl.ExecuteSqlNonQuery(sql);
            }
            catch { }
        }

        /// <summary>
        /// Asks the server for the number of days between the two dates, with the times dropped by
        /// ToShortDateString. Negative results are clamped to 0, so if first is three days after
        /// second the method returns 0 rather than -3. A null or DBNull result, or any error, also
        /// returns 0.
        /// </summary>
        private int CalcNumberOfDays(DateTime first, DateTime second)
        {
            try
            {
                string query = @"SELECT     DATEDIFF([day], '" + first.ToShortDateString() + "','" + second.ToShortDateString() + "' ) As dt";
                object o = dl.ExecuteSqlScalar(query);
                if (o != DBNull.Value && o != null)
                {
                    int a = Convert.ToInt32(o);
                    return (a < 0 ? 0 : a);
                }
                else
                    return 0;
            }
            catch
            {
                return 0;
            }
        }

    }

}

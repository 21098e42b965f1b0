/*
 * Stores and reads user accounts, user groups, the method codes each user or group may run, and
 * links between users and a person code, all in SQL Server. Login starts in SetPermission:
 * SetUserLogin looks up the account by trimmed name and encoded password and fills the static
 * CL_Variable.MainUser, StateLoginUser then runs for that Id, and the user's method codes are
 * loaded into CL_Variable.myPermision.myMethodList, so MainUser must be filled before the later
 * steps. Passwords are sent and stored as key + "*" + encrypted text, and SetUserLogin splits on
 * '*' to decode them. GetPermissionUser and GetPermissionGroup build their result in the shared
 * TmpUserMethodList table, and UpdatePermissionUser and UpdatePermissionGroup write back rows of
 * that shape by deleting the old links and inserting the checked ones. The constructor loads
 * translated message texts into clvp, and most failures are rethrown as EOS_Exception with the
 * EOS_Information condition.
 */
namespace DataAccessLayer
{
    #region using
    using System;
    using System.Collections;
    using System.Data;
    using System.Data.SqlClient;
    using System.Windows.Forms;
    using CommonLayer;
    using CommonLayer.EOS_Exception;
    using CommonLayer.Utility;
    using CommonLayer.Variables;
    using CommonLayer.UserAccount;
    using CommonLayer.Enums;
    #endregion

    /// <summary>
    /// کلاسی که عملیات کاربران، گروه ها و دسترسی ها را در بانک مدیریت می کند
    /// </summary>
    public class DL_Security:DL_Main
    {

        #region Parameters

        /// <summary>
        /// Used only as a factory: GetInstance(n) returns an array of n parameter slots, which each
        /// method fills with name, type and value before calling a stored procedure.
        /// </summary>
        private SqlParamStruct sqlPar;
        /// <summary>
        /// Holds the message texts placed in thrown exceptions; Set_message replaces them with
        /// translations, and any text not found keeps the value CL_Variable starts with.
        /// </summary>
        private CL_Variable clvp;

        #endregion //Parameters

        #region Constructor

        /// <summary>
        /// Constructor
        /// </summary>
        public DL_Security()
        {
            // Both fields must exist before Set_message runs, since it builds its parameters from
            // sqlPar and writes the texts into clvp.
            sqlPar = new SqlParamStruct();
            clvp = new CL_Variable();
            // Any failure inside Set_message is swallowed, so construction still succeeds and the
            // messages stay untranslated.
            Set_message();
        }//end of DL_Security

        #endregion //Constructor

        #region Functions Private

        /// <summary>
        /// Doubles every single quote so a value stays inside the quoted SQL literal it is pasted
        /// into, e.g. ab'c becomes ab''c; null stays null and concatenates as nothing, giving an
        /// empty literal ''.
        /// </summary>
        private static string SqlText(string value)
        {
            return (value == null) ? null : value.Replace("'", "''");
        }

        #endregion //Functions Private

        #region Functions Public

        /// <summary>
        /// رسیدگی به کدهایی که به کاربر اجازه انجام عملیات می دهد
        /// </summary>
        /// <param name="myUserAccount"></param>
        public void SetPermission(CL_UserAccount myUserAccount)
        {
            try
            {
                // Must run first: it fills CL_Variable.MainUser, whose Id both StateLoginUser and
                // the permission query below read. If the login fails, its exception is rewrapped
                // here and nothing after it runs.
                SetUserLogin(myUserAccount);
                // StateLoginUser returns false instead of throwing, and the result is ignored, so
                // a failed login-state update does not stop permissions from loading.
                StateLoginUser(CL_Enums.StateLogin.login);
            }
            catch (EOS_Exception ex)
            {
                throw new
                    EOS_Exception(ex.Message, CL_Enums.OperatorCondition.EOS_Information);
            }

            #region getUserPermision
            try
            {

                #region SetParams
                SqlParamStruct[] myPar = sqlPar.GetInstance(1);
                myPar[0].Name = "@id";
                myPar[0].Type = SqlDbType.Int;
                // The Id is passed as its string form although the parameter type is declared Int.
                myPar[0].Value = CL_Variable.MainUser.Id.ToString();

                #endregion

                // Each returned row carries one MethodCode that the signed-in user may run.
                DataTable mytbl = DLGeneral.sp_ExecuteSqlScalar("sp_SetPermission", myPar);
                // The list is replaced rather than appended to, so codes from an earlier login do
                // not remain; with no rows it is left empty, not null.
                CL_Variable.myPermision.myMethodList = new ArrayList();
                if (mytbl != null && mytbl.DefaultView.Count > 0)
                {

                    // Only EOS_Exception is caught around this block, so a FormatException from a
                    // non-numeric MethodCode reaches the caller as it is.
                    foreach (DataRow dr in mytbl.Rows)
                        CL_Variable.myPermision.myMethodList.Add(Convert.ToInt32
                            (dr["MethodCode"].ToString()));

                }//end of if

            }//end of try
            catch (EOS_Exception ex)
            {
                throw new
                   EOS_Exception(ex.Message, CL_Enums.OperatorCondition.EOS_Information);

            }//end of catch

            #endregion

        }//end of SetPermission

        /// <summary>
        /// بروزرسانی کاربر جاری
        /// </summary>
        /// <param name="myUserAccount"></param>
        public void UpdateLogin(CL_UserAccount myUserAccount)
        {
            try
            {
                // The stored value is built from MainUser.NewPassword and written to MainUser's
                // own row.
                string pas = string.Empty;
                string key;
                try
                {
                    // The key is derived from the trimmed new password itself and is stored beside
                    // the encrypted text so SetUserLogin can decode it later.
                    key = CL_Tools.Encrypt1(CL_Variable.MainUser.NewPassword.Trim());

                    // A non-empty password becomes key + "*" + cipher: if Encrypt1 gives K and
                    // Encrypt gives C, the column holds "K*C". A blank password is stored as an
                    // empty string.
                    pas = (!CL_Variable.MainUser.NewPassword.Trim().Equals(string.Empty))
                                  ? key + "*" + CL_Tools.Encrypt(CL_Variable.MainUser.NewPassword.Trim(), key)
                                  : string.Empty;
                }
                catch
                {
                    // If encoding throws, the trimmed password is stored as it is; SetUserLogin
                    // reads a value without '*' back unchanged.
                    pas = CL_Variable.MainUser.NewPassword.Trim();
                }
                // The name and encoded password are quoted through SqlText; the Id is numeric and
                // pasted in directly.
                string mySqlSrvCom = "UPDATE tblUserAccount" +
                                     " SET UserName = '" + SqlText(CL_Variable.MainUser.Username) + "'" +
                                     ", Password = '" + SqlText(pas) + "'" +
                                     " WHERE     (UserAccountId = " + CL_Variable.MainUser.Id + ")";

                DLGeneral.ExecuteSqlNonQuery(mySqlSrvCom);

            }//end of try
            catch (EOS_Exception ex)
            {
                throw new
                   EOS_Exception(ex.Message, CL_Enums.OperatorCondition.EOS_Information);

            }//end of catch
        }

        /// <summary>
        /// Produces the same stored form as UpdateLogin and SetUserLogin, returning "" for a blank
        /// or whitespace-only input.
        /// </summary>
        public string SetPasswordCode(string pass)
        {
            string result = string.Empty;

            try
            {
                // A null pass throws here, and the catch trims it again, so the
                // NullReferenceException reaches the caller.
                string key = CL_Tools.Encrypt1(pass.Trim());

                // For example, if Encrypt1 gives K and Encrypt gives C, the result is "K*C".
                result = (!pass.Trim().Equals(string.Empty))
                              ? key + "*" + CL_Tools.Encrypt(pass.Trim(), key) : string.Empty;
            }
            catch { result = pass.Trim(); }

            return result;
        }

        public DataTable GetListCity()
        {
            try
            {
                // Both catch blocks below turn any failure into an EOS_Exception that keeps only
                // the message.
                return DLGeneral.sp_tblSelectSqlSrvRows("sp_ListCity");
            }
            catch (EOS_Exception ex) { throw new EOS_Exception(ex.Message, CL_Enums.OperatorCondition.EOS_Information); }
            catch (Exception ex) { throw new EOS_Exception(ex.Message, CL_Enums.OperatorCondition.EOS_Information); }
        }

        public DataTable GetListShobe()
        {
            try
            {
                // Same wrapping of failures as GetListCity.
                return DLGeneral.sp_tblSelectSqlSrvRows("sp_ListShobe");
            }
            catch (EOS_Exception ex) { throw new EOS_Exception(ex.Message, CL_Enums.OperatorCondition.EOS_Information); }
            catch (Exception ex) { throw new EOS_Exception(ex.Message, CL_Enums.OperatorCondition.EOS_Information); }
        }


        public void SetUserLogin(CL_UserAccount myUserAccount)
        {
            // Created up front so the finally block can dispose whatever table ends up here; all
            // values are copied into MainUser before that.
            DataTable mytbl = new DataTable();
            try
            {

                #region SetParams
                SqlParamStruct[] myPar = sqlPar.GetInstance(2);
                myPar[0].Name = "@userName";
                myPar[0].Type = SqlDbType.NVarChar;
                // The name is trimmed before lookup, so leading or trailing spaces typed at login
                // do not matter.
                myPar[0].Value = myUserAccount.Username.Trim();
                myPar[1].Name = "@password";
                myPar[1].Type = SqlDbType.NVarChar;
                try
                {
                    // Same encoding as SetPasswordCode: key + "*" + cipher for a non-empty
                    // password, "" for a blank one, the trimmed text itself if encoding throws.
                    string key = CL_Tools.Encrypt1(myUserAccount.Password.Trim());

                    myPar[1].Value = (!myUserAccount.Password.Trim().Equals(string.Empty))
                                          ? key + "*" + CL_Tools.Encrypt(myUserAccount.Password.Trim(), key)
                                          : string.Empty;
                }
                catch { myPar[1].Value = myUserAccount.Password.Trim(); }

                #endregion

                // Only the first returned row is read; any further rows are ignored.
                mytbl = DLGeneral.sp_ExecuteSqlScalar("sp_SetUserLogin1", myPar);
                // No row means the name and password did not match, and the translated
                // invalid-user message is thrown in the else branch.
                if (mytbl != null && mytbl.DefaultView.Count > 0)
                {
                    // MainUser is filled field by field, so if a later conversion throws, the
                    // fields set before it keep their new values.
                    CL_Variable.MainUser.Id = Convert.ToInt32(mytbl.Rows[0]["UserAccountId"].ToString());
                    CL_Variable.MainUser.Username = mytbl.Rows[0]["UserName"].ToString().Trim();

                    string[] pas = null;
                    // The extra space keeps pp non-null; each use trims it, but the split is done
                    // on pp itself, so for "K*C" the pieces are "K" and "C " and Decrypt receives
                    // the trailing space.
                    string pp = mytbl.Rows[0]["password"].ToString().Trim() + " ";
                    try
                    {
                        // A value without '*' is taken as plain text; with several '*' only the
                        // first two pieces are used.
                        if (!pp.Trim().Equals(string.Empty) && pp.IndexOf('*') > -1)
                        {
                            pas = pp.Split('*');
                            // The piece before '*' is the key and the piece after it the cipher,
                            // matching how the value is built above and in UpdateLogin.
                            CL_Variable.MainUser.Password = CL_Tools.Decrypt(pas[1], pas[0]).Trim();
                        }
                        else
                            CL_Variable.MainUser.Password = pp.Trim();

                    }
                    catch
                    {
                        // If decoding throws, the stored text is kept as the password.
                        CL_Variable.MainUser.Password = pp.Trim();
                    }

                    // A DBNull or non-numeric group or person column makes Convert throw; the
                    // general catch rethrows it as EOS_Exception.
                    CL_Variable.MainUser.MyGroup.GroupCode = Convert.ToInt64(mytbl.Rows[0]["UserGroupCode"].ToString());
                    CL_Variable.MainUser.MyGroup.id = Convert.ToInt64(mytbl.Rows[0]["UserGroupId"].ToString());
                    CL_Variable.MainUser.MyGroup.name = mytbl.Rows[0]["UserGroupName"].ToString().Trim();
                    CL_Variable.MainUser.MyGroup.shobeCode = Convert.ToInt32(mytbl.Rows[0]["ShobeCode"].ToString());
                    CL_Variable.MainUser.PersonCode = Convert.ToInt64(mytbl.Rows[0]["PersonCode"].ToString());
                    CL_Variable.MainUser.CurrentUserFullName = mytbl.Rows[0]["Name"].ToString().Trim();
                    CL_Variable.MainUser.Jensiat = Convert.ToInt32(mytbl.Rows[0]["Jensiat"].ToString().Trim());
                    // Converted from the raw object rather than a string, so a DBNull here throws
                    // InvalidCastException, which is also rewrapped below.
                    CL_Variable.MainUser.RollCallPermission = Convert.ToBoolean(mytbl.Rows[0]["RollCallPermission"]);

                }//end of if
                else
                    throw new EOS_Exception(clvp.Dlsecinvaliduserinfo, CL_Enums.OperatorCondition.EOS_Information);

            }//end of try
            catch (EOS_Exception ex)
            {
                // Every exception type is rewrapped with only its message kept and the condition
                // set to EOS_Information.
                throw new EOS_Exception(ex.Message, CL_Enums.OperatorCondition.EOS_Information);
            }//end of catch
            catch (SqlException ex1)
            {
                throw new EOS_Exception(ex1.Message, CL_Enums.OperatorCondition.EOS_Information);
            }
            catch (Exception ex)
            {
                throw new EOS_Exception(ex.Message, CL_Enums.OperatorCondition.EOS_Information);
            }

            finally { if (mytbl != null) mytbl.Dispose(); }

        }//end of SetUserLogin

        /// <summary>
        /// بررسی وجود نام کاربر
        /// </summary>
        /// <param name="myUserAccount"></param>
        /// <returns></returns>
        public bool GetUserName(CL_UserAccount myUserAccount)
        {
            try
            {
                // Returns true when any account row has this name; whether letter case matters
                // depends on the column's collation.
                string mySqlSrvCom = "SELECT * FROM tblUserAccount where "
                               + "  (UserName = '" + SqlText(myUserAccount.Username) + "')";

                // If the select returns null, reading DefaultView throws, and the general catch
                // reports it as an EOS_Exception.
                if (DLGeneral.tblSelectSqlSrvRows(mySqlSrvCom).DefaultView.Count > 0)
                    return true;
                else
                    return false;

            }//end of try
            catch (EOS_Exception ex)
            {
                throw new
                   EOS_Exception(ex.Message, CL_Enums.OperatorCondition.EOS_Information);

            }//end of catch
            catch (SqlException ex1)
            {
                throw new
                   EOS_Exception(ex1.Message, CL_Enums.OperatorCondition.EOS_Information);
            }
            catch (Exception ex)
            {
                throw new
                   EOS_Exception(ex.Message, CL_Enums.OperatorCondition.EOS_Information);
            }
        }//end of GetUserName



        /// <summary>
        /// اضافه کردن کاربر جدید به جدول کاربران
        /// </summary>
        /// <param name="myUserAccount"></param>
        /// <returns></returns>
        public bool AddUser(CL_UserAccount myUserAccount)
        {
            // The name check and the insert are separate statements; an existing name stops the
            // insert with the DlsecrepuserCode message.
            string mySqlSrvCom = "SELECT UserName FROM tblUserAccount WHERE (UserName = '"
                                                        + SqlText(myUserAccount.Username) + "')";
            try
            {
                if (DLGeneral.tblSelectSqlSrvRows(mySqlSrvCom).DefaultView.Count > 0)
                    throw new EOS_Exception(clvp.DlsecrepuserCode, CL_Enums.OperatorCondition.EOS_Information);


                // Only the full name is written as a Unicode N'' literal; status and
                // RollCallPermission become 1 or 0, numeric fields are pasted as digits, and
                // Password and PswIE are written exactly as supplied.
                mySqlSrvCom = "INSERT INTO tblUserAccount " +
                              "(UserName, UserGroupCode, Password , IEpwd,Status,Name,PersonCode,Jensiat,RollCallPermission) " +
                              " VALUES " +
                              "('" + SqlText(myUserAccount.Username) + "', " +
                                    myUserAccount.MyGroup.GroupCode + ", '" +
                                    SqlText(myUserAccount.Password) + "','" +
                                    SqlText(myUserAccount.PswIE) + "'," +
                                    ((myUserAccount.status) ? 1 : 0) + ",N'" +
                                    SqlText(myUserAccount.CurrentUserFullName.Trim()) + "'," + myUserAccount.PersonCode + "," +
                                    myUserAccount.Jensiat + "," + ((myUserAccount.RollCallPermission) ? 1 : 0) + ")";

                DLGeneral.ExecuteSqlNonQuery(mySqlSrvCom);

                // Success is the only path that returns; every failure throws, so the result is
                // always true.
                return true;
            }//end of try
            catch (EOS_Exception ex)
            {
                throw new
                   EOS_Exception(ex.Message, CL_Enums.OperatorCondition.EOS_Information);

            }//end of catch
            catch (SqlException ex1)
            {
                throw new
                   EOS_Exception(ex1.Message, CL_Enums.OperatorCondition.EOS_Information);
            }
            catch (Exception ex)
            {
                throw new
                   EOS_Exception(ex.Message, CL_Enums.OperatorCondition.EOS_Information);
            }
        }//end of AddUser

        /// <summary>
        /// حذف کاربر
        /// </summary>
        /// <param name="myId"></param>
        /// <returns></returns>
        public bool DeleteUser(long myId)
        {
            try
            {

                // The row is removed by Id alone; no check for other rows that refer to it is made
                // here.
                string mySqlSrvCom = "DELETE FROM tblUserAccount " +
                                     "WHERE (UserAccountId = " + myId + ")";

                DLGeneral.ExecuteSqlNonQuery(mySqlSrvCom);

                return true;

            }//end of try
            catch (EOS_Exception ex)
            {
                throw new
                   EOS_Exception(ex.Message, CL_Enums.OperatorCondition.EOS_Information);

            }//end of catch
            catch (SqlException ex1)
            {
                // 547 is SQL Server's error number for a statement that conflicts with a
                // constraint, such as a row still referenced by a foreign key; it becomes the
                // translated cannot-delete message, while other errors keep their own text.
                if (ex1.Number == 547)
                    throw new EOS_Exception(clvp.Dlseccannotdeluser, CL_Enums.OperatorCondition.EOS_Information);

                else
                    throw new
                       EOS_Exception(ex1.Message, CL_Enums.OperatorCondition.EOS_Information);
            }
            catch (Exception ex)
            {
                throw new
                   EOS_Exception(ex.Message, CL_Enums.OperatorCondition.EOS_Information);
            }
        }//end of DeleteUser

        /// <summary>
        /// بروزرسانی کاربر
        /// </summary>
        /// <param name="myUserAccount"></param>
        /// <returns></returns>
        public bool UpdateUserAccount(CL_UserAccount myUserAccount)
        {
            try
            {

                // Excludes the account's own Id, so saving a user without changing the name
                // passes, while taking another user's name fails.
                string mySqlSrvCom = "SELECT UserAccountId FROM tblUserAccount " +
                                     "WHERE (UserName = '" + SqlText(myUserAccount.Username) + "') " +
                                     "AND (UserAccountId <> " + myUserAccount.Id + ")";

                // The message is built from two translated texts around the name; the catch below
                // rewraps it with the EOS_Information condition.
                if (DLGeneral.tblSelectSqlSrvRows(mySqlSrvCom).DefaultView.Count > 0)
                    throw new EOS_Exception(clvp.Dlsecisnot + " " + myUserAccount.Username + " " + clvp.Dlseccantdelgroup);


                // Writes every column listed below by Id; Password and PswIE are stored exactly as
                // supplied, and a null PswIE or full name throws at Trim before any SQL runs.
                mySqlSrvCom = "UPDATE tblUserAccount " +
                              "SET IEpwd = '" + SqlText(myUserAccount.PswIE.Trim()) + "' " +
                                ",UserGroupCode = " + myUserAccount.MyGroup.GroupCode + "" +
                                ", UserName = '" + SqlText(myUserAccount.Username) + "'" +
                                ", Password = '" + SqlText(myUserAccount.Password) + "' " +
                                ", Status = " + ((myUserAccount.status) ? 1 : 0) + "" +
                                ",Name = N'" + SqlText(myUserAccount.CurrentUserFullName.Trim()) + "'" +
                                ",PersonCode = " + myUserAccount.PersonCode + "" +
                                ",Jensiat = " + myUserAccount.Jensiat + "" +
                              " WHERE (UserAccountId = " + myUserAccount.Id + " )";

                DLGeneral.ExecuteSqlNonQuery(mySqlSrvCom);

                return true;

            }//end of try
            catch (EOS_Exception ex)
            {
                throw new
                   EOS_Exception(ex.Message, CL_Enums.OperatorCondition.EOS_Information);

            }//end of catch
            catch (SqlException ex1)
            {
                throw new
                   EOS_Exception(ex1.Message, CL_Enums.OperatorCondition.EOS_Information);
            }
            catch (Exception ex)
            {
                throw new
                   EOS_Exception(ex.Message, CL_Enums.OperatorCondition.EOS_Information);
            }
        }//end of UpdateUserAccount

        /// <summary>
        /// بروزرسانی دسترسی کاربر
        /// </summary>
        /// <param name="myDataTable"></param>
        /// <returns></returns>
        public bool UpdatePermissionUser(DataTable myDataTable)
        {
            try
            {
                // The account Id is read from the first row only, so every row must belong to the
                // same account; an empty table throws and ends in the generic cannot-update
                // message.
                string mySqlSrvCom = " DELETE FROM tblJuncAccount" +
                                 " WHERE (UserAccountId = " + myDataTable.Rows[0]["UserAccountId"].ToString() + ")";
                DLGeneral.ExecuteSqlNonQuery(mySqlSrvCom);

                // Expects the columns GetPermissionUser returns: UserAccountId, MethodId and
                // State.
                foreach (DataRow myRow in myDataTable.Rows)
                {
                    // State goes through ToString, so "True" and "False" parse; a DBNull gives ""
                    // and throws, which the catch reports as the cannot-update message.
                    if (Convert.ToBoolean(myRow["State"].ToString()))
                    {
                        mySqlSrvCom = " INSERT INTO tblJuncAccount " +
                                  " (UserAccountId , MethodCode ) " +
                                  " VALUES(" + myRow["UserAccountId"].ToString() +
                                  "," + myRow["MethodId"].ToString() + " )";
                        // Each statement runs on its own, so a failure part-way leaves the old
                        // links deleted and only the earlier inserts in place.
                        DLGeneral.ExecuteSqlNonQuery(mySqlSrvCom);
                    }

                }//end of foreach

                return true;

            }//end of try
            catch
            {
                // Every failure, whatever its cause, is reported with the same translated message
                // and the original text is dropped.
                throw new
                   EOS_Exception(clvp.Dlseccantupdate, CL_Enums.OperatorCondition.EOS_Information);
            }//end of catch

        }//end of UpdatePermissionUser

        public DataTable GetListUserAccessPerson(long perCode)
        {
            // perCode is numeric and pasted into the query directly.
            string mySqlSrvCom = "SELECT * FROM tblAccessUserCustomer  WHERE (perCode = " + perCode + ")";
            try
            {
                return DLGeneral.tblSelectSqlSrvRows(mySqlSrvCom);

            }//end of try
            catch (EOS_Exception ex)
            {
                throw new EOS_Exception(ex.Message, CL_Enums.OperatorCondition.EOS_Information);

            }//end of catch
            catch (SqlException ex1)
            {
                throw new EOS_Exception(ex1.Message, CL_Enums.OperatorCondition.EOS_Information);
            }
            catch (Exception ex)
            {
                throw new EOS_Exception(ex.Message, CL_Enums.OperatorCondition.EOS_Information);
            }
        }//end of GetListUserAccessPerson

        public void SetAccessUserBeCustomer(DataRow[] drSelect, long perCode)
        {
            // Index into mySqlSrvCom1, advanced once per selected row.
            int rec = 0;
            // Runs before the try, so a null drSelect throws NullReferenceException unwrapped.
            string[] mySqlSrvCom1 = new string[drSelect.Length];
            // The old links for this person code are deleted first, so the selected rows become
            // the complete new set.
            string mySqlSrvCom = "DELETE FROM tblAccessUserCustomer WHERE (perCode = " + perCode + ") ";

            try
            {

                DLGeneral.ExecuteSqlNonQuery(mySqlSrvCom);


                // <UserID> is a placeholder replaced per row; for userAccountId 12 and perCode 7
                // the statement ends in VALUES (12,7).
                mySqlSrvCom = "INSERT INTO tblAccessUserCustomer (userId, perCode) " +
                             " VALUES     (<UserID>," + perCode + ")";

                foreach (DataRow drow in drSelect)
                {
                    mySqlSrvCom1[rec] = mySqlSrvCom.Replace("<UserID>", drow["userAccountId"].ToString());
                    rec++;
                }

                // The whole batch is passed at once; with no selected rows the array is empty and
                // only the delete has taken effect.
                DLGeneral.ExecuteSqlNonQuery(mySqlSrvCom1);

            }//end of try
            catch (EOS_Exception ex)
            {
                throw new EOS_Exception(ex.Message, CL_Enums.OperatorCondition.EOS_Information);

            }//end of catch
            catch (SqlException ex1)
            {
                throw new EOS_Exception(ex1.Message, CL_Enums.OperatorCondition.EOS_Information);
            }
            catch (Exception ex)
            {
                throw new EOS_Exception(ex.Message, CL_Enums.OperatorCondition.EOS_Information);
            }
        }//end of SetAccessUserBeCustomer


        public DataTable GetListUserForAccessCustomer()
        {
            // Inner joins drop any account whose group, Shobe or city row is missing. SelectUser
            // is a bit column fixed at 0 in every row, and IfEntryToSystem is returned under the
            // name stateUser.
            string mySqlSrvCom = "SELECT dbo.tblCity.CityCode, dbo.tblCity.CityName, dbo.tblShobe.ShobeName, dbo.tblShobe.ShobeCode, " +
                              " dbo.tblUserGroup.UserGroupId, dbo.tblUserGroup.UserGroupName, dbo.tblUserAccount.UserName, " +
                              " dbo.tblUserAccount.UserAccountId, dbo.tblUserAccount.Password,dbo.tblUserAccount.Status , " +
                              "dbo.tblUserAccount.IfEntryToSystem  as stateUser , tblUserAccount.IEPwd , CAST(0 AS bit) AS SelectUser " +
                              " FROM dbo.tblCity INNER JOIN dbo.tblShobe ON dbo.tblCity.CityCode = dbo.tblShobe.CityCode  " +
                              " INNER JOIN " +
                              " dbo.tblUserGroup ON dbo.tblShobe.ShobeCode = dbo.tblUserGroup.ShobeCode INNER JOIN " +
                              " dbo.tblUserAccount ON dbo.tblUserGroup.UserGroupId = dbo.tblUserAccount.UserGroupCode ";
            try
            {
                return DLGeneral.tblSelectSqlSrvRows(mySqlSrvCom);

            }//end of try
            catch (EOS_Exception ex)
            {
                throw new EOS_Exception(ex.Message, CL_Enums.OperatorCondition.EOS_Information);

            }//end of catch
            catch (SqlException ex1)
            {
                throw new EOS_Exception(ex1.Message, CL_Enums.OperatorCondition.EOS_Information);
            }
            catch (Exception ex)
            {
                throw new EOS_Exception(ex.Message, CL_Enums.OperatorCondition.EOS_Information);
            }

        }//end of GetListUserForAccessCustomer

        /// <summary>
        /// اطلاعات کاربر
        /// </summary>
        /// <returns></returns>
        public DataTable GetOnlyListUser()
        {
            try
            {
                // Calls the procedure with no parameters and returns its rows as a table.
                return DLGeneral.tbl_ExecuteSqlScalar("sp_ListOnlyUser");
            }//end of try
            catch (EOS_Exception ex)
            {
                throw new
                   EOS_Exception(ex.Message, CL_Enums.OperatorCondition.EOS_Information);

            }//end of catch
            catch (SqlException ex1)
            {
                throw new
                   EOS_Exception(ex1.Message, CL_Enums.OperatorCondition.EOS_Information);
            }
            catch (Exception ex)
            {
                throw new
                   EOS_Exception(ex.Message, CL_Enums.OperatorCondition.EOS_Information);
            }

        }//end of GetOnlyListUser

        /// <summary>
        /// لیست دسترسی کاربر
        /// </summary>
        /// <param name="myId"></param>
        /// <returns></returns>
        public DataTable GetPermissionUser(long myId)
        {
            try
            {
                //حذف محتوای جدول موقت کاربر
                DLGeneral.sp_ExecuteSqlNonQuery("sp_TmpUserMethodListDelete");

                // Zero returns null rather than an empty table, so callers must check for null.
                if (myId == 0)
                    return null;

                // Copies every method from tblMethodCode, tagging each row with this account's Id
                // in UserAccountId.
                string mySqlSrvCom = " INSERT INTO TmpUserMethodList " +
                                 " (UserAccountId, MethodId, MethodDesc,MethodGrp,MethodGrpCode) " +
                                 " SELECT " + myId + " , MethodCode, MethodDescription,MethodGrp,MethodGrpCode FROM tblMethodCode ";
                DLGeneral.ExecuteSqlNonQuery(mySqlSrvCom);

                // Marks State = 1 on the methods linked to this account in tblJuncAccount; the
                // others keep whatever State the insert left them.
                mySqlSrvCom = " UPDATE TmpUserMethodList" +
                               " SET State = 1" +
                               " WHERE (MethodId IN" +
                                " (SELECT tblJuncAccount.MethodCode" +
                                "  FROM tblJuncAccount INNER JOIN tblUserAccount ON tblJuncAccount.UserAccountId = " +
                                "  tblUserAccount.UserAccountId" +
                                 "  WHERE (tblUserAccount.UserAccountId = " + myId + ")))";
                DLGeneral.ExecuteSqlNonQuery(mySqlSrvCom);

                // The table is shared with GetPermissionGroup, so this read sees whatever the
                // latest fill put there.
                mySqlSrvCom = " SELECT * FROM TmpUserMethodList ORDER BY MethodId";

                return DLGeneral.tblSelectSqlSrvRows(mySqlSrvCom);

            }//end of try
            catch (EOS_Exception ex)
            {
                throw new
                   EOS_Exception(ex.Message, CL_Enums.OperatorCondition.EOS_Information);

            }//end of catch
            catch (SqlException ex1)
            {
                throw new
                   EOS_Exception(ex1.Message, CL_Enums.OperatorCondition.EOS_Information);
            }
            catch (Exception ex)
            {
                throw new
                   EOS_Exception(ex.Message, CL_Enums.OperatorCondition.EOS_Information);
            }
        }//end of GetPermissionUser

        /// <summary>
        /// بروزرسانی ورود کاربر
        /// </summary>
        /// <param name="myState"></param>
        /// <returns></returns>
        public bool StateLoginUser(CL_Enums.StateLogin myState)
        {
            try
            {
                // The myState value is not sent; the procedure receives only MainUser.Id.
                SqlParamStruct[] myPar = sqlPar.GetInstance(1);
                myPar[0].Name = "@id";
                myPar[0].Type = SqlDbType.Int;
                myPar[0].Value = CL_Variable.MainUser.Id;


                DLGeneral.sp_ExecuteSqlNonQuery("sp_UpdateLoginUser", myPar);

                return true;

            }//end of try
            catch (Exception)
            {
                // Any failure yields false instead of an exception, so callers learn of it only
                // through the return value.
                return false;

            }//end of catch
        }//end of StateLoginUser
        #endregion //Functions Public

        #region Functions Public Groups

        /// <summary>
        /// اضافه کردن گروه جدید به جدول گروه های کاربران
        /// </summary>
        /// <param name="myUserGroup"></param>
        /// <returns></returns>
        public bool AddGroup(CL_UserGroup myUserGroup)
        {

            try
            {
                SqlParamStruct[] myPar = sqlPar.GetInstance(1);
                myPar[0].Name = "@grpName";
                myPar[0].Type = SqlDbType.NVarChar;
                // The existence check uses the trimmed name, matching the value inserted below.
                myPar[0].Value = myUserGroup.name.Trim();

                // This overload returns a single value, converted here to the count of groups
                // already holding the name.
                int count = Convert.ToInt32(DLGeneral.sp_ExecuteSqlScalar("sp_CheckForGroupExistance", myPar, true));
                if (count > 0)
                    throw new EOS_Exception(clvp.Dlsecrepgroup, CL_Enums.OperatorCondition.EOS_Information);


                // A fresh array is taken because the insert needs both the Id and the name.
                myPar = sqlPar.GetInstance(2);
                myPar[0].Name = "@grpId";
                myPar[0].Type = SqlDbType.Int;
                myPar[0].Value = myUserGroup.id;

                myPar[1].Name = "@grpName";
                myPar[1].Type = SqlDbType.NVarChar;
                myPar[1].Value = myUserGroup.name.Trim();


                // Returns whatever the procedure call reports; a duplicate name never reaches this
                // point because of the throw above.
                return DLGeneral.sp_ExecuteSqlNonQuery("sp_InsertUserGroup", myPar);

            }//end of try
            catch (EOS_Exception ex)
            {
                throw new
                   EOS_Exception(ex.Message, CL_Enums.OperatorCondition.EOS_Information);

            }//end of catch
            catch (SqlException ex1)
            {
                throw new
                   EOS_Exception(ex1.Message, CL_Enums.OperatorCondition.EOS_Information);
            }
            catch (Exception ex)
            {
                throw new
                   EOS_Exception(ex.Message, CL_Enums.OperatorCondition.EOS_Information);
            }
        }//end of AddGroup

        /// <summary>
        /// حذف گروه
        /// </summary>
        /// <param name="myId"></param>
        /// <returns></returns>
        public bool DeleteGroup(long myId)
        {
            try
            {

                //Check for members in group
                SqlParamStruct[] myPar = sqlPar.GetInstance(1);
                // The same one-parameter array is used for both the member check and the delete,
                // so both procedures take @id.
                myPar[0].Name = "@id";
                myPar[0].Type = SqlDbType.Int;
                myPar[0].Value = myId;

                // Counts accounts still assigned to the group; any member blocks the delete with
                // the two translated lines joined by a newline.
                int count = Convert.ToInt32(DLGeneral.sp_ExecuteSqlScalar("sp_CheckForGroupAccountExistance", myPar, true));
                if (count > 0)
                    throw new EOS_Exception(clvp.Dlsecbcisuseringroup + System.Environment.NewLine + clvp.Dlseccantdelgroup, CL_Enums.OperatorCondition.EOS_Information);

                return DLGeneral.sp_ExecuteSqlNonQuery("sp_DeleteUserGroup", myPar);

            }//end of try
            catch (EOS_Exception ex)
            {
                throw new
                   EOS_Exception(ex.Message, CL_Enums.OperatorCondition.EOS_Information);

            }//end of catch
            catch (SqlException ex1)
            {
                throw new
                   EOS_Exception(ex1.Message, CL_Enums.OperatorCondition.EOS_Information);
            }
            catch (Exception ex)
            {
                throw new
                   EOS_Exception(ex.Message, CL_Enums.OperatorCondition.EOS_Information);
            }
        }//end of DeleteGroup

        /// <summary>
        /// بروزرسانی گروه
        /// </summary>
        /// <param name="myGroup"></param>
        /// <returns></returns>
        public bool UpdateGroup(CL_UserGroup myGroup)
        {
            try
            {
                // The duplicate check receives both Id and name, so the procedure can compare the
                // name against the other groups.
                SqlParamStruct[] myPar = sqlPar.GetInstance(2);
                myPar[0].Name = "@grpId";
                myPar[0].Type = SqlDbType.Int;
                myPar[0].Value = myGroup.id;
                myPar[1].Name = "@grpName";
                myPar[1].Type = SqlDbType.NVarChar;
                myPar[1].Value = myGroup.name;


                int count = Convert.ToInt32(DLGeneral.sp_ExecuteSqlScalar("sp_CheckForGroupDuplicate", myPar, true));
                if (count > 0)
                    throw new EOS_Exception(clvp.Dlsecannteditgroup, CL_Enums.OperatorCondition.EOS_Information);

                // A fresh three-slot array is taken because the update also needs the group code.
                myPar = sqlPar.GetInstance(3);
                myPar[0].Name = "@grpId";
                myPar[0].Type = SqlDbType.Int;
                myPar[0].Value = myGroup.id;

                myPar[1].Name = "@grpName";
                myPar[1].Type = SqlDbType.NVarChar;
                myPar[1].Value = myGroup.name.Trim();

                myPar[2].Name = "@grpCode";
                myPar[2].Type = SqlDbType.Int;
                myPar[2].Value = myGroup.GroupCode;

                return DLGeneral.sp_ExecuteSqlNonQuery("sp_UpdateUserGroup", myPar);//@grpId,@grpName,@grpCode

            }//end of try
            catch (EOS_Exception ex)
            {
                throw new
                   EOS_Exception(ex.Message, CL_Enums.OperatorCondition.EOS_Information);

            }//end of catch
            catch (SqlException ex1)
            {
                throw new
                   EOS_Exception(ex1.Message, CL_Enums.OperatorCondition.EOS_Information);
            }
            catch (Exception ex)
            {
                throw new
                   EOS_Exception(ex.Message, CL_Enums.OperatorCondition.EOS_Information);
            }
        }//end of UpdateGroup

        /// <summary>
        /// بروزرسانی دسترسی گروه
        /// </summary>
        /// <param name="myDataTable"></param>
        /// <returns></returns>
        public bool UpdatePermissionGroup(DataTable myDataTable)
        {
            try
            {
                // The group Id is read from the UserAccountId column, since GetPermissionGroup
                // stores the group Id there; an empty table throws and ends in the cannot-update
                // message.
                string mySqlSrvCom = " DELETE FROM tblJuncGroup " +
                                 " WHERE (UserGrouptId = " + myDataTable.Rows[0]["UserAccountId"].ToString() + ")";
                DLGeneral.ExecuteSqlNonQuery(mySqlSrvCom);

                foreach (DataRow myRow in myDataTable.Rows)
                {
                    // Only rows whose State parses as true are inserted, exactly as in
                    // UpdatePermissionUser.
                    if (Convert.ToBoolean(myRow["State"].ToString()))
                    {

                        mySqlSrvCom = " INSERT INTO tblJuncGroup " +
                                      " (UserGrouptId, MethodCode) " +
                                      " VALUES(" + myRow["UserAccountId"].ToString() +
                                      "," + myRow["MethodId"].ToString() + " )";
                        // As with users, each insert runs on its own after the delete.
                        DLGeneral.ExecuteSqlNonQuery(mySqlSrvCom);
                    }

                }//end of foreach

                return true;

            }//end of try
            catch
            {
                // Every failure becomes the same translated message.
                throw new
                   EOS_Exception(clvp.Dlseccantupdate, CL_Enums.OperatorCondition.EOS_Information);
            }//end of catch

        }//end of UpdatePermissionGroup

        /// <summary>
        /// لیست اطلاعات گروه
        /// </summary>
        /// <returns></returns>
        public DataTable GetListGroupUser()
        {

            try
            {

                // Failures are rewrapped with only the message kept.
                return DLGeneral.sp_tblSelectSqlSrvRows("sp_ListGroupUser");

            }//end of try
            catch (EOS_Exception ex)
            {
                throw new
                   EOS_Exception(ex.Message, CL_Enums.OperatorCondition.EOS_Information);

            }//end of catch
            catch (SqlException ex1)
            {
                throw new
                   EOS_Exception(ex1.Message, CL_Enums.OperatorCondition.EOS_Information);
            }
            catch (Exception ex)
            {
                throw new
                   EOS_Exception(ex.Message, CL_Enums.OperatorCondition.EOS_Information);
            }

        }//end of GetListGroupUser

        /// <summary>
        /// لیست اطلاعات گروه
        /// </summary>
        /// <returns></returns>
        public DataTable GetOnlyGroup()
        {
            try
            {

                // Same wrapping of failures as GetListGroupUser.
                return DLGeneral.sp_tblSelectSqlSrvRows("sp_ListUserGroups");

            }//end of try
            catch (EOS_Exception ex)
            {
                throw new
                   EOS_Exception(ex.Message, CL_Enums.OperatorCondition.EOS_Information);

            }//end of catch
            catch (SqlException ex1)
            {
                throw new
                   EOS_Exception(ex1.Message, CL_Enums.OperatorCondition.EOS_Information);
            }
            catch (Exception ex)
            {
                throw new
                   EOS_Exception(ex.Message, CL_Enums.OperatorCondition.EOS_Information);
            }

        }//end of GetOnlyGroup

        /// <summary>
        /// لیست دسترسی گروه
        /// </summary>
        /// <param name="myId"></param>
        /// <returns></returns>
        public DataTable GetPermissionGroup(long myId)
        {
            try
            {
                // Uses a plain DELETE, and unlike GetPermissionUser it has no zero-Id shortcut, so
                // an Id of 0 still fills the table with every method.
                string mySqlSrvCom = "DELETE FROM TmpUserMethodList";
                DLGeneral.ExecuteSqlNonQuery(mySqlSrvCom);

                // The group Id is written into the UserAccountId column, which
                // UpdatePermissionGroup later reads back as the group Id.
                mySqlSrvCom = " INSERT INTO TmpUserMethodList " +
                                 " (UserAccountId, MethodId, MethodDesc,MethodGrp,MethodGrpCode) " +
                                 " SELECT " + myId + " , MethodCode, MethodDescription,MethodGrp,MethodGrpCode FROM tblMethodCode ";
                DLGeneral.ExecuteSqlNonQuery(mySqlSrvCom);

                // Sets State = 1 on the methods linked to this group in tblJuncGroup.
                mySqlSrvCom = "UPDATE TmpUserMethodList" +
                              " SET State = 1" +
                              " WHERE (MethodId IN" +
                              " (SELECT tblJuncGroup.MethodCode" +
                              " FROM  tblJuncGroup INNER JOIN" +
                              " tblUserGroup ON tblJuncGroup.UserGrouptId = tblUserGroup.UserGroupId" +
                              " WHERE (tblUserGroup.UserGroupId = " + myId + ")))";
                DLGeneral.ExecuteSqlNonQuery(mySqlSrvCom);

                mySqlSrvCom = " SELECT * FROM TmpUserMethodList ORDER BY MethodId";
                return DLGeneral.tblSelectSqlSrvRows(mySqlSrvCom);

            }//end of try
            catch (EOS_Exception ex)
            {
                throw new
                   EOS_Exception(ex.Message, CL_Enums.OperatorCondition.EOS_Information);

            }//end of catch
            catch (SqlException ex1)
            {
                throw new
                   EOS_Exception(ex1.Message, CL_Enums.OperatorCondition.EOS_Information);
            }
            catch (Exception ex)
            {
                throw new
                   EOS_Exception(ex.Message, CL_Enums.OperatorCondition.EOS_Information);
            }

        }//end of GetPermissionGroup

        public DataTable GetListGroup()
        {
            try
            {
                // Returns the rows produced by passing this name to tblSelectSqlSrvRows.
                return DLGeneral.tblSelectSqlSrvRows("sp_ListOnlyGroups");
            }//end of try
            catch (EOS_Exception ex)
            {
                throw new
                   EOS_Exception(ex.Message, CL_Enums.OperatorCondition.EOS_Information);

            }//end of catch
            catch (SqlException ex1)
            {
                throw new
                   EOS_Exception(ex1.Message, CL_Enums.OperatorCondition.EOS_Information);
            }
            catch (Exception ex)
            {
                throw new
                   EOS_Exception(ex.Message, CL_Enums.OperatorCondition.EOS_Information);
            }
        }//end of GetListGroup
        #endregion //Functions

        #region Log

        /// <summary>
        /// لیست گزارش کار سیستم
        /// </summary>
        /// <returns>DataTable</returns>
        public DataTable GetListLog()
        {
            try
            {
                // Any failure returns null instead of throwing, so callers must check for null.
                return DLGeneral.sp_tblSelectSqlSrvRows("sp_ListLog");
            }
            catch { return null; }
        }

        #endregion

        #region messages

        private void Set_message()
        {
            DataTable DTMessages;
            int LanCode;
            SqlParamStruct[] Sp;
            string translate;

            // The language setting is read as text and parsed, so a non-numeric value throws here,
            // outside the try, and the constructor fails.
            LanCode = Convert.ToInt16(CommonLayer.Classes.AllSetting.Language.ToString());

            Sp = sqlPar.GetInstance(2);
            Sp[0].Name = "@LanCode";
            Sp[0].Type = SqlDbType.Int;
            Sp[0].Value = LanCode;

            Sp[1].Name = "@formname";
            Sp[1].Type = SqlDbType.Char;
            // The form name "DlSec" selects only the texts that belong to this class.
            Sp[1].Value = "DlSec";

            try
            {
                DTMessages = DLGeneral.tbl_ExecuteSqlScalar("sp_DisplayLableTranslate", Sp);

                // No table means every message keeps its current text.
                if (DTMessages == null)
                    return;

                translate = "";

                foreach (DataRow inrow in DTMessages.Rows)
                {
                    // Rows whose translation comes back empty are skipped, so an existing text is
                    // never overwritten with nothing.
                    translate = CL_TString.RetStr(inrow["translate"].ToString().Trim(), "");

                    if (translate != "")
                    {
                        // The switch compares names exactly, including case; names not listed are
                        // ignored.
                        switch (inrow["name"].ToString().Trim())
                        {
                            case "dlseccantupdate":
                                clvp.Dlseccantupdate = translate;
                                break;
                            case "dlseccantdelgroup":
                                clvp.Dlseccantdelgroup = translate;
                                break;
                            case "dlsecbcisuseringroup":
                                clvp.Dlsecbcisuseringroup = translate;
                                break;
                            case "dlsecannteditgroup":
                                clvp.Dlsecannteditgroup = translate;
                                break;
                            case "dlsecisnot":
                                clvp.Dlsecisnot = translate;
                                break;
                            case "dlseccannot":
                                clvp.Dlseccannot = translate;
                                break;
                            case "dlsecrepgroup":
                                clvp.Dlsecrepgroup = translate;
                                break;
                            case "dlsecinvaliduserinfo":
                                clvp.Dlsecinvaliduserinfo = translate;
                                break;
                            // This name has a capital C, and the stored row name must match it
                            // exactly for the text to load.
                            case "dlsecrepuserCode":
                                clvp.DlsecrepuserCode = translate;
                                break;
                            case "dlseccannotdeluser":
                                clvp.Dlseccannotdeluser = translate;
                                break;



                        }

                    }

                    // Cleared before the next row so a skipped row cannot reuse the previous
                    // translation.
                    translate = "";

                }

            }
            catch { }



        }

        #endregion
    }
}

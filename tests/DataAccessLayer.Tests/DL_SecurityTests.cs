/*
 * Runs each job of DL_Security against the database that the StandIn fixture serves, checking
 * results through the class's own read methods or through direct SQL via db. xUnit builds one
 * StandIn for the whole class, so every test shares one database and rows pile up between tests.
 * Each test therefore uses its own group ids and user names (10, 20, 30 and so on), and a new test
 * must pick unused ones. CL_Variable.MainUser and CL_Variable.myPermision are static, so each
 * login overwrites what the previous test left there.
 */
using System;
using System.Data;
using System.Globalization;
using System.IO;
using System.Linq;
using CommonLayer;
using CommonLayer.Classes;
using CommonLayer.EOS_Exception;
using CommonLayer.UserAccount;
using CommonLayer.Variables;
using Xunit;

namespace DataAccessLayer.Tests
{
    /// <summary>
    /// The jobs of DL_Main and DL_Security through new DL_Security(), against the SQL Server stand-in
    /// </summary>
    public class DL_SecurityTests : IClassFixture<StandIn>
    {
        /// <summary>
        /// The one fixture shared by every test; Execute and Scalar open their own connections,
        /// apart from those DL_Security uses.
        /// </summary>
        private readonly StandIn db;
        private readonly DL_Security security;

        /// <summary>
        /// xUnit calls this once per test with the same StandIn, so only the DL_Security instance
        /// is new each time.
        /// </summary>
        public DL_SecurityTests(StandIn db)
        {
            this.db = db;
            security = new DL_Security();
        }

        #region Helpers

        private void AddGroup(long id)
        {
            // Group names follow "Group" + id, which Group_errors relies on when it reuses
            // "Group60" as a duplicate name.
            Assert.True(security.AddGroup(new CL_UserGroup { id = id, name = "Group" + id }));
        }

        private CL_UserAccount AddUser(string name, string password, long groupId)
        {
            CL_UserAccount user = new CL_UserAccount { Username = name, Password = security.SetPasswordCode(password), PswIE = "",
                status = true, CurrentUserFullName = name + " Rezaei", PersonCode = 1001, Jensiat = 1 };
            user.MyGroup.GroupCode = groupId;
            Assert.True(security.AddUser(user));
            // AddUser is given no id, so it is looked up by name afterwards; GetUserId returns -1
            // for an unknown name.
            user.Id = security.GetUserId(name);
            return user;
        }

        private static CL_UserAccount Login(string name, string password)
        {
            return new CL_UserAccount { Username = name, Password = password };
        }

        private static bool State(DataTable permissions, int methodId)
        {
            // Single throws unless exactly one row has that method id, and the cast throws if
            // State is DBNull, so a missing permission row fails the test.
            return (bool)permissions.Select("MethodId = " + methodId).Single()["State"];
        }

        #endregion

        #region J1, J2, J3 login

        [Fact]
        public void Messages_are_read_in_the_set_language()
        {
            // Rows go in for the set language and the next one; getting back only the first proves
            // the lookup filters on language.
            db.Execute("INSERT INTO tblLableTranslate VALUES (" + AllSetting.Language + ", 'DlSec', 'dlsecinvaliduserinfo', N'نام کاربری یا رمز نادرست است')");
            db.Execute("INSERT INTO tblLableTranslate VALUES (" + (AllSetting.Language + 1) + ", 'DlSec', 'dlsecinvaliduserinfo', N'Other language')");

            // A fresh DL_Security is built after the inserts, unlike the field made in the
            // constructor.
            EOS_Exception ex = Assert.Throws<EOS_Exception>(() => new DL_Security().SetPermission(Login("nobody", "wrong")));
            Assert.Equal("نام کاربری یا رمز نادرست است", ex.Message);
        }

        [Fact]
        public void Login_loads_the_user_and_the_permissions()
        {
            AddGroup(10);
            CL_UserAccount user = AddUser("reza", "pass10", 10);
            // Method 103 is given to no one, so it must not appear in the list.
            db.Execute("INSERT INTO tblMethodCode VALUES (101, N'Add', N'Students', 1); INSERT INTO tblMethodCode VALUES (102, N'Edit', N'Students', 1);" +
                       " INSERT INTO tblMethodCode VALUES (103, N'Delete', N'Students', 1);");
            // 101 comes through the user and 102 through group 10, so the expected list {101, 102}
            // is their union.
            db.Execute("INSERT INTO tblJuncAccount VALUES (" + user.Id + ", 101); INSERT INTO tblJuncGroup VALUES (10, 102);");

            security.SetPermission(Login("reza", "pass10"));

            Assert.Equal(user.Id, CL_Variable.MainUser.Id);
            Assert.Equal("reza Rezaei", CL_Variable.MainUser.CurrentUserFullName);
            Assert.Equal("pass10", CL_Variable.MainUser.Password);
            Assert.Equal("Group10", CL_Variable.MainUser.MyGroup.name);
            // myMethodList is read through Cast<int> and sorted, so its element order does not
            // matter.
            Assert.Equal(new[] { 101, 102 }, CL_Variable.myPermision.myMethodList.Cast<int>().OrderBy(c => c));
            Assert.Equal(true, db.Scalar("SELECT IfEntryToSystem FROM tblUserAccount WHERE UserAccountId = " + user.Id));

            AddGroup(11);
            // Group 11 has no grants, so the empty list shows that the second login replaces
            // reza's permissions.
            AddUser("kamran", "pass11", 11);
            security.SetPermission(Login("kamran", "pass11"));
            Assert.Empty(CL_Variable.myPermision.myMethodList);
        }

        [Fact]
        public void UpdateLogin_changes_the_name_and_password_of_the_user()
        {
            AddGroup(20);
            AddUser("sara", "old", 20);
            security.SetPermission(Login("sara", "old"));
            // UpdateLogin reads the new name from Username and the new password from NewPassword.
            CL_Variable.MainUser.Username = "sara2";
            CL_Variable.MainUser.NewPassword = "new";

            security.UpdateLogin(CL_Variable.MainUser);

            security.SetPermission(Login("sara2", "new"));
            // Once the login is changed, the old name and password are refused.
            Assert.Throws<EOS_Exception>(() => security.SetPermission(Login("sara", "old")));
        }

        #endregion

        #region J4 user accounts

        [Fact]
        public void User_accounts_are_added_updated_listed_and_deleted()
        {
            AddGroup(30);
            CL_UserAccount user = AddUser("amir", "pw", 30);
            // GetUserName returns true while an account with this name exists; after the delete it
            // turns false.
            Assert.True(security.GetUserName(user));

            user.Username = "amir2";
            Assert.True(security.UpdateUserAccount(user));
            Assert.Single(security.GetOnlyListUser().Select("UserName = 'amir2'"));

            Assert.True(security.DeleteUser(user.Id));
            Assert.False(security.GetUserName(user));
        }

        [Fact]
        public void User_account_errors()
        {
            AddGroup(31);
            CL_UserAccount first = AddUser("nima", "pw", 31);
            CL_UserAccount second = AddUser("omid", "pw", 31);

            // A second "nima" is refused with the DlsecrepuserCode message.
            Assert.Equal(new CL_Variable().DlsecrepuserCode, Assert.Throws<EOS_Exception>(() => AddUser("nima", "pw", 31)).Message);
            second.Username = "nima";
            Assert.Throws<EOS_Exception>(() => security.UpdateUserAccount(second));
            // The refused rename leaves the stored name unchanged.
            Assert.Equal("omid", (string)db.Scalar("SELECT UserName FROM tblUserAccount WHERE UserAccountId = " + second.Id));

            // The logged event refers to the first user, and that reference is what makes
            // DeleteUser refuse with Dlseccannotdeluser.
            security.RegisterEvent(new Event { Date = DateTime.Now, Description = "x" }, first.Id);
            Assert.Equal(new CL_Variable().Dlseccannotdeluser, Assert.Throws<EOS_Exception>(() => security.DeleteUser(first.Id)).Message);
            Assert.Equal(-1, security.GetUserId("nobody"));
        }

        #endregion

        #region J5, J7 permissions

        [Fact]
        public void User_permissions_are_read_and_set()
        {
            AddGroup(40);
            CL_UserAccount user = AddUser("kian", "pw", 40);
            // Method codes from earlier tests are also in the table, so State looks up rows by id
            // rather than by count.
            db.Execute("INSERT INTO tblMethodCode VALUES (401, N'Print', N'Reports', 4); INSERT INTO tblMethodCode VALUES (402, N'Export', N'Reports', 4);");
            DataTable permissions = security.GetPermissionUser(user.Id);
            Assert.False(State(permissions, 401));
            // Only the in-memory row changes here; UpdatePermissionUser writes the table back, and
            // 402 must stay false.
            permissions.Select("MethodId = 401").Single()["State"] = true;

            Assert.True(security.UpdatePermissionUser(permissions));

            permissions = security.GetPermissionUser(user.Id);
            Assert.True(State(permissions, 401));
            Assert.False(State(permissions, 402));
        }

        [Fact]
        public void Group_permissions_are_read_and_set()
        {
            AddGroup(70);
            db.Execute("INSERT INTO tblMethodCode VALUES (701, N'Open', N'Classes', 7); INSERT INTO tblMethodCode VALUES (702, N'Close', N'Classes', 7);");
            DataTable permissions = security.GetPermissionGroup(70);
            Assert.False(State(permissions, 701));
            // Same round trip as the user test, but keyed by group 70.
            permissions.Select("MethodId = 701").Single()["State"] = true;

            Assert.True(security.UpdatePermissionGroup(permissions));

            permissions = security.GetPermissionGroup(70);
            Assert.True(State(permissions, 701));
            Assert.False(State(permissions, 702));
        }

        #endregion

        #region J6 groups

        [Fact]
        public void Groups_are_added_updated_listed_and_deleted()
        {
            AddGroup(50);
            // Renames group 50 in place; all three list methods must then show it.
            Assert.True(security.UpdateGroup(new CL_UserGroup { id = 50, name = "Managers", GroupCode = 50 }));
            Assert.Single(security.GetListGroup().Select("UserGroupName = 'Managers'"));
            Assert.Single(security.GetOnlyGroup().Select("UserGroupId = 50 AND UserGroupName = 'Managers'"));
            Assert.Single(security.GetListGroupUser().Select("UserGroupId = 50"));

            Assert.True(security.DeleteGroup(50));
            Assert.Empty(security.GetListGroup().Select("UserGroupId = 50"));
        }

        [Fact]
        public void Group_errors()
        {
            AddGroup(60);
            AddGroup(61);
            AddUser("parsa", "pw", 61);
            CL_Variable messages = new CL_Variable();

            // Id 62 is new but its name matches group 60, so the add is refused with the
            // Dlsecrepgroup message.
            Assert.Equal(messages.Dlsecrepgroup, Assert.Throws<EOS_Exception>(() => security.AddGroup(new CL_UserGroup { id = 62, name = "Group60" })).Message);
            // Renaming group 61 to another group's name is refused with Dlsecannteditgroup.
            Assert.Equal(messages.Dlsecannteditgroup, Assert.Throws<EOS_Exception>(() => security.UpdateGroup(new CL_UserGroup { id = 61, name = "Group60" })).Message);
            // StartsWith is used because more text follows Dlsecbcisuseringroup in the message;
            // the refused delete leaves group 61 listed.
            Assert.StartsWith(messages.Dlsecbcisuseringroup, Assert.Throws<EOS_Exception>(() => security.DeleteGroup(61)).Message);
            Assert.Single(security.GetListGroup().Select("UserGroupId = 61"));
        }

        #endregion

        #region J8, J9 customers, cities and branches

        [Fact]
        public void Users_get_access_to_a_customer()
        {
            db.Execute("INSERT INTO tblCity VALUES (80, N'Shiraz'); INSERT INTO tblShobe VALUES (800, N'Zand', 80);");
            AddGroup(80);
            // Linking group 80 to branch 800, and through it to city 80, is what gives hadi's row
            // CityName 'Shiraz'.
            db.Execute("UPDATE tblUserGroup SET ShobeCode = 800 WHERE UserGroupId = 80");
            CL_UserAccount user = AddUser("hadi", "pw", 80);
            DataRow[] rows = security.GetListUserForAccessCustomer().Select("UserName = 'hadi' AND CityName = 'Shiraz'");
            Assert.Single(rows);

            // Grants each selected row access to customer 5555, so exactly one user must come back
            // for it.
            security.SetAccessUserBeCustomer(rows, 5555);

            // Convert.ToInt32 accepts userId whatever its numeric column type.
            Assert.Equal(user.Id, Convert.ToInt32(security.GetListUserAccessPerson(5555).Rows.Cast<DataRow>().Single()["userId"]));
        }

        [Fact]
        public void Cities_and_branches_are_listed()
        {
            db.Execute("INSERT INTO tblCity VALUES (90, N'Tabriz'); INSERT INTO tblShobe VALUES (900, N'Valiasr', 90);");

            Assert.Single(security.GetListCity().Select("CityCode = 90 AND CityName = 'Tabriz'"));
            Assert.Single(security.GetListShobe().Select("ShobeCode = 900 AND ShobeName = 'Valiasr'"));
        }

        #endregion

        #region J10 school procedures

        private static SqlParamStruct[] Params(params object[] nameValues)
        {
            // Reads the arguments as name/value pairs; integer division drops an odd trailing
            // item, and no arguments gives an empty array. Every parameter is typed Int.
            SqlParamStruct[] pars = new SqlParamStruct().GetInstance(nameValues.Length / 2);
            for (int i = 0; i < pars.Length; i++)
            {
                pars[i].Name = (string)nameValues[2 * i];
                pars[i].Type = SqlDbType.Int;
                pars[i].Value = nameValues[2 * i + 1];
            }
            return pars;
        }

        [Fact]
        public void School_procedures_insert_and_delete()
        {
            Assert.True(security.InsertSchoolPersonServices(Params("@PersonCode", 1001, "@ServiceCode", 5)));
            Assert.Equal(1, Convert.ToInt32(db.Scalar("SELECT COUNT(*) FROM tblSchoolPersonService WHERE PersonCode = 1001 AND ServiceCode = 5")));
            Assert.True(security.DeleteSchooPersonServices(Params("@PersonCode", 1001, "@ServiceCode", 5)));
            // Counts the whole table, so this assumes no other test leaves rows in
            // tblSchoolPersonService.
            Assert.Equal(0, Convert.ToInt32(db.Scalar("SELECT COUNT(*) FROM tblSchoolPersonService")));

            Assert.True(security.InsertRelatedActivityBySubPrgCode(Params("@SubPrgCode", 7, "@ActivityCode", 3)));
            Assert.Equal(1, Convert.ToInt32(db.Scalar("SELECT COUNT(*) FROM tblRelatedLessonActivity WHERE SubPrgCode = 7 AND ActivityCode = 3")));
            // The delete takes only @SubPrgCode, with no activity code.
            Assert.True(security.DeleteRelatedActivityBySubPrgCode(Params("@SubPrgCode", 7)));
            Assert.Equal(0, Convert.ToInt32(db.Scalar("SELECT COUNT(*) FROM tblRelatedLessonActivity")));
        }

        [Fact]
        public void School_procedures_refuse_an_empty_parameter_array()
        {
            // With no parameters each method returns false rather than throwing.
            Assert.False(security.InsertSchoolPersonServices(Params()));
            Assert.False(security.DeleteSchooPersonServices(Params()));
            Assert.False(security.InsertRelatedActivityBySubPrgCode(Params()));
            Assert.False(security.DeleteRelatedActivityBySubPrgCode(Params()));
        }

        #endregion

        #region J11, J12, J13 date, log, backup

        [Fact]
        public void Server_date_and_Shamsi_date()
        {
            DateTime now = DateTime.Now;
            PersianCalendar calendar = new PersianCalendar();

            // Server and tests run on the same machine, so the server time must fall within a
            // minute of the local clock.
            Assert.InRange(security.GetServerDateTime(), now.AddMinutes(-1), now.AddMinutes(1));
            // Expects the Persian date of today in yyyy/MM/dd form, the same form
            // CL_FarsiDate.ToString builds.
            Assert.Equal(string.Format("{0:0000}/{1:00}/{2:00}", calendar.GetYear(now), calendar.GetMonth(now), calendar.GetDayOfMonth(now)),
                security.GetDateFarsi());
        }

        [Fact]
        public void Events_are_recorded_and_listed()
        {
            AddGroup(120);
            CL_UserAccount user = AddUser("mina", "pw", 120);

            security.RegisterEvent(new Event { Date = new DateTime(2026, 12, 11, 10, 30, 0), Description = "Saved a student's record", NameForm = 3, CodeTypeOperation = 2 }, user.Id);

            DataRow row = security.GetListLog().Select("UserId = " + user.Id).Single();
            Assert.Equal("Saved a student's record", row["EventDescription"]);
            Assert.Equal(new DateTime(2026, 12, 11, 10, 30, 0), row["EventDate"]);
        }

        [Fact]
        public void Database_is_backed_up_to_a_file()
        {
            // A unique temporary folder with a trailing separator, so runs never see each other's
            // files.
            string folder = Path.Combine(Path.GetTempPath(), "school-backup-" + Guid.NewGuid().ToString("N")) + Path.DirectorySeparatorChar;
            Directory.CreateDirectory(folder);

            Assert.True(security.MakeBackUp(folder));
            Assert.True(security.MakeBackUpDaily(folder, "School"));
            Assert.True(security.MakeBackNewVersion(folder, "School", "2"));
            Assert.True(security.MakeBackUp(folder, "School"));
            // Four calls must leave four non-empty files whose names begin with "School", so each
            // call writes under a different name.
            Assert.Equal(4, Directory.GetFiles(folder, "School*").Count(f => new FileInfo(f).Length > 0));
            // An unknown database makes MakeBackUp return false rather than throw.
            Assert.False(security.MakeBackUp(folder, "NoSuchDatabase"));
        }

        #endregion
    }
}

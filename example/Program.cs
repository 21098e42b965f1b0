/*
 * Runs a short demo on the School database through DL_Security. When GetUserId gives -1 for the
 * name from the command line, it adds group 1 if it is missing and then adds the user, whose
 * password goes through SetPasswordCode. It then calls SetPermission with the plain password and
 * prints CL_Variable.MainUser as that call leaves it, along with the user and group tables, the
 * dates and a backup result. Only EOS_Exception is caught, so any other exception ends the
 * program.
 */
using System;
using System.Data;
using CommonLayer.UserAccount;
using CommonLayer.Variables;
using DataAccessLayer;

namespace Example
{
    /// <summary>
    /// Does the host program's part: makes DL_Security on the School database of App.config and runs a few jobs
    /// </summary>
    class Program
    {
        static void Main(string[] args)
        {
            // The name falls back to "ali" and the password to "secret" when their arguments are
            // missing.
            string name = args.Length > 0 ? args[0] : "ali";
            string password = args.Length > 1 ? args[1] : "secret";
            try
            {
                Run(new DL_Security(), name, password);
            }
            catch (CommonLayer.EOS_Exception.EOS_Exception ex)
            {
                Console.WriteLine("Error: " + ex.Message);
            }
        }//end of Main

        static void Run(DL_Security security, string name, string password)
        {
            CL_UserGroup group = new CL_UserGroup { id = 1, name = "Teachers" };
            if (security.GetUserId(name) == -1)
            {
                // The DataTable filter runs in memory, so group 1 is added only when no row has
                // UserGroupId 1, and a second run does not add it again.
                if (security.GetListGroup().Select("UserGroupId = 1").Length == 0)
                    Console.WriteLine("AddGroup: " + security.AddGroup(group));
                CL_UserAccount user = new CL_UserAccount { Username = name, Password = security.SetPasswordCode(password), PswIE = "",
                    status = true, CurrentUserFullName = "Ali Rezaei", PersonCode = 1001, Jensiat = 1 };
                user.MyGroup.GroupCode = group.id;
                Console.WriteLine("AddUser: " + security.AddUser(user));
            }

            security.SetPermission(new CL_UserAccount { Username = name, Password = password });
            Console.WriteLine("Logged in: id " + CL_Variable.MainUser.Id + ", " + CL_Variable.MainUser.CurrentUserFullName
                + ", group " + CL_Variable.MainUser.MyGroup.name);

            Print("Users", security.GetOnlyListUser());
            Print("Groups", security.GetListGroup());
            Console.WriteLine("Today (Shamsi): " + security.GetDateFarsi() + ", server time " + security.GetServerDateTime());
            Console.WriteLine("Backup to " + System.IO.Path.GetTempPath() + ": " + security.MakeBackUp(System.IO.Path.GetTempPath()));
        }//end of Run

        static void Print(string title, DataTable table)
        {
            Console.WriteLine(title + ":");
            foreach (DataRow row in table.Rows)
                Console.WriteLine("  " + string.Join(" | ", row.ItemArray));
        }//end of Print
    }
}

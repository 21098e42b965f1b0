/*
 * Holds plain data that moves between the host program and the data layer: a user account, a
 * group, a static language code and an event record. None of these classes has logic, and each
 * member is a public property or field.
 */
namespace CommonLayer.UserAccount
{
    public class CL_UserAccount
    {
        public int Id { get; set; }
        public string Username { get; set; }
        public string Password { get; set; }
        public string NewPassword { get; set; }
        public string PswIE { get; set; }
        public bool status { get; set; }
        /// <summary>
        /// Initialised with the account, so callers such as the example can set MyGroup.GroupCode
        /// without making a group first.
        /// </summary>
        public CL_UserGroup MyGroup { get; set; } = new CL_UserGroup();
        public long PersonCode { get; set; }
        public string CurrentUserFullName { get; set; }
        public int Jensiat { get; set; }
        public bool RollCallPermission { get; set; }
    }

    public class CL_UserGroup
    {
        public long GroupCode { get; set; }
        public long id { get; set; }
        public string name { get; set; }
        public int shobeCode { get; set; }
    }
}

namespace CommonLayer.Classes
{
    public class AllSetting
    {
        /// <summary>
        /// Code of the language the messages are read in; the host program sets it
        /// </summary>
        public static int Language = 1;
    }
}

namespace CommonLayer
{
    public class Event
    {
        public System.DateTime Date { get; set; }
        public string Description { get; set; }
        public int NameForm { get; set; }
        public int CodeTypeOperation { get; set; }
    }
}

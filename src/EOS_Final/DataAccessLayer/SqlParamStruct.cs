using System.Data;

namespace DataAccessLayer
{
    /// <summary>
    /// A parameter of a stored procedure
    /// </summary>
    public struct SqlParamStruct
    {
        public string Name;
        public SqlDbType Type;
        public object Value;

        public SqlParamStruct[] GetInstance(int count)
        {
            return new SqlParamStruct[count];
        }//end of GetInstance
    }
}

/*
 * Wraps ADO.NET for the data layer. Each public method builds a SqlCommand through MakeCommand on
 * a new SqlConnection and passes it to Fill, Scalar or NonQuery, which dispose that connection
 * when they finish. So every call opens and closes its own connection, and nothing is kept between
 * calls. Of the stored-procedure methods, sp_tblSelectSqlSrvRows, tbl_ExecuteSqlScalar and the
 * two-argument sp_ExecuteSqlScalar all return a DataTable, and only the three-argument
 * sp_ExecuteSqlScalar returns a single value.
 */
using System;
using System.Data;
using System.Data.SqlClient;

namespace DataAccessLayer
{
    /// <summary>
    /// Runs SQL text and stored procedures on the connection of CL_Connections; a SqlException goes out as it is
    /// </summary>
    public class DL_General
    {
        #region Functions Private

        private SqlCommand MakeCommand(string text, CommandType type, SqlParamStruct[] pars)
        {
            // Only the connection string is copied, so commands never share the static connection
            // object, and each command's connection can be disposed on its own.
            SqlCommand command = new SqlCommand(text, new SqlConnection(CommonLayer.Variables.CL_Connections.ConnectionPublicForView.ConnectionString));
            command.CommandType = type;
            if (pars != null)
                foreach (SqlParamStruct par in pars)
                    command.Parameters.Add(par.Name, par.Type).Value = par.Value ?? DBNull.Value;
            return command;
        }//end of MakeCommand

        private DataTable Fill(SqlCommand command)
        {
            // The connection is not opened here: SqlDataAdapter opens a closed connection for the
            // fill and closes it again, and the using disposes it afterwards.
            using (command.Connection)
            using (SqlDataAdapter adapter = new SqlDataAdapter(command))
            {
                DataTable table = new DataTable();
                adapter.Fill(table);
                return table;
            }
        }//end of Fill

        private object Scalar(SqlCommand command)
        {
            using (command.Connection)
            {
                command.Connection.Open();
                // ExecuteScalar gives null when there is no row; turning that into DBNull.Value
                // means callers see the same value for no row and for a NULL first cell.
                return command.ExecuteScalar() ?? DBNull.Value;
            }
        }//end of Scalar

        private int NonQuery(SqlCommand command)
        {
            using (command.Connection)
            {
                command.Connection.Open();
                // This is the count of affected rows, which is -1 when the statement changes no
                // rows by count or when NOCOUNT is on.
                return command.ExecuteNonQuery();
            }
        }//end of NonQuery

        #endregion //Functions Private

        #region SQL text

        public object ExecuteSqlScalar(string sql)
        {
            return Scalar(MakeCommand(sql, CommandType.Text, null));
        }//end of ExecuteSqlScalar

        public int ExecuteSqlNonQuery(string sql)
        {
            return NonQuery(MakeCommand(sql, CommandType.Text, null));
        }//end of ExecuteSqlNonQuery

        public void ExecuteSqlNonQuery(string[] sqls)
        {
            // Each statement runs on its own connection with no transaction. If one throws, the
            // statements before it stay done and the rest do not run.
            foreach (string sql in sqls)
                ExecuteSqlNonQuery(sql);
        }//end of ExecuteSqlNonQuery

        public DataTable tblSelectSqlSrvRows(string sql)
        {
            return Fill(MakeCommand(sql, CommandType.Text, null));
        }//end of tblSelectSqlSrvRows

        #endregion //SQL text

        #region Stored procedures

        public DataTable sp_tblSelectSqlSrvRows(string sp)
        {
            return tbl_ExecuteSqlScalar(sp, null);
        }//end of sp_tblSelectSqlSrvRows

        public bool sp_ExecuteSqlNonQuery(string sp)
        {
            return sp_ExecuteSqlNonQuery(sp, null);
        }//end of sp_ExecuteSqlNonQuery

        public bool sp_ExecuteSqlNonQuery(string sp, SqlParamStruct[] pars)
        {
            // The row count is dropped, so true comes back whenever no exception is thrown;
            // failures arrive as exceptions, not as false.
            NonQuery(MakeCommand(sp, CommandType.StoredProcedure, pars));
            return true;
        }//end of sp_ExecuteSqlNonQuery

        public DataTable sp_ExecuteSqlScalar(string sp, SqlParamStruct[] pars)
        {
            return tbl_ExecuteSqlScalar(sp, pars);
        }//end of sp_ExecuteSqlScalar

        public object sp_ExecuteSqlScalar(string sp, SqlParamStruct[] pars, bool scalar)
        {
            return Scalar(MakeCommand(sp, CommandType.StoredProcedure, pars));
        }//end of sp_ExecuteSqlScalar

        public DataTable tbl_ExecuteSqlScalar(string sp)
        {
            return tbl_ExecuteSqlScalar(sp, null);
        }//end of tbl_ExecuteSqlScalar

        public DataTable tbl_ExecuteSqlScalar(string sp, SqlParamStruct[] pars)
        {
            return Fill(MakeCommand(sp, CommandType.StoredProcedure, pars));
        }//end of tbl_ExecuteSqlScalar

        #endregion //Stored procedures
    }
}

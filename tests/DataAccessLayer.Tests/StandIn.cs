using System;
using System.Configuration;
using System.Data.SqlClient;
using System.Diagnostics;
using System.IO;
using System.Net.Sockets;
using System.Threading;

namespace DataAccessLayer.Tests
{
    /// <summary>
    /// Starts the SQL Server stand-in (stubs/SqlServer, built beside the tests) on a new data folder with School.sql,
    /// on the loopback port of the School connection string in App.config
    /// </summary>
    public class StandIn : IDisposable
    {
        private readonly Process server;
        private readonly string connectionString = ConfigurationManager.ConnectionStrings["School"].ConnectionString;

        public StandIn()
        {
            // Five levels up from the test output folder to the repository root.
            string root = Path.GetFullPath(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "../../../../.."));
            // DataSource must be "host,port". Without a comma, index 1 throws.
            string port = new SqlConnectionStringBuilder(connectionString).DataSource.Split(',')[1];
            // A new data folder for each fixture, so runs never share a database.
            string data = Path.Combine(Path.GetTempPath(), "school-tests-" + Guid.NewGuid().ToString("N"));
            server = Process.Start(new ProcessStartInfo("dotnet",
                "\"" + Path.Combine(root, "stubs/SqlServer/bin/Debug/net10.0/SqlServer.dll") + "\" " + port + " \"" + data + "\" School \""
                + Path.Combine(root, "src/EOS_Final/Database/School.sql") + "\"") { UseShellExecute = false });
            // Polls every 100 ms, up to 301 tries (about 30 seconds). It gives up early if the
            // server process has exited.
            for (int i = 0; ; i++)
                try
                {
                    // The connection is closed at once. It only proves the port is listening.
                    using (new TcpClient("127.0.0.1", int.Parse(port))) return;
                }
                catch (SocketException)
                {
                    if (i == 300 || server.HasExited) throw;
                    Thread.Sleep(100);
                }
        }

        /// <summary>Runs SQL that no job writes (cities, branches, method codes, translations)</summary>
        public void Execute(string sql)
        {
            // Every statement in the batch runs, and the scalar result is discarded.
            Scalar(sql);
        }

        public object Scalar(string sql)
        {
            using (SqlConnection connection = new SqlConnection(connectionString))
            {
                connection.Open();
                // First column of the first row, or null when no rows come back.
                return new SqlCommand(sql, connection).ExecuteScalar();
            }
        }

        public void Dispose()
        {
            // Drops pooled connections before the server process is killed.
            SqlConnection.ClearAllPools();
            server.Kill();
        }
    }
}

/*
 * Runs the database custom actions against a live MySQL server. Each test instance works in its
 * own randomly named database, which Dispose drops afterwards. Query opens a new connection for
 * every call, binds @db to that name and returns the first column of the first row. The tests
 * deploy the exporter's MySQL scripts and check the results. They also check the existence test,
 * the SQL Server path when the server can't be reached, and the failure count from a refused
 * connection.
 */
using System;
using Microsoft.Deployment.WindowsInstaller;
using MySql.Data.MySqlClient;
using Xunit;

namespace AICustomAction.Tests
{
    /// <summary>
    /// Needs a MySQL or MariaDB server: PRIREDOR_TEST_MYSQL holds the connection string of a user
    /// that may create databases (.ci/run makes it).
    /// </summary>
    public class DatabaseActionsTests : CustomActionTest
    {
        /// <summary>
        /// Used only when the environment variable is unset.
        /// </summary>
        private static readonly string Server = Environment.GetEnvironmentVariable("PRIREDOR_TEST_MYSQL")
            ?? "server=127.0.0.1;port=3306;uid=priredor;pwd=priredor;";
        private const string Scripts = @"C:\Program Files\LanvoLix\3CX Exporter\Scripts";
        /// <summary>
        /// "exporter_" plus the first 8 hex digits of a Guid, e.g. exporter_3f9a0c1d, so concurrent
        /// runs on one server don't clash.
        /// </summary>
        private readonly string database = "exporter_" + Guid.NewGuid().ToString("N").Substring(0, 8);

        public override void Dispose()
        {
            // Dropped before base.Dispose. IF EXISTS keeps tests that never created the database
            // from failing here.
            Query("DROP DATABASE IF EXISTS `" + database + "`");
            base.Dispose();
        }

        private object Query(string sql, string connectionString = null)
        {
            using (var connection = new MySqlConnection(connectionString ?? Server))
            using (var command = new MySqlCommand(sql, connection))
            {
                // @db is bound on every query, whether or not the SQL uses it.
                command.Parameters.AddWithValue("@db", database);
                connection.Open();
                // Returns the first column of the first row, so COUNT(*) comes back as a long,
                // hence 0L below.
                return command.ExecuteScalar();
            }
        }

        [Fact]
        public void DeployDatabaseForExporter_MySqlCreatesDatabaseAndRunsHelperProcedure()
        {
            // Write makes the whole backslash string one folder in the current folder and puts the
            // script inside it.
            Write(Scripts + "/mysql.3CXExporter.sql", "CREATE DATABASE IF NOT EXISTS `3CX Exporter`;");
            Write(Scripts + "/mysql.cdr.sql", "CREATE TABLE cdr (note VARCHAR(20));\n"
                + "CREATE PROCEDURE sp_cdr() BEGIN INSERT INTO cdr (note) VALUES ('filled'); END;");
            // Server already ends with ';', so appending "database=...;" keeps the connection
            // string well formed.
            string connectionString = Server + "database=" + database + ";";

            var result = CustomActions.DeployDatabaseForExporter(NewSession("DBTYPE", "MySQL", "MYSQLDATABASE", database,
                "FINALCONNECTIONSTRING", connectionString));

            Assert.Equal(ActionResult.Success, result);
            Assert.True(CustomActions.IfDatabaseExists("mysql", connectionString, database));
            Assert.Equal("filled", Query("SELECT note FROM cdr", connectionString));
            // Zero routines left in the test database after deployment, while the cdr row shows
            // sp_cdr did run, so the procedure is removed after use.
            Assert.Equal(0L, Query("SELECT COUNT(*) FROM INFORMATION_SCHEMA.ROUTINES WHERE ROUTINE_SCHEMA = @db"));
        }

        [Fact]
        public void IfDatabaseExists_FalseForMissingDatabase()
        {
            Assert.False(CustomActions.IfDatabaseExists("mysql", Server, database));
        }

        [Fact]
        public void DeployDatabaseForExporter_SqlServerUnreachableStillSucceedsWithPcName()
        {
            Write(Scripts + "/sql.3CXExporter.sql", "CREATE DATABASE [3CX Exporter]");
            // Port 1 with a 2-second timeout makes the connection fail fast. The action is still
            // expected to return Success and set PCNAME to the machine name.
            var session = NewSession("DBTYPE", "sql", "DATABASE_PROP", database,
                "FINALCONNECTIONSTRING", "Data Source=127.0.0.1,1;Initial Catalog=" + database + ";User ID=sa;Password=x;Connect Timeout=2");

            Assert.Equal(ActionResult.Success, CustomActions.DeployDatabaseForExporter(session));
            Assert.Equal(Environment.MachineName, session["PCNAME"]);
        }

        [Fact]
        public void CreateSQLObjs_CountsFailedConnection()
        {
            // Port 1 refuses the connection, and the expected count of 1 is that one failed
            // connection.
            Assert.Equal(1, CustomActions.CreateSQLObjs("SELECT 1", "mysql.x.sql", "server=127.0.0.1;port=1;uid=a;pwd=b;", new Session(), "mysql"));
        }
    }
}

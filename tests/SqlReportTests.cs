/*
 * Seeds six tables directly over a MySqlConnector connection, then runs PrxSysInfoNet's SQL report
 * against the SQL Server endpoint and compares every captured line with the expected text. Both
 * tests share the ConnectionInformation header, which the report prints before it tries to
 * connect. The first test empties and refills the tables, so its expected rows depend on nothing
 * left from earlier runs. The second test uses a wrong password and checks only the header, the
 * login error and the absence of any section heading.
 */
using System;
using System.Linq;
using MySqlConnector;
using Proxy.Utility.PrxSysInfoNetLib;
using Xunit;

namespace Tests
{
    /// <summary>
    /// The SQL report through the SQL Server stand-in (stubs/SqlServer/start.sh), which hands the SQL to MariaDB.
    /// </summary>
    public class SqlReportTests
    {
        /// <summary>
        /// Host and port are joined by a comma, as SQL Server clients expect; only the report
        /// connects here, while seeding goes to localhost directly.
        /// </summary>
        private const string Server = "127.0.0.1,14330";
        private const string Database = "RemoteControlGatewayDb";
        private const string User = "prxreport";
        private const string Password = "Report-Pass-1";

        private static readonly string[] ConnectionInformation =
        {
            "--- Select Database Tables ---",
            "[Connection Information]",
            "  Server: " + Server,
            "  Database: " + Database,
            "  Authentication: SQL",
            "  Username: " + User,
            "  Password: **********",
        };

        private static object Execute(MySqlConnection db, string sql, params object[] values)
        {
            using (MySqlCommand command = new MySqlCommand(sql, db))
            {
                for (int i = 0; i < values.Length; ++i)
                {
                    command.Parameters.AddWithValue("@p" + i, values[i]);
                }
                return command.ExecuteScalar();
            }
        }

        [Fact]
        public void SqlReportListsEachTableThroughTheStandIn()
        {
            string version;
            // Connects to the database itself on the default port, not through the SQL Server
            // endpoint.
            using (MySqlConnection db = new MySqlConnection(new MySqlConnectionStringBuilder { Server = "localhost", UserID = User, Password = Password, Database = Database }.ConnectionString))
            {
                db.Open();
                // PrxGatewaySetting is emptied and not refilled, so the report must print its
                // heading with nothing under it.
                foreach (string table in new[] { "PrxComponent", "PrxGateway", "PrxConfiguration", "PrxPIMSetting", "PrxGatewaySetting", "PrxGatewayProtStatus" })
                {
                    Execute(db, "delete from " + table);
                }
                // The null RunAs column must appear as "RunAs:" with nothing after the colon.
                Execute(db, "insert into PrxComponent values (@p0, @p1, @p2, @p3, @p4, @p5, @p6)", 1, 2, "GW01", null, "10.2.0", new DateTime(2026, 8, 1, 10, 30, 0), "admin");
                Execute(db, "insert into PrxGateway values (@p0)", "5d1c7a8e-2b44-4f1a-9c33-7e0b2a6f4d10");
                Execute(db, "insert into PrxConfiguration values (@p0, @p1), (@p2, @p3)", "LogLevel", "3", "Region", "EU");
                // The expected lines list only UseAzureAD, so the report must leave the ApiSecret
                // row out.
                Execute(db, "insert into PrxPIMSetting values (@p0, @p1), (@p2, @p3)", "UseAzureAD", "false", "ApiSecret", "hidden");
                Execute(db, "insert into PrxGatewayProtStatus values (@p0, @p1, @p2, @p3, @p4, @p5, @p6)", "RDP", 3389, 3389, "10.0.0.5", "gw01.example.test", "0.0.0.0:3389", 1);
                // Read over the same connection, so the expected version line matches whatever the
                // server returns instead of a fixed string.
                version = (string)Execute(db, "select @@version");
            }

            // Type 1 must produce the "Authentication: SQL" line in the header.
            string[] lines = ReportTests.Report(report => new PrxSysInfoNet().DoSQLReporting(report, Server, Database, 1, User, Password));

            // Tables come in a fixed order; PrxComponent and PrxGatewayProtStatus print each row
            // as a "Row:" block, while the other tables print name: value pairs.
            Assert.Equal(ConnectionInformation.Concat(new[]
            {
                "[SQL @@VERSION]",
                "  Version: " + version,
                "[PrxComponent]",
                "  Row:",
                "    ComponentId: 1",
                "    ComponentType: 2",
                "    ServerName: GW01",
                "    RunAs:",
                "    ComponentVersion: 10.2.0",
                "    InstallDate: 08/01/2026 10:30:00",
                "    InstalledBy: admin",
                "[PrxGateway]",
                "  GatewayId: 5d1c7a8e-2b44-4f1a-9c33-7e0b2a6f4d10",
                "[PrxConfiguration]",
                "  LogLevel: 3",
                "  Region: EU",
                "[PrxPIMSetting]",
                "  UseAzureAD: false",
                "[PrxGatewaySetting]",
                "[PrxGatewayProtStatus]",
                "  Row:",
                "    ProtocolName: RDP",
                "    ActualPort: 3389",
                "    StartupPort: 3389",
                "    PrimaryAddress: 10.0.0.5",
                "    FullAddress: gw01.example.test",
                "    ListenerAddressBindings: 0.0.0.0:3389",
                "    ProtocolStatus: 1",
            }), lines);
        }

        [Fact]
        public void WrongPasswordReportsTheLoginErrorAndNoTables()
        {
            // Any non-zero type signs in with SQL authentication, and is labelled so.
            string[] lines = ReportTests.Report(report => new PrxSysInfoNet().DoSQLReporting(report, Server, Database, -1, User, "wrong"));

            // The header still matches after a failed login because it is written before
            // connecting.
            Assert.Equal(ConnectionInformation, lines.Take(ConnectionInformation.Length));
            // StartsWith allows the exception message to run on past the login text.
            Assert.StartsWith("  Connection Status: Exception occurred: Login failed for user 'prxreport'.", lines[ConnectionInformation.Length]);
            // No line starting with "[" means neither the @@VERSION section nor any table section
            // follows a failed login.
            Assert.DoesNotContain(lines.Skip(ConnectionInformation.Length), line => line.StartsWith("["));
        }
    }
}

/*
 * Tests SMOUtility end to end against the StandIn process, which is started once for the test
 * class and shared by every test. Each test connects its own utility to that port and collects all
 * OnInfo messages in info, so a test can check which errors were reported or that none were.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using Xunit;

namespace SQLScriptGen2
{
    // Runs the stand-in for SQL Server, stubs/sqlserver.py, on stubs/data and a free port.
    public class StandIn : IDisposable
    {
        public readonly int Port;
        private readonly Process process;

        public StandIn()
        {
            // Port 0 makes the OS choose a free port; the listener is stopped so the Python
            // process can bind it.
            TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            Port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            // Climbs four directories up from the build output to find stubs.
            string stubs = AppContext.BaseDirectory + "../../../../stubs/";
            process = Process.Start("python3", new string[] { stubs + "sqlserver.py", stubs + "data", Port.ToString() });
            // Polls up to 100 times, 100 ms apart, until the port accepts a connection; after that
            // the constructor returns anyway.
            for (int i = 0; i < 100; i++)
            {
                try { new TcpClient("127.0.0.1", Port).Dispose(); return; }
                catch (SocketException) { System.Threading.Thread.Sleep(100); }
            }
        }
        public void Dispose()
        {
            process.Kill();
        }
    }

    public class SMOUtilityTests : IClassFixture<StandIn>
    {
        /// <summary>
        /// xUnit builds a new instance for each test, so this utility and info list are never
        /// shared between tests.
        /// </summary>
        private readonly SMOUtility utility = new SMOUtility();
        private readonly List<string> info = new List<string>();

        public SMOUtilityTests(StandIn server)
        {
            utility.OnInfo += info.Add;
            utility.Connect("localhost," + server.Port, "sa", "any");
        }

        [Fact]
        public void ListsTheDatabases()
        {
            Assert.Equal(new[] { "Inventory", "Sales" }, utility.GetDatabaseNames());
        }

        [Fact]
        public void ScriptsTheDropThenTheCreate()
        {
            AssertDropThenCreate(utility.GenerateStoredProcedureScript("Sales", "GetOrders"));
        }

        [Fact]
        public void WritesTheScriptIntoTheFolder()
        {
            string folder = Directory.CreateTempSubdirectory().FullName;
            utility.GenerateStoredProcedureScript("Sales", "GetOrders", folder);
            AssertDropThenCreate(File.ReadAllText(Path.Combine(folder, "GetOrders.sql")));
        }

        [Fact]
        public void SearchesTheTextOrTheName()
        {
            Assert.Equal(new[] { "GetCustomers", "GetOrders" },
                utility.SearchStoredProcedures("Sales", "customer", false));
            Assert.Equal(new[] { "GetCustomers" }, utility.SearchStoredProcedures("Sales", "Cust", true));
        }

        [Fact]
        public void ReportsErrorsThroughOnInfo()
        {
            // An unknown procedure yields an empty script and exactly one message.
            Assert.Equal("", utility.GenerateStoredProcedureScript("Sales", "x"));
            Assert.Equal(new[] { "Stored Procedure 'x' does not exist." }, info);
            // Port 1 is not expected to accept connections, so the failure adds a second message,
            // info[1].
            utility.Connect("localhost,1", "sa", "any");
            Assert.Empty(utility.GetDatabaseNames());
            Assert.Contains("Failed to connect", info[1]);
        }

        private void AssertDropThenCreate(string script)
        {
            int drop = script.IndexOf("DROP PROCEDURE IF EXISTS [dbo].[GetOrders]");
            // If CREATE is missing, IndexOf gives -1 and the range check fails, as it does when
            // DROP is missing or comes after CREATE.
            Assert.InRange(drop, 0, script.IndexOf("CREATE PROCEDURE dbo.GetOrders"));
            Assert.Empty(info);
        }
    }
}

/*
 * Wraps one SMO server connection to list SQL Server instances and databases, search stored
 * procedures and script them as a drop followed by a create. Instance methods work through the
 * server object that Connect stores, so Connect has to succeed first. Failures are caught and sent
 * as message text to OnInfo subscribers through FireInfo instead of being thrown, so callers get
 * empty or partial results. Each procedure is scripted twice with different option sets, the two
 * passes sharing one output file when a folder is given.
 */
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Text;
using Microsoft.SqlServer.Management.Common;
using Microsoft.SqlServer.Management.Smo;
using Microsoft.SqlServer.Management.Sdk.Sfc;
using System.Data;
using System.Collections.ObjectModel;

namespace SQLScriptGen2
{
    public class SMOUtility
    {
        private bool isConnected = false;

        public delegate void delegateSendText(string info);
        private delegateSendText _delegateWriteInfo;
        /// <summary>
        /// Custom accessors keep subscribers in the private delegate that FireInfo invokes.
        /// </summary>
        public event delegateSendText OnInfo
        {
            add { _delegateWriteInfo += value; }
            remove { _delegateWriteInfo -= value; }
        }

        private Server myServer;

        public bool Connect(string serverName)
        {
            return Connect(serverName, null, null);
        }
        public bool Connect(string serverName, string userName, string password)
        {
            // A repeat call disconnects the previous server before building a new connection.
            if (isConnected)
                Disconnect();
            try
            {
                ServerConnection cnn = null;
                // A null or empty user name selects the single-argument ServerConnection, which
                // uses Windows authentication.
                if (!String.IsNullOrEmpty(userName))
                    cnn = new ServerConnection(serverName, userName, password);
                else
                    cnn = new ServerConnection(serverName);
                // The flag records only that the objects were built; SMO opens the connection when
                // first needed, so a bad server or login usually appears as an OnInfo message from
                // a later call.
                myServer = new Server(cnn);
                isConnected = true;
            }
            catch (Exception ex)
            {
                FireInfo( ex.Message);
            }
            return isConnected;
        }
        public bool IsConnected
        {
            get
            {
                return isConnected;
            }
        }
        private void Disconnect()
        {
            try { myServer.ConnectionContext.Disconnect(); }
            catch (Exception ex)
            {
                FireInfo(ex.Message);
            }
        }

        public static Collection<string> GetServers()
        {
            Collection<string> servers = new Collection<string>();
            // Static and independent of any connection; it reads the Name column of each row from
            // SMO's network enumeration.
            DataTable dt = SmoApplication.EnumAvailableSqlServers();
            foreach (DataRowView row in dt.DefaultView)
            {
                servers.Add(row["Name"].ToString());
            }
            return servers;
        }
        public Collection<string> GetDatabaseNames()
        {
            Collection<string> dbs = new Collection<string>();
            try
            {
                // An exception stops the loop, but names gathered before it are still returned.
                foreach (Database db in myServer.Databases)
                    dbs.Add(db.Name);
            }
            catch (Exception ex)
            {
                FireInfo(ex.Message);
            }
            return dbs;
        }
        public string GenerateStoredProcedureScript(string dbName, 
            string spName)
        {
            return GenerateStoredProcedureScript(dbName, spName, null);
        }
        public string GenerateStoredProcedureScript(string dbName, 
            string spName, string outputFolder)
        {
            StringBuilder sb = new StringBuilder();

            try
            {
                // The drop pass runs first so the file and string hold the drop script ahead of
                // the create script.
                ScriptingOptions options = 
                    CreateScriptOptions(spName, outputFolder, true);
                sb.Append(GetScript(dbName, spName, options));
                sb.Append("\r\n");
                options = CreateScriptOptions(spName, outputFolder, false);
                sb.Append(GetScript(dbName, spName, options));
                sb.Append("\r\n\r\n");
            }
            catch (Exception ex)
            {
                FireInfo(ex.Message);
            }
            return sb.ToString();
        }
        public List<string> SearchStoredProcedures(string dbName, string searchText, bool inNameOnly)
        {
            List<string> ret = new List<string>();
            try
            {
                // SMO returns the URNs of matching procedures; inNameOnly then keeps only those
                // whose own name contains the text.
                UrnCollection urns = 
                    myServer.Databases[dbName].EnumMatchingSPs(searchText, false);
                foreach (Urn urn in urns)
                {
                    if (inNameOnly)
                    {
                        // IndexOf here is case-sensitive, so searching "Get" keeps "usp_GetOrders"
                        // but drops "usp_getorders".
                        if (urn.GetAttribute("Name").IndexOf(searchText) >= 0) 
                            ret.Add(urn.GetAttribute("Name"));
                    }
                    else
                        ret.Add(urn.GetAttribute("Name"));
                }
            }
            catch (Exception ex)
            {
                FireInfo(ex.Message);
            }
            // Sorting also runs after a caught error, so a partial list still comes back in order.
            ret.Sort();
            return ret;
        }
        //private methods
        private string GetScript(string dbName, string spName, 
            ScriptingOptions options)
        {
            Database db = myServer.Databases[dbName];
            StoredProcedure sp = db.StoredProcedures[spName];
            // The caller's catch turns this into an OnInfo message, and
            // GenerateStoredProcedureScript returns whatever it appended before the failure.
            if (sp == null)
                throw new Exception(string.Format(
                    "Stored Procedure '{0}' does not exist.", spName));
            StringBuilder script = new StringBuilder();
            StringCollection lines = sp.Script(options);
            foreach (string line in lines)
                script.AppendLine(line);

            return script.ToString();
        }
        private ScriptingOptions CreateScriptOptions(string spName, 
            string outputFolder, bool scriptDrop)
        {
            ScriptingOptions options = new ScriptingOptions();
            if (!String.IsNullOrEmpty(outputFolder))
            {
                // For example, folder "out" and procedure "GetOrders" give "out\GetOrders.sql".
                options.FileName =
                      System.IO.Path.Combine(outputFolder, spName + ".sql");
            }
            options.Default = true;
            options.IncludeHeaders = scriptDrop;
            options.IncludeIfNotExists = scriptDrop;
            options.ScriptDrops = scriptDrop;
            // The drop pass overwrites the file and the create pass appends, so calling them in
            // the other order would lose the create script.
            options.AppendToFile = (!scriptDrop);
            return options;
        }
        private void FireInfo(string message)
        {
            // The check skips the call when nobody has subscribed.
            if (_delegateWriteInfo != null)
            {
                _delegateWriteInfo(message);
            }
        }
    }
}

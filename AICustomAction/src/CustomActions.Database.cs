/*
 * Installer custom actions for three jobs: finding the phone system's install paths and writing
 * them into a pending relay settings file, building a database from script files for SQL Server or
 * MySQL, and deleting per-user application shortcuts. DeployDatabaseForExporter drives the
 * database work. It picks a script prefix from the DBTYPE property, then hands each script to
 * RunScript or RunScriptMySQL, which substitute tokens and pass the text to CreateSQLObjs for a
 * single ExecuteNonQuery. Database failures are counted and logged, not thrown. The path and
 * database actions return Success on every path, so they never halt the install.
 */
using Microsoft.Deployment.WindowsInstaller;
using Microsoft.Win32;
using Newtonsoft.Json;
using System;
using System.IO;
using System.Collections.Generic;
using System.Data.SqlClient;
using System.Diagnostics;
using System.Linq;
using System.Security.Cryptography;
using MySql.Data.MySqlClient;
using System.Data.OleDb;
using System.Data;
using System.Data.Common;
using System.Windows.Forms;


namespace AICustomAction 
{
	public partial class CustomActions
    {
        /// <summary>
        /// Reads the install folder from the 32-bit registry view under HKLM, or falls back to
        /// fixed defaults. It derives the nginx config and ini file paths from that folder, tries
        /// the common application data folder when the ini file is not found, and then writes all
        /// three values into the pending settings file.
        /// </summary>
        [CustomAction]
        public static ActionResult Get3CXPathsAndUpdateJsonNew(Session session)
        {
            try
            {
                session.Log("Get3CXPathsAndUpdateJsonNew(): Started ");
                string cxAppPath = string.Empty;
                string nginxConfPath = string.Empty;
                string psIniFilePath = string.Empty;
                // A missing key leaves cxAppPath empty. The "as string" cast turns a value of
                // another registry type into null. Both cases fall through to the defaults below.
                using (RegistryKey key = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\WOW6432Node\3CX\PhoneSystem"))
                {
                    if (key != null)
                    {
                        cxAppPath = key.GetValue("AppPath") as string;
                    }
                }
                session.Log("Get3CXPathsAndUpdateJsonNew(): Got the 3CXPath from registry: " + cxAppPath);
                if (string.IsNullOrEmpty(cxAppPath))
                {
                    // The defaults use forward slashes, matching the separator style the registry
                    // branch produces after its Replace calls.
                    nginxConfPath = "C:/Program Files/3CX Phone System/Bin/nginx/conf/nginx.conf";
                    psIniFilePath = "C:/Program Files/3CX Phone System/Bin/3CXPhoneSystem.ini";
                    cxAppPath = "C:/Program Files/3CX Phone System";
                    session.Log("Get3CXPathsAndUpdateJsonNew(): Not able to got the path from registry so manually assigned paths are: CXAppPath - " + cxAppPath + ", PSIniFilePath - " + psIniFilePath + ", NginxConfPath - " + nginxConfPath);

                }
                else
                {
                    // Path.Combine joins with a backslash, and Replace then turns every separator
                    // into "/". For example, AppPath "D:\PBX" gives
                    // "D:/PBX/Bin/nginx/conf/nginx.conf". cxAppPath itself is stored as read, with
                    // its original separators.
                    nginxConfPath = Path.Combine(cxAppPath, "Bin/nginx/conf/nginx.conf").Replace("\\", "/");
                    psIniFilePath = Path.Combine(cxAppPath, "Bin/3CXPhoneSystem.ini").Replace("\\", "/");
                    session.Log("Get3CXPathsAndUpdateJsonNew(): Got the path from registry so assigned paths are: CXAppPath - " + cxAppPath + ", PSIniFilePath - " + psIniFilePath + ", NginxConfPath - " + nginxConfPath);
                }
                // Only the ini path gets this second lookup. The nginx path is never checked for
                // existence. The new ini path is taken whether or not a file exists there.
                if (!File.Exists(psIniFilePath))
                {
                    session.Log("Get3CXPathsAndUpdateJsonNew(): psIniFilePath does not exist. So trying to check in the AppData folder");
                    string commonAppPath = System.Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData);
                    if (commonAppPath != null)
                    {
                        psIniFilePath = Path.Combine(commonAppPath, "3CX/Bin/3CXPhoneSystem.ini").Replace("\\", "/");
                        session.Log("Get3CXPathsAndUpdateJsonNew(): psIniFilePath - " + psIniFilePath);
                    }
                }
                session.Log("Get3CXPathsAndUpdateJsonNew(): Updating the 3CX paths in the appsettings.json.new file");
                // The settings file location is fixed. It does not depend on which install folder
                // was found above.
                var jsonPath = @"C:\Program Files\LanvoLix\3CX LanvoLix Relay\appsettings.json.new";
                // The file is rewritten only when it exists and the APPSETTINGSFILEEXISTS
                // property, set by GetRelaySettings, is exactly "true". Otherwise the paths are
                // worked out but never saved.
                if (File.Exists(jsonPath)
                    && session["APPSETTINGSFILEEXISTS"] == "true")
                {
                    session.Log("Get3CXPathsAndUpdateJsonNew(): Appsetting is updating");
                    // The file is read as dynamic JSON and indexed by key. If the top-level object
                    // that holds CXAppPath is missing, indexing into null throws. The outer catch
                    // then logs the error and the file is left unwritten.
                    dynamic obj = JsonConvert.DeserializeObject(File.ReadAllText(jsonPath));
                    obj["3CX"]["CXAppPath"] = cxAppPath;
                    obj["3CX"]["PSIniFilePath"] = psIniFilePath;
                    obj["3CX"]["NginxConfPath"] = nginxConfPath;
                    // The whole document is serialized again with indentation, so the file's
                    // original layout is not kept.
                    string output = JsonConvert.SerializeObject(obj, Formatting.Indented);
                    session.Log("Get3CXPathsAndUpdateJsonNew(): output:" + output);
                    File.WriteAllText(jsonPath, output);
                    return ActionResult.Success;
                }
                return ActionResult.Success;
            }
            catch (Exception exp)
            {
                // Errors are only logged. The action still returns Success below, so the install
                // goes on with the settings file unchanged.
                session.Log("Get3CXPathsAndUpdateJsonNew(): Error: " + exp.Message);
            }
            return ActionResult.Success;
        }
        /// <summary>
        /// Builds the database in a fixed order. First the create script runs against master. For
        /// SQL Server with integrated security, a logins script follows. Then each per-object
        /// script in the list below runs, and finally, again only for integrated security, a users
        /// script. Every script comes from one folder and is named by a "sql." or "mysql." prefix.
        /// A DBTYPE other than these two leaves the prefix empty and runs nothing.
        /// </summary>
        [CustomAction]
        public static ActionResult DeployDatabaseForExporter(Session session)
        {
            string ScriptFilename = string.Empty;
            string ScriptPath = string.Empty;
            string DatabaseName = string.Empty;
            int intError = 0;
            try
            {
                // Throws when DBTYPE is unset. The outer catch logs that, and the action still
                // returns Success.
                string sqlType = session["DBTYPE"].ToLower();
                session.Log("DeployDatabaseForExporter():session[\"DBTYPE\"].ToLower() : " + sqlType);
                if (sqlType == "sql")
                {
                    // Combining the folder with "sql." gives a file-name prefix, not a subfolder.
                    // For example, the item "cdr" becomes "...\Scripts\sql.cdr.sql".
                    ScriptPath = System.IO.Path.Combine(@"C:\Program Files\LanvoLix\3CX Exporter\Scripts", "sql.");
                }
                else if (sqlType == "mysql")
                {
                    ScriptPath = System.IO.Path.Combine(@"C:\Program Files\LanvoLix\3CX Exporter\Scripts", "mysql.");
                }
                if (sqlType == "sql")
                {
                    // SQL Server takes its database name from DATABASE_PROP and MySQL from
                    // MYSQLDATABASE. Both are substituted for the "3CX Exporter" token in the
                    // scripts.
                    DatabaseName = session["DATABASE_PROP"];
                }
                else if (sqlType == "mysql")
                {
                    DatabaseName = session["MYSQLDATABASE"];
                }
                session.Log(string.Format("DeployDatabaseForExporter():scriptsPath :{0},databaseName: {1} ", ScriptPath, DatabaseName));
                if (sqlType == "sql")
                {
                    ScriptFilename = ScriptPath + "3CXExporter.sql";
                    // Called before the create script runs. Its return value is not used.
                    CustomAction1(session);
                    if (System.IO.File.Exists(ScriptFilename))
                    {
                        // The database is created while connected to master, so the catalog in
                        // the connection string is set to "master".
                        intError += RunScript(ScriptFilename, DatabaseName, session["PCNAME"], new SqlConnectionStringBuilder(session["FINALCONNECTIONSTRING"]) { InitialCatalog = "master" }.ConnectionString, session);
                    }
                }
                else if (sqlType == "mysql")
                {
                    ScriptFilename = ScriptPath + "3CXExporter.sql";
                    if (System.IO.File.Exists(ScriptFilename))
                    {
                        // The database= entry is removed so the first MySQL script can connect
                        // before the schema exists. Only the exact lowercase "database=" text
                        // followed by MYSQLDATABASE is matched.
                        intError += RunScriptMySQL(ScriptFilename, DatabaseName, session["FINALCONNECTIONSTRING"].Replace("database=" + session["MYSQLDATABASE"], ""), session);
                    }
                }
                // If the create script reports any error, every later script is skipped. The
                // action still returns Success, so the installer does not stop.
                if (intError != 0)
                {
                    session.Log(string.Format("DeployDatabaseForExporter(): Databsae creation failed.sqlerror count:{0}, tpsth: {1}", intError, ScriptFilename));
                    return ActionResult.Success;
                }
                if (sqlType == "sql")
                {
                    SqlConnectionStringBuilder sb = new SqlConnectionStringBuilder(session["FINALCONNECTIONSTRING"]);
                    if (sb.IntegratedSecurity)//logins are required only if sql is windows auth
                    {
                        ScriptFilename = ScriptPath + "sql_logins.sql";
                        if (System.IO.File.Exists(ScriptFilename))
                        {
                            intError += RunScript(ScriptFilename, DatabaseName, session["PCNAME"], session["FINALCONNECTIONSTRING"], session);
                        }
                        // Login script errors are only logged. The object scripts below still run,
                        // and the count is not checked again.
                        if (intError > 0)
                        {
                            session.Log(string.Format("DeployDatabaseForExporter(): sqlerror count:{0}, tpsth: {1}", intError, ScriptFilename));
                        }
                    }
                }
                // Scripts run in this list order, so an object that depends on another must appear
                // after it. One list serves both database types. Any name without a matching file
                // in the prefixed folder is skipped without a log entry.
                foreach (var item in new List<string>(){
                    "callcent_ag_dropped_calls",
                    "callcent_ag_queuestatus",
                    "callcent_queuecalls",
                    "chat_history_mess",
                    "chat_dest2chat_mess",
                    "queue",
                    "queue2dn",
                    "extension",
                    "users",
                    "grp",
                    "dngrp",
                    "dn",
                    "cl_calls",
                    "cl_participants",
                    "cl_party_info",
                    "cl_segments",
                    "myphone_callhistory_v14",
                    "chat_message",
                    "chat_participant",
                    "cdr",
                    "extensionV16",
                    "queueV16",
                    "voicemail",
                    "grpV18sp4",
                    "chat_conversation",
                    "chat_conversation_member",
                    "chat_results",
                    "cdrbilling",
                    "cdrcrmcontact",
                    "cdroutput",
                    "cdrrecordings",
                    "ExporterTables",
                    "settings",
                    "holiday",
                    "calendar",
                    "calendarhours",
                    "calldetails",
                    "callhistory3",
                    "recordings",
                    "role_preferences",
                    "recording_participant",
                    "s_voicemail",
                    "user_status",
                    "ExporterFunctions",
                    "ExporterStroredProcedures",
                    "ExporterViews",
                    "WallboardFunctions",
                    "WallboardStoredProcedures",
                    "WallboardViews"
                  })
                {
                    // For example, ScriptPath "...\Scripts\mysql." with the item "dn" gives
                    // "...\Scripts\mysql.dn.sql".
                    ScriptFilename = string.Format("{0}{1}.sql", ScriptPath, item);
                    if (System.IO.File.Exists(ScriptFilename))
                    {
                        if (sqlType == "sql")
                        {
                            // From here on, scripts run with FINALCONNECTIONSTRING as given, so
                            // they act on the target catalog rather than master.
                            intError += RunScript(ScriptFilename, DatabaseName, session["PCNAME"], session["FINALCONNECTIONSTRING"], session);
                        }
                        else if (sqlType == "mysql")
                        {
                            // Unlike the create step, the full MySQL connection string is used
                            // here, database entry included, because the schema now exists.
                            intError += RunScriptMySQL(ScriptFilename, DatabaseName, session["FINALCONNECTIONSTRING"], session);
                        }
                    }
                }
                if (sqlType == "sql")
                {
                    SqlConnectionStringBuilder sb = new SqlConnectionStringBuilder(session["FINALCONNECTIONSTRING"]);
                    if (sb.IntegratedSecurity)//users are required only if sql is windows auth
                    {
                        // The users script runs after every object script, so anything it refers
                        // to already exists.
                        ScriptFilename = ScriptPath + "sql_users.sql";
                        if (System.IO.File.Exists(ScriptFilename))
                        {
                            intError += RunScript(ScriptFilename, DatabaseName, session["PCNAME"], session["FINALCONNECTIONSTRING"], session);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // An exception ends the sequence partway through. Each script runs as its own
                // command, so objects that were already created stay in place.
                session.Log(string.Format("DeployDatabaseForExporter(): Exception: {0}", ex.Message));
            }
            return ActionResult.Success;
        }
        /// <summary>
        /// check whether the database exists or not
        /// </summary>
        /// <param name="sqlType"></param>
        /// <param name="connectionString"></param>
        /// <param name="dataBaseName"></param>
        /// <returns></returns>
        public static bool IfDatabaseExists(string sqlType, string connectionString, string dataBaseName)
        {
            // Returns true only when the count query returns a nonzero number. Any exception, such
            // as a failed connection, is swallowed and gives false, as does any sqlType other than
            // "sql" or "mysql". A false result therefore cannot tell a missing database from an
            // unreachable server.
            bool exists = false;
            try
            {
                if (sqlType == "sql")
                {
                    // The target database may not exist yet, so the connection goes through
                    // master.
                    using (SqlConnection connection = new SqlConnection(new SqlConnectionStringBuilder(connectionString) { InitialCatalog = "master" }.ConnectionString))
                    using (SqlCommand command = new SqlCommand("SELECT COUNT(*) FROM MASTER.DBO.SYSDATABASES WHERE NAME = @name", connection))
                    {
                        command.Parameters.AddWithValue("@name", dataBaseName);
                        connection.Open();
                        // ExecuteScalar returns the COUNT(*) value: 0 becomes false and any
                        // positive count becomes true.
                        exists = Convert.ToBoolean(command.ExecuteScalar());
                    }
                }
                else if (sqlType == "mysql")
                {
                    // MySQL has no master schema: the connection string is used as given, and
                    // INFORMATION_SCHEMA lists every schema the user can see.
                    using (MySqlConnection connection = new MySqlConnection(connectionString))
                    using (MySqlCommand command = new MySqlCommand("SELECT COUNT(*) SCHEMA_NAME FROM INFORMATION_SCHEMA.SCHEMATA WHERE SCHEMA_NAME=@name", connection))
                    {
                        command.Parameters.AddWithValue("@name", dataBaseName);
                        connection.Open();
                        exists = Convert.ToBoolean(command.ExecuteScalar());
                    }
                }
            }
            catch (Exception ex)
            {
            }
            return exists;
        }
        /// <summary>
        /// Runs the script file and tokenizes within it
        /// </summary>
        /// <param name="ScriptPath"></param>
        /// <param name="Catalog"></param>
        /// <param name="PCName"></param>
        /// <param name="ConnectionString"></param>
        /// <param name="session"></param>
        /// <param name="UserName"></param>
        /// <returns>int - zero on successfull script run, else non-zero</returns>
        public static int RunScript(string ScriptPath, string Catalog, string PCName, string ConnectionString, Session session, string UserName = "LanvoLix")
        {
            // Returns the error count from CreateSQLObjs, or 1 when the file cannot be read or any
            // other exception occurs before execution. The caller adds this value to its running
            // total.
            int intError = 0;
            string scriptFile = System.IO.Path.GetFileName(ScriptPath);
            string Script = string.Empty;
            try
            {
                // FileInfo is used only for its string form in the log line below.
                System.IO.FileInfo file = new System.IO.FileInfo(ScriptPath);
                Script = System.IO.File.ReadAllText(ScriptPath);
                // Every literal occurrence of these tokens is replaced, in object names and in
                // comments alike. They run in order, so a catalog or PC name that itself contains
                // "windomain", "PCName" or "LanvoLix" is rewritten again by a later replace.
                Script = Script.Replace("3CX Exporter", Catalog);
                // With PCName "PC1", both "windomain" and "PCName" become "PC1". This lets a
                // script use either token in front of a login or user name.
                Script = Script.Replace("windomain", PCName);
                Script = Script.Replace("PCName", PCName);
                Script = Script.Replace("LanvoLix", UserName);
                // The full script text, after substitution, is written to the install log.
                session.Log(string.Format("RunScript(): script: {0},database name:{1},script paath:{2}", Script, Catalog, file));
                intError += CreateSQLObjs(Script, scriptFile, ConnectionString, session, "sql");
                session.Log(string.Format("RunScript(): err: {0}", intError));
            }
            catch (Exception ex)
            {
                session.Log(string.Format("RunScript(): Exception: {0}", ex.Message));
                intError = 1;
            }
            return intError;
        }
        /// <summary>
        /// Runs a MySQL script with only the "3CX Exporter" token replaced. If the file name
        /// matches a known script, it then calls the stored procedure that script is expected to
        /// create, and drops that procedure afterwards. The return value counts only errors from
        /// the script itself and from reading it. Failures in the procedure call or the drop are
        /// logged but not counted.
        /// </summary>
        public static int RunScriptMySQL(string ScriptPath, string Database, string ConnectionString, Session session)
        {
            int intError = 0;
            string scriptFile = System.IO.Path.GetFileName(ScriptPath);
            string Script = string.Empty;
            try
            {
                System.IO.FileInfo file = new System.IO.FileInfo(ScriptPath);
                Script = System.IO.File.ReadAllText(ScriptPath);
                Script = Script.Replace("3CX Exporter", Database);
                session.Log(string.Format("RunScript(): script: {0},database name:{1},script paath:{2}", Script, Database, file));
                intError += CreateSQLObjs(Script, scriptFile, ConnectionString, session, "mysql");
                session.Log(string.Format("RunScript(): err: {0}", intError));
                string ProcedureName = string.Empty;
                // Matching is exact and case-sensitive on the file name alone. The separate if
                // blocks that follow are checked after this chain. When a name matches both, they
                // assign the same procedure again.
                if (scriptFile == "mysql.callcent_ag_dropped_calls.sql")
                {
                    ProcedureName = "sp_callcent_ag_dropped_calls";
                }
                else if (scriptFile == "mysql.callcent_queuecalls.sql")
                {
                    ProcedureName = "sp_callcent_queuecalls";
                }
                else if (scriptFile == "mysql.cdr.sql")
                {
                    ProcedureName = "sp_cdr";
                }
                else if (scriptFile == "mysql.chat_message.sql")
                {
                    ProcedureName = "sp_chat_message";
                }
                else if (scriptFile == "mysql.chat_participant.sql")
                {
                    ProcedureName = "sp_chat_participant";
                }
                else if (scriptFile == "mysql.cl_party_info.sql")
                {
                    ProcedureName = "sp_cl_party_info";
                }
                else if (scriptFile == "mysql.dn.sql")
                {
                    ProcedureName = "sp_dn";
                }
                else if (scriptFile == "mysql.extension.sql")
                {
                    ProcedureName = "sp_extension";
                }
                else if (scriptFile == "mysql.queue2dn.sql")
                {
                    ProcedureName = "sp_queue2dn";
                }
                else if (scriptFile == "mysql.ExporterTables.sql")
                {
                    ProcedureName = "sp_ExporterTables";
                }
                else if (scriptFile == "mysql.myphone_callhistory_v14.sql")
                {
                    ProcedureName = "sp_myphone_callhistory_v14";
                }

                if (scriptFile == "mysql.dngrp.sql")
                {
                    ProcedureName = "sp_dngrp";
                }
                if (scriptFile == "mysql.myphone_callhistory_v14.sql")
                {
                    ProcedureName = "sp_myphone_callhistory_v14";
                }
                if (scriptFile == "mysql.ExporterTables.sql")
                {
                    ProcedureName = "sp_ExporterTables";
                }
                if (scriptFile == "mysql.grp.sql")
                {
                    ProcedureName = "sp_grp";
                }
                if (scriptFile == "mysql.callcent_ag_queuestatus.sql")
                {
                    ProcedureName = "sp_callcent_ag_queuestatus";
                }
                if (scriptFile == "mysql.calldetails.sql")
                {
                    ProcedureName = "sp_calldetails";
                }
                if (scriptFile == "mysql.callhistory3.sql")
                {
                    ProcedureName = "sp_callhistory3";
                }
                if (scriptFile == "mysql.cdroutput.sql")
                {
                    ProcedureName = "sp_cdroutput";
                }
                if (scriptFile == "mysql.cdrrecordings.sql")
                {
                    ProcedureName = "sp_cdrrecordings";
                }
                if (scriptFile == "mysql.chat_conversation.sql")
                {
                    ProcedureName = "sp_chat_conversation";
                }
                if (scriptFile == "mysql.chat_history_mess.sql")
                {
                    ProcedureName = "sp_chat_history_mess";
                }
                // An empty ProcedureName means the script needs no follow-up call, and nothing
                // more runs.
                if (!string.IsNullOrWhiteSpace(ProcedureName))
                {
                    using (MySqlConnection sqlconn = new MySqlConnection(ConnectionString))
                    {
                        using (MySqlCommand cmd = new MySqlCommand(ProcedureName, sqlconn))
                        {
                            // CommandType.StoredProcedure makes the command text a procedure name
                            // that is called, not SQL text to parse.
                            cmd.CommandType = CommandType.StoredProcedure;
                            try
                            {
                                sqlconn.Open();
                                cmd.ExecuteNonQuery();
                            }
                            catch (Exception ex)
                            {
                                session.Log("RunScriptMySQL Execute ProcedureName :" + ProcedureName + " , Error :" + ex.Message);
                            }

                        }
                    }
                    // The drop uses a fresh connection and runs even when the call above failed,
                    // so the procedure is removed either way.
                    using (MySqlConnection sqlconn = new MySqlConnection(ConnectionString))
                    {
                        using (MySqlCommand cmd = new MySqlCommand("DROP PROCEDURE IF EXISTS " + ProcedureName, sqlconn))
                        {
                            try
                            {
                                sqlconn.Open();
                                cmd.ExecuteNonQuery();
                            }
                            catch (Exception ex)
                            {
                                session.Log("RunScriptMySQL DROP ProcedureName :" + ProcedureName + " ,Error :" + ex.Message);
                            }
                        }
                    }
                }




            }
            catch (Exception ex)
            {
                session.Log("RunScriptMySQL  Error :" + ex.Message);
                intError = 1;
            }
            return intError;
        }
        /// <summary>
        /// Database object creation via sql string
        /// </summary>
        /// <param name="sqltext"></param>
        /// <param name="ScriptName"></param>
        /// <param name="connectionString"></param>
        /// <param name="session"></param>
        /// <param name="sqlType"></param>
        /// <returns></returns>
        public static int CreateSQLObjs(string sqltext, string ScriptName, string connectionString, Session session, string sqlType)
        {
            // Sends the whole script as one command on a new connection that is closed when done.
            // With SQL Server the text must be a single batch, because GO is a client-side
            // separator and not T-SQL. The result is 0 on success and positive otherwise. An
            // unknown sqlType leaves the connection null, so Open throws inside the inner try and
            // the result is 1.
            int intError = 0;
            System.Data.Common.DbConnection sqlconn = null;
            System.Data.Common.DbCommand cmd = null;
            try
            {
                if (sqlType == "sql")
                {
                    // Building the connection parses the connection string. If that fails, the
                    // outer catch counts the error.
                    sqlconn = new System.Data.SqlClient.SqlConnection(connectionString);
                    session.Log(string.Format("CreateSQLObjs(): conn:{0}", sqlconn.DataSource));
                    cmd = new System.Data.SqlClient.SqlCommand(sqltext, (System.Data.SqlClient.SqlConnection)sqlconn);
                    session.Log(string.Format("CreateSQLObjs(): cmd:{0},sqlText:{1}", cmd, sqltext));
                }
                else if (sqlType == "mysql")
                {
                    sqlconn = new MySqlConnection(connectionString);
                    session.Log(string.Format("CreateSQLObjs(): conn:{0}", sqlconn.DataSource));
                    cmd = new MySql.Data.MySqlClient.MySqlCommand(sqltext, (MySqlConnection)sqlconn);
                    session.Log(string.Format("CreateSQLObjs(): cmd:{0},sqlText:{1}", cmd, sqltext));
                }
                using (sqlconn)
                {
                    session.Log(string.Format("CreateSQLObjs(): DbConnection:{0}", sqlconn));
                    using (cmd)
                    {
                        session.Log(string.Format("CreateSQLObjs(): DbCommand:{0}", cmd));
                        try
                        {
                            sqlconn.Open();
                            // The affected-row count is only logged. Success is judged by whether
                            // ExecuteNonQuery throws.
                            int intRowCount = cmd.ExecuteNonQuery();
                            session.Log(string.Format("CreateSQLObjs(): rowCount:{0}", intRowCount));
                        }
                        catch (Exception ex)//errors raised by individual scripts are logged and counted, not rethrown
                        {
                            session.Log(string.Format("CreateSQLObjs(): Exception:{0}", ex.Message));
                            intError += 1;
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                session.Log(string.Format("CreateSQLObjs(): Exception:{0}", ex.Message));
                intError += 1;
            }
            return intError;
        }

        /// <summary>
        /// Ends processes with a fixed name so their files are not locked. It then walks every
        /// folder directly under C:\Users, including folders that are not user profiles, and
        /// deletes the application reference shortcut from four places in each. A failure on one
        /// process or one file is logged and skipped. Failure is returned only when the enumeration
        /// itself throws.
        /// </summary>
        [CustomAction]
        public static ActionResult RemoveShortcuts(Session session)
        {
            session.Log("=== Shortcut Cleanup Started ===");

            string folderName = "Emergency Alerter";
            // The shortcut file name is the folder name plus ".appref-ms", and the same name is
            // looked for in all four locations.
            string shortcutName = folderName + ".appref-ms";

            try
            {
                // Kill any running process that may lock shortcut or EXE
                session.Log("Closing running processes...");
                foreach (var proc in Process.GetProcessesByName("EmergencyAlert"))
                {
                    try
                    {
                        session.Log($"Killing process: {proc.ProcessName} (PID={proc.Id})");
                        proc.Kill();
                        // Waits up to 3000 ms for each process to exit. The result is ignored, so
                        // a process still running after the wait does not stop cleanup.
                        proc.WaitForExit(3000);
                    }
                    catch (Exception ex)
                    {
                        session.Log($"Failed to kill process {proc.ProcessName}: {ex.Message}");
                    }
                }

                // Enumerate all user profiles
                session.Log("Scanning user profiles...");
                string usersRoot = @"C:\Users";
                // The profiles root is a fixed path, not read from the environment. If it is
                // absent, the action ends with Success and nothing is deleted.
                if (!Directory.Exists(usersRoot))
                {
                    session.Log("Users folder not found — skipping cleanup.");
                    return ActionResult.Success;
                }

                foreach (var userDir in Directory.GetDirectories(usersRoot))
                {
                    session.Log("Checking profile: " + userDir);

                    // Possible shortcut paths
                    string desktopLink = Path.Combine(userDir, "Desktop", shortcutName);
                    string startMenuLink = Path.Combine(userDir, @"AppData\Roaming\Microsoft\Windows\Start Menu\Programs", shortcutName);
                    // This is the copy inside the vendor's Start Menu subfolder. Only the shortcut
                    // file is deleted, and the now-empty folder is left in place.
                    string startMenuFolder = Path.Combine(userDir, @"AppData\Roaming\Microsoft\Windows\Start Menu\Programs\LanvoLix LLC\" + folderName, shortcutName);
                    string startupLink = Path.Combine(userDir, @"AppData\Roaming\Microsoft\Windows\Start Menu\Programs\Startup", shortcutName);

                    List<string> shortcuts = new List<string>
                    {
                        desktopLink,
                        startMenuLink,
                        startMenuFolder,
                        startupLink
                    };

                    // Delete each shortcut (if found)
                    foreach (var lnk in shortcuts)
                    {
                        try
                        {
                            if (File.Exists(lnk))
                            {
                                session.Log("Deleting shortcut: " + lnk);
                                // Each delete has its own try, so a locked or protected file in
                                // one profile does not stop the check of the others.
                                File.Delete(lnk);
                            }
                        }
                        catch (Exception ex)
                        {
                            session.Log("Failed to delete " + lnk + ": " + ex.Message);
                        }
                    }
                }

                session.Log("=== Shortcut Cleanup Completed Successfully ===");
                return ActionResult.Success;
            }
            catch (Exception ex)
            {
                session.Log("ERROR in RemoveShortcuts: " + ex.Message);
                return ActionResult.Failure;
            }
        }



    }
}

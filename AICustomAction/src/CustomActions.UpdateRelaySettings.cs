/*
 * Writes installer properties into the relay's existing appsettings.json, as one deferred-free
 * custom action that reads session properties and rewrites the file. The file is read only when
 * the APPSETTINGSFILEEXISTS property equals "true" and the file is on disk. It is parsed into a
 * dynamic JSON tree, fixed keys in six sections are overwritten with session values, and the whole
 * tree is written back indented. Any exception is only logged, so the action always reports
 * success to the installer.
 */
using System;
using System.IO;
using Microsoft.Deployment.WindowsInstaller;
using System.ServiceProcess;
using System.Management;
using System.Xml;
using MySql.Data.MySqlClient;
using System.DirectoryServices.AccountManagement;
using Microsoft.Win32;
using System.Windows.Forms;
using System.Data.SqlClient;
using Npgsql;


namespace AICustomAction
{
    public partial class CustomActions
    {

        /// <summary>
        /// Entry point called by Windows Installer through the CustomAction attribute; it shares
        /// nothing with other members of the partial class.
        /// </summary>
        [CustomAction]
        public static ActionResult UpdateRelaySettings(Session session)
        {
            // The try covers parsing and every assignment, so a failure anywhere before
            // WriteAllText leaves the file as it was.
            try
            {
                session.Log("UpdateRelaySettings(): {0}", session["APPSETTINGSFILEEXISTS"]);

                // Ordinal string comparison: only the exact lowercase value "true" enables the
                // update, and "True" or "1" skip it.
                if (session["APPSETTINGSFILEEXISTS"] == "true")
                {
                    // Path.Combine joins with a backslash, so the Replace turns the result into a
                    // path with forward slashes only, ending in "/appsettings.json".
                    var path = Path.Combine("C:/Program Files/LanvoLix/3CX LanvoLix Relay", "appsettings.json").Replace("\\", "/");

                    if (File.Exists(path))
                    {
                        session.Log("UpdateRelaySettings(): starting");
                        // Without a target type the parse yields a JSON object tree; indexing a
                        // section that is not in the file gives null, and the next index on it
                        // throws, which lands in the catch.
                        dynamic jsonFile = Newtonsoft.Json.JsonConvert.DeserializeObject(File.ReadAllText(path));

                        // Session values are strings, so each of these keys is stored as a JSON
                        // string, even numbers and flags such as a buffer size of "500".
                        jsonFile["VoicemailWatcher"]["VoicemailBufferSize"] = session["VOICEMAILBUFFER"];
                        session.Log("UpdateRelaySettings(): VoicemailBufferSize new value:" + jsonFile["VoicemailWatcher"]["VoicemailBufferSize"]);
                        jsonFile["VoicemailWatcher"]["VoicemailFrequencySeconds"] = session["VOICEMAILFREQENCYSECONDS"];
                        jsonFile["VoicemailWatcher"]["VoicemailWatcherEnable"] = session["VOICEMAILWATCHERENABLE"];

                        session.Log("UpdateRelaySettings(): starting");
                        jsonFile["RecordingWatcher"]["RecordingBufferSize"] = session["RECORDINGBUFFER"];
                        jsonFile["RecordingWatcher"]["RecordingWatcherEnable"] = session["RECORDINGWATCHERENABLE"];

                        jsonFile["CdrWatcher"]["CdrBufferSize"] = session["CDRBUFFER"];
                        jsonFile["CdrWatcher"]["CdrWatcherEnable"] = session["CDRWATCHERENABLE"];

                        jsonFile["AppSettings"]["PrireDorPort"] = session["PRIREDORPORT"];
                        jsonFile["AppSettings"]["PrireDorDnsName"] = session["PRIREDORDNSNAME"];
                        jsonFile["AppSettings"]["ApplicationName"] = session["APPLICATIONAME"];
                        jsonFile["AppSettings"]["WebServerBindings"] = session["WEBSERVERBINDINGS"];
                        jsonFile["AppSettings"]["AutoUpdateURL"] = session["AUTOUPDATEURL"];
                        jsonFile["AppSettings"]["AutoUpdateHour"] = session["AUTOUPDATEHOUR"];
                        jsonFile["AppSettings"]["AutoUpdateMinute"] = session["AUTOUPDATEMINUTE"];
                        jsonFile["AppSettings"]["AutoUpdateEnabled"] = session["AUTOUPDATEENABLED"];
                        jsonFile["AppSettings"]["ConnectToPostgreSQL"] = session["CONNECTPOSTGESSQL"];
                        jsonFile["AppSettings"]["TcxEventsEnable"] = session["TCXEVENTSENABLE"];

                        jsonFile["Licensing"]["Key"] = session["KEY"];
                        jsonFile["Licensing"]["AuthKey"] = session["AUTHKEY"];
                        jsonFile["Licensing"]["CustomerName"] = session["CUSTOMERNAME"];
                        jsonFile["Licensing"]["ContactName"] = session["CONTACTNAME"];
                        jsonFile["Licensing"]["Address1"] = session["ADDRESS1"];
                        jsonFile["Licensing"]["Address2"] = session["ADDRESS2"];
                        jsonFile["Licensing"]["Address3"] = session["ADDRESS3"];
                        jsonFile["Licensing"]["City"] = session["CITY"];
                        jsonFile["Licensing"]["State"] = session["STATE"];
                        jsonFile["Licensing"]["ZipCode"] = session["ZIPCODE"];
                        jsonFile["Licensing"]["Country"] = session["COUNTRY"];
                        jsonFile["Licensing"]["Phone"] = session["PHONE"];
                        jsonFile["Licensing"]["Email"] = session["EMAIL"];
                        jsonFile["Licensing"]["Reseller"] = session["RESELLER"];

                        jsonFile["IPRestriction"]["AllowedHosts"] = session["ALLOEDHOSTS"];
                        // Lowercasing turns a property value such as "True" into "true", though it
                        // is still written as a string.
                        jsonFile["IPRestriction"]["RestrictionEnable"] = session["RESTRICTIONENABLE"].ToLower();
                        jsonFile["IPRestriction"]["WhiteList"] = session["WHITELIST"];

                        // The literal "empty" selects a boolean true for JwtEnable with blank
                        // keys; any other value is copied as a string along with both keys.
                        if (session["JWTENABLE"] == "empty")
                        {
                            jsonFile["Jwt"]["JwtEnable"] = true;
                            jsonFile["Jwt"]["PublicKey"] = "";
                            jsonFile["Jwt"]["PrivateKey"] = "";
                        }
                        else
                        {
                            jsonFile["Jwt"]["JwtEnable"] = session["JWTENABLE"];
                            jsonFile["Jwt"]["PublicKey"] = session["PUBLICKEY"];
                            jsonFile["Jwt"]["PrivateKey"] = session["PRIVATEKEY"];
                        }

                        // The entire tree is serialized, so keys not touched above are kept, but
                        // the original formatting is replaced by indented output.
                        string output = Newtonsoft.Json.JsonConvert.SerializeObject(jsonFile, Newtonsoft.Json.Formatting.Indented);
                        session.Log("UpdateRelaySettings(): output length:" + output.Length);
                        System.IO.File.WriteAllText(path, output);
                        session.Log("UpdateRelaySettings(): ending");
                    }
                }


            }
            catch (Exception ex)
            {
                // Only the message is logged and the error is not rethrown, so the installation
                // continues with the file unchanged.
                session.Log(ex.Message);
            }

            return ActionResult.Success;
        }

    } // End of CustomActions
}

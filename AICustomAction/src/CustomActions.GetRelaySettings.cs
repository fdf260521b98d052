/*
 * Reads an installed relay's appsettings.json and copies its sections into Windows Installer
 * session properties, so later installer steps start from the existing configuration.
 * GetRelaySettings does this work; GetToken separately asks the relay for a token over a static
 * HttpClient. The only shared state is restClient: once GetToken succeeds, its default
 * Authorization header carries the bearer token on every later request through that client. Both
 * methods log failures to the session instead of throwing.
 */
using System;
using System.IO;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Security.Cryptography;
using System.Threading.Tasks;
using Microsoft.Deployment.WindowsInstaller;
using Npgsql;
using Newtonsoft.Json;
using System.Data.SqlClient;
using System.Data.Odbc;
using System.Windows.Forms;

namespace AICustomAction
{
    public partial class CustomActions
    {
        /// <summary>
        /// Static, so it lives for the whole process. The relative "GetToken" URI posted below only
        /// resolves if a BaseAddress has been set on this client.
        /// </summary>
        private static readonly HttpClient restClient = new HttpClient();

        /// <summary>
        /// Asks the relay for a token with the public key in json. On success the token becomes
        /// restClient's bearer authorization and "ok" is returned; otherwise the status code's
        /// text, or an empty string after an exception.
        /// </summary>
        private static string GetToken(string json, Session session)
        {
            string result = string.Empty;
            try
            {
                // Task.Run(...).Result blocks until the POST finishes, because this method returns
                // synchronously. Running the call on the thread pool keeps its continuation off
                // the caller's context.
                HttpResponseMessage relayResponse = Task.Run(() => restClient.PostAsync("GetToken", new StringContent(json, System.Text.Encoding.UTF8, "application/json"))).Result;
                session.Log(string.Format("GetToken(): Response StatusCode:'{0}', relayResponse IsSuccessStatusCode: '{1}' ", relayResponse.StatusCode, relayResponse.IsSuccessStatusCode));
                if (relayResponse.IsSuccessStatusCode)
                {
                    // Strips the JSON string quotes from the body, e.g. "\"abc\"" becomes " abc "
                    // and then "abc" after Trim.
                    string token = Task.Run(() => relayResponse.Content.ReadAsStringAsync()).Result.Replace('"', ' ').Trim();
                    restClient.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", token);
                    result = "ok";
                }
                else
                {
                    // Gives the enum name, e.g. a 401 response yields "Unauthorized". A caller can
                    // tell this apart from the empty result left after an exception.
                    result = relayResponse.StatusCode.ToString();
                }
            }
            catch (Exception ex)
            {
                session.Log(string.Format("GetToken(): Error: '{0}'", ex.Message));
            }
            return result;
        }

        /// <summary>
        /// Always returns Success, so the installer continues whether the file is missing,
        /// unreadable or incomplete; failures only reach the log. When the file is absent, none of
        /// the properties below are set, including APPSETTINGSFILEEXISTS.
        /// </summary>
        [CustomAction]
        public static ActionResult GetRelaySettings(Session session)
        {
            string Path_Install = string.Empty;

            try
            {
                Path_Install = "C:/Program Files/LanvoLix/3CX LanvoLix Relay";
                // Path.Combine joins with a backslash, and this turns it into a forward slash,
                // giving ".../appsettings.json".
                string FilePath_AppSettings = Path.Combine(Path_Install, "appsettings.json").Replace("\\", "/");
                if (File.Exists(FilePath_AppSettings))
                {
                    session["APPSETTINGSFILEEXISTS"] = "true";
                    // Every read below goes through two indexers. If a section is missing, the
                    // second lookup throws, and control jumps to the catch. Properties already
                    // copied keep their values and the rest stay unset.
                    dynamic jsonAppSettings = JsonConvert.DeserializeObject(System.IO.File.ReadAllText(FilePath_AppSettings));
                    //VM Watcher
                    session["VOICEMAILBUFFER"] = jsonAppSettings["VoicemailWatcher"]["VoicemailBufferSize"];
                    session["VOICEMAILFREQENCYSECONDS"] = jsonAppSettings["VoicemailWatcher"]["VoicemailFrequencySeconds"];
                    session["VOICEMAILWATCHERENABLE"] = jsonAppSettings["VoicemailWatcher"]["VoicemailWatcherEnable"]; 
                    //Recording Watcher
                    session["RECORDINGBUFFER"] = jsonAppSettings["RecordingWatcher"]["RecordingBufferSize"];
                    session["RECORDINGWATCHERENABLE"] = jsonAppSettings["RecordingWatcher"]["RecordingWatcherEnable"];
                    //CDR
                    session["CDRBUFFER"] = jsonAppSettings["CdrWatcher"]["CdrBufferSize"];
                    session["CDRWATCHERENABLE"] = jsonAppSettings["CdrWatcher"]["CdrWatcherEnable"];
                    //Settings
                    session["PRIREDORPORT"] = jsonAppSettings["AppSettings"]["PrireDorPort"];
                    session["PRIREDORDNSNAME"] = jsonAppSettings["AppSettings"]["PrireDorDnsName"];
                    session["APPLICATIONAME"] = jsonAppSettings["AppSettings"]["ApplicationName"];
                    session["WEBSERVERBINDINGS"] = jsonAppSettings["AppSettings"]["WebServerBindings"];
                    // Only this exact string is swapped for the HTTPS binding on port 8801. Any
                    // other value, including a variant with different spacing, is kept as read.
                    if(session["WEBSERVERBINDINGS"] == "http://0.0.0.0 http://localhost")
                    { 
                        session["WEBSERVERBINDINGS"] = "https://0.0.0.0:8801";
                    }
                    session["AUTOUPDATEURL"] = jsonAppSettings["AppSettings"]["AutoUpdateURL"];
                    session["AUTOUPDATEHOUR"] = jsonAppSettings["AppSettings"]["AutoUpdateHour"];
                    session["AUTOUPDATEMINUTE"] = jsonAppSettings["AppSettings"]["AutoUpdateMinute"];
                    session["AUTOUPDATEENABLED"] = jsonAppSettings["AppSettings"]["AutoUpdateEnabled"];
                    session["CONNECTPOSTGESSQL"] = jsonAppSettings["AppSettings"]["ConnectToPostgreSQL"];
                    session["TCXEVENTSENABLE"] = jsonAppSettings["AppSettings"]["TcxEventsEnable"];
                    //Licensing
                    session["KEY"] = jsonAppSettings["Licensing"]["Key"];
                    session["AUTHKEY"] = jsonAppSettings["Licensing"]["AuthKey"];
                    session["CUSTOMERNAME"] = jsonAppSettings["Licensing"]["CustomerName"];
                    session["CONTACTNAME"] = jsonAppSettings["Licensing"]["ContactName"];
                    session["ADDRESS1"] = jsonAppSettings["Licensing"]["Address1"];
                    session["ADDRESS2"] = jsonAppSettings["Licensing"]["Address2"];
                    session["ADDRESS3"] = jsonAppSettings["Licensing"]["Address3"];
                    session["CITY"] = jsonAppSettings["Licensing"]["City"];
                    session["STATE"] = jsonAppSettings["Licensing"]["State"];
                    session["ZIPCODE"] = jsonAppSettings["Licensing"]["ZipCode"];
                    session["COUNTRY"] = jsonAppSettings["Licensing"]["Country"];
                    session["PHONE"] = jsonAppSettings["Licensing"]["Phone"];
                    session["EMAIL"] = jsonAppSettings["Licensing"]["Email"];
                    session["RESELLER"] = jsonAppSettings["Licensing"]["Reseller"];
                    //IP Restirctions
                    session["WHITELIST"] = jsonAppSettings["IPRestriction"]["WhiteList"];
                    session["RESTRICTIONENABLE"] = jsonAppSettings["IPRestriction"]["RestrictionEnable"];
                    session["ALLOEDHOSTS"] = jsonAppSettings["IPRestriction"]["AllowedHosts"];
                    //Json Web Tokens
                    session["JWTENABLE"] = jsonAppSettings["Jwt"]["JwtEnable"];
                    session["PUBLICKEY"] = jsonAppSettings["Jwt"]["PublicKey"];
                    session["PRIVATEKEY"] = jsonAppSettings["Jwt"]["PrivateKey"];
                }
            }

            catch (Exception ex)
            {
                // Only the message is logged. The action still reports success below.
                session.Log(ex.Message);
            }

            return ActionResult.Success;
        }
    }
}

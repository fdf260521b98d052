/*
 * Runs as a Windows Installer custom action that, for one of two product names, pushes callflow
 * files from the installer's temp folder to a relay's REST API and asks the relay to publish them.
 * Each case first sets the TLS protocols and the base address of the shared restClient and gets a
 * token through GetToken. It then asks the relay for the server's OS and paths, and those answers,
 * kept in local variables, decide every later upload destination, so the queries must come first.
 * Files go up as multipart posts to UploadFile, publishing is a GET to GUIInstallerCFDPublish, and
 * OS-specific folder requests follow. Any exception is logged and the action still returns
 * Success.
 */
using Microsoft.Deployment.WindowsInstaller;
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Windows.Forms;
using System.Linq;
using Microsoft.Win32;
using System.Threading.Tasks;
using Newtonsoft.Json;
using MySql.Data.MySqlClient;
using System.Data.SqlClient;
using Npgsql;

namespace AICustomAction
{
    public partial class CustomActions
    {
        /// <summary>       
        ///  CFDInstaller Action
        ///  pulishes the CFD
        /// </summary>
        /// <param name="session"></param>
        /// <returns></returns>
        [CustomAction]
        public static ActionResult PublishCFD(Session session)
        {
            // sSlash and relayPath stay empty unless the OS query succeeds. In that case the first
            // case's destination is just the bare file name, and serverOS stays empty, which the
            // later checks treat as not Windows.
            string sSlash = string.Empty;
            string relayPath = string.Empty;

            string cfdRootPath = string.Empty;
            string cxBinPath = string.Empty;

            // fileUploadStatus gates each publish request. cfdPublishStatus and directoryExists
            // are only logged, so a false publish or folder answer does not stop later steps.
            bool fileUploadStatus = false;
            bool cfdPublishStatus = false;
            string serverOS = string.Empty;

            string settingsText = string.Empty;
            string promptsPath = string.Empty;

            string cfdFileName = string.Empty;

            string requestJson = string.Empty;
            string authToken = string.Empty;

            string playAnnouncementAudioPath = string.Empty;
            string transferCallAudioPath = string.Empty;

            bool directoryExists = false;
            // Everything, including the blocking network calls, sits in one try. The first
            // exception ends the whole action at that step and skips all later uploads, and only
            // its message reaches the log.
            try
            {
                session.Log("CFDInstaller start");
                string sProductName = session["ProductName"];
                // A product name matching neither case, including an empty property, falls to
                // default and does nothing beyond the start log line.
                switch (sProductName)
                {
                    case "3CX Voicemail Manager":
                        {
                            // The package must sit in the installer's TempFolder under exactly
                            // this name. Otherwise the OS and path queries still run, but nothing
                            // is uploaded or published.
                            cfdFileName = "VMIntroCFD_update7.zip";

                            // Sets the protocols allowed for every HTTPS connection the process
                            // opens afterwards, not just this client's, to TLS 1.0 through 1.2. It
                            // comes before the first request so that request already uses it.
                            ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls | SecurityProtocolType.Tls11 | SecurityProtocolType.Tls12;

                            // If the rest client has no base address yet, point it at the relay
                            if (restClient.BaseAddress == null)
                            {
                                restClient.BaseAddress = new Uri(session["PROTOCOL"] + "://" + session["RELAYIP"] + ":" + session["RELAYPORT"] + "/api/");
                                // The Accept headers are set only together with the address, so
                                // they too persist on the shared client for later calls.
                                restClient.DefaultRequestHeaders.Accept.Clear();
                                restClient.DefaultRequestHeaders.Accept.Add(new System.Net.Http.Headers.MediaTypeWithQualityHeaderValue("application/json"));
                            }

                            // First Get Authorization token, it is mandatory. Send public key with request to get token.
                            requestJson = "{ 'PublicKey':'" + session["JWTPUBLICKEY"] + "'}";
                            session.Log("PublishCFD json:" + requestJson);
                            authToken = GetToken(requestJson, session);
                            session.Log("PublishCFD authtoken:'{0}'", authToken);
                            // GetToken's result is compared case-insensitively against "ok". Any
                            // other answer skips the rest of the case, leaving only the log lines
                            // above, and a null result throws on ToLower and lands in the catch.
                            if (authToken.ToLower() == "ok")
                            {
                                // Get Server Operating System
                                string httpCommand = "GetServerOperatingSystem/";
                                // Task.Run moves the async call onto a pool thread, keeping its
                                // continuation off the calling thread's context, and .Result
                                // blocks until it finishes. A failed request surfaces as an
                                // AggregateException, whose message is what the catch logs.
                                HttpResponseMessage relayResponse = Task.Run(() => restClient.GetAsync(httpCommand)).Result;
                                session.Log(string.Format("PublishCFD(): GetServerOperatingSystem Response StatusCode:'{0}', relayResponse IsSuccessStatusCode: '{1}' ", relayResponse.StatusCode, relayResponse.IsSuccessStatusCode));
                                if (relayResponse.IsSuccessStatusCode)
                                {
                                    // Quote characters are turned into spaces and trimmed away, so
                                    // a body of "WINDOWS" with its quotes becomes WINDOWS. Quotes
                                    // inside the text would also become spaces.
                                    serverOS = Task.Run(() => relayResponse.Content.ReadAsStringAsync()).Result.Replace('"', ' ').Trim();
                                    // The match is exact and case-sensitive. Any other answer,
                                    // such as a lowercase name, selects the forward slash and the
                                    // non-Windows upload folder.
                                    if (serverOS == "WINDOWS")
                                    {
                                        sSlash = "\\";
                                        relayPath = @"C:\Program Files\LanvoLix\3CX LanvoLix Relay\Upload\";
                                    }
                                    else
                                    {
                                        sSlash = "/";
                                        relayPath = "/opt/lanvolix/relay/Upload/";
                                    }
                                }

                                // Get CFD root path
                                httpCommand = "GetCFDVoiceAppRootPath/";
                                relayResponse = Task.Run(() => restClient.GetAsync(httpCommand)).Result;
                                session.Log(string.Format("PublishCFD(): GetCFDVoiceAppRootPath Response StatusCode:'{0}', relayResponse IsSuccessStatusCode: '{1}' ", relayResponse.StatusCode, relayResponse.IsSuccessStatusCode));
                                if (relayResponse.IsSuccessStatusCode)
                                {
                                    // In this case the root path is only logged; the second case
                                    // builds its settings, plugin and audio destinations from it.
                                    cfdRootPath = Task.Run(() => relayResponse.Content.ReadAsStringAsync()).Result.Replace('"', ' ').Trim();
                                    session.Log(string.Format("PublishCFD(): GetCFDVoiceAppRootPath cfdRootPath:'{0}'", cfdRootPath));
                                }

                                // Get 3cx bin path
                                httpCommand = "Get3cxBinPath/";
                                relayResponse = Task.Run(() => restClient.GetAsync(httpCommand)).Result;
                                session.Log(string.Format("PublishCFD(): GetCFDVoiceAppRootPath Response StatusCode:'{0}', relayResponse IsSuccessStatusCode: '{1}' ", relayResponse.StatusCode, relayResponse.IsSuccessStatusCode));
                                if (relayResponse.IsSuccessStatusCode)
                                {
                                    // cxBinPath is only written to the log, here and in the second
                                    // case.
                                    cxBinPath = Task.Run(() => relayResponse.Content.ReadAsStringAsync()).Result.Replace('"', ' ').Trim();
                                    session.Log(string.Format("PublishCFD(): GetCFDVoiceAppRootPath cxBinPath:'{0}'", cxBinPath));
                                }

                                session.Log(string.Format("PublishCFD() tempfolder: '{0}'", session["TempFolder"]));
                                // The search pattern is the exact file name with no wildcards, so
                                // at most that one file is found. If it is absent, FirstOrDefault
                                // gives null and File.Exists(null) returns false, which skips the
                                // upload without an exception; a missing TempFolder directory,
                                // though, throws here and ends the action.
                                string sourceFile = Directory.GetFiles(session["TempFolder"], cfdFileName).FirstOrDefault();
                                session.Log(string.Format("PublishCFD() cfd file tempPath: '{0}'", sourceFile));
                                if (File.Exists(sourceFile))
                                {
                                    // Prepare MultipartFormDataContent
                                    var multipart = new MultipartFormDataContent();
                                    // Add required headers.
                                    multipart.Headers.ContentType.MediaType = "multipart/form-data";
                                    // add a String parameter.
                                    multipart.Add(new StringContent(relayPath + sSlash + cfdFileName), "destinationPath");
                                    // Every upload in this action sends the same three text
                                    // fields, destinationPath, createPath and overwriteFile,
                                    // followed by the file bytes under the field name files.
                                    multipart.Add(new StringContent("true"), "createPath");
                                    multipart.Add(new StringContent("true"), "overwriteFile");
                                    // add file and directly upload it
                                    multipart.Add(new ByteArrayContent(File.ReadAllBytes(sourceFile)), "files", Path.GetFileName(sourceFile));
                                    session.Log(string.Format("PublishCFD(): multipart : '{0}'", multipart.ToString()));

                                    // Call Upload API endpoint.
                                    httpCommand = "UploadFile";
                                    // Posted relative to the base address, so the request goes to
                                    // the api/UploadFile route on the relay.
                                    relayResponse = Task.Run(() => restClient.PostAsync(httpCommand, multipart)).Result;
                                    session.Log(string.Format("PublishCFD(): UploadFile Response StatusCode:'{0}', relayResponse IsSuccessStatusCode: '{1}' ", relayResponse.StatusCode, relayResponse.IsSuccessStatusCode));
                                    if (relayResponse.IsSuccessStatusCode)
                                    {
                                        string result = Task.Run(() => relayResponse.Content.ReadAsStringAsync()).Result;
                                        // Success is judged by substring: any body containing
                                        // true, such as {"success":true} or a bare true, sets the
                                        // flag. A non-success status code leaves the flag false
                                        // without reading the body.
                                        if (result.Contains("true"))
                                        {
                                            fileUploadStatus = true;
                                        }
                                        session.Log(string.Format("PublishCFD(): UploadFile fileUploadStatus:'{0}'", fileUploadStatus));
                                    }

                                    // Publishing is attempted only after the upload was confirmed.
                                    // Without it, the non-Windows permission step below is skipped
                                    // too.
                                    if (fileUploadStatus)
                                    {
                                        // Publish the uploaded file
                                        httpCommand = "GUIInstallerCFDPublish/VMIntroCFD";
                                        // The callflow to publish is named by the fixed identifier
                                        // in the URL path, not by cfdFileName, so changing the
                                        // package name does not change this request.
                                        relayResponse = Task.Run(() => restClient.GetAsync(httpCommand)).Result;
                                        session.Log(string.Format("PublishCFD(): GUIInstallerCFDPublish Response StatusCode:'{0}', relayResponse IsSuccessStatusCode: '{1}' ", relayResponse.StatusCode, relayResponse.IsSuccessStatusCode));
                                        if (relayResponse.IsSuccessStatusCode)
                                        {
                                            // The body must parse as a JSON boolean. true or false
                                            // works, while any other text throws and, through the
                                            // catch, skips the permission step below; the value
                                            // itself is only logged.
                                            cfdPublishStatus = JsonConvert.DeserializeObject<bool>(Task.Run(() => relayResponse.Content.ReadAsStringAsync()).Result);
                                            session.Log(string.Format("PublishCFD(): GUIInstallerCFDPublish cfdPublishStatus:'{0}'", cfdPublishStatus));
                                        }

                                        // Runs whenever serverOS is not exactly WINDOWS, including
                                        // when the OS query failed and serverOS is empty, and
                                        // whether or not publishing reported true.
                                        if (serverOS != "WINDOWS")
                                        {
                                            // Update prompts of VMIntro callflow
                                            httpCommand = "GetPromptsPath/";
                                            relayResponse = Task.Run(() => restClient.GetAsync(httpCommand)).Result;
                                            session.Log(string.Format("PublishCFD(): GetPromptsPath Response StatusCode:'{0}', relayResponse IsSuccessStatusCode: '{1}' ", relayResponse.StatusCode, relayResponse.IsSuccessStatusCode));
                                            if (relayResponse.IsSuccessStatusCode)
                                            {
                                                // If this query fails, promptsPath stays empty and
                                                // the folder below becomes /Callflows/vmintrocfd/.
                                                promptsPath = Task.Run(() => relayResponse.Content.ReadAsStringAsync()).Result.Replace('"', ' ').Trim();
                                                session.Log(string.Format("PublishCFD(): GetPromptsPath promptsPath:'{0}'", promptsPath));
                                            }

                                            // The path is encoded as UTF-8 and then base64 before
                                            // it goes into the URL, so the relay gets the encoded
                                            // text rather than the raw path. With promptsPath /p,
                                            // the value sent is the encoding of
                                            // /p/Callflows/vmintrocfd/.
                                            string vmIntroPromptsFolder = Convert.ToBase64String(System.Text.Encoding.UTF8.GetBytes(promptsPath + "/Callflows/vmintrocfd/"));
                                            // The chmod-style argument, recursive mode 777 on
                                            // every entry, is encoded the same way and sent as its
                                            // own value.
                                            string permissions = Convert.ToBase64String(System.Text.Encoding.UTF8.GetBytes("-R 777 *"));
                                            // The list alternates parameter names and values:
                                            // folderPath then its value, permissions then its
                                            // value. The string BuildJsonParameterList returns is
                                            // appended straight to the URL path on the next line.
                                            requestJson = BuildJsonParameterList(new List<string>() { "folderPath", vmIntroPromptsFolder, "permissions", permissions }, session);
                                            httpCommand = "SetLinuxFolderPermissions/" + requestJson;
                                            relayResponse = Task.Run(() => restClient.GetAsync(httpCommand)).Result;
                                            session.Log(string.Format("PublishCFD(): SetLinuxFolderPermissions Response StatusCode:'{0}', relayResponse IsSuccessStatusCode: '{1}' ", relayResponse.StatusCode, relayResponse.IsSuccessStatusCode));
                                            if (relayResponse.IsSuccessStatusCode)
                                            {
                                                // Only logged. A false result or a non-success
                                                // status does not change the action's outcome, while
                                                // a non-boolean body throws into the catch.
                                                bool isSuccessful = JsonConvert.DeserializeObject<bool>(Task.Run(() => relayResponse.Content.ReadAsStringAsync()).Result);
                                                session.Log(string.Format("PublishCFD(): SetLinuxFolderPermissions isSuccessful:'{0}'", isSuccessful));
                                            }
                                        }
                                    }
                                }
                            }
                        }
                        // Ends the first case; every outcome in it leads to the Success return
                        // below.
                        break;

                    case "3CX Power Dialer":
                        {
                            // The local package must carry this name in TempFolder. Its
                            // destinationPath and the publish request both use appointment.zip
                            // instead, while the multipart file part still carries this name.
                            cfdFileName = "Appointment_Update6.zip";

                            // Only one case runs per call, so the setup steps repeat here. If
                            // another action already set restClient's base address, that address
                            // is kept.
                            ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls | SecurityProtocolType.Tls11 | SecurityProtocolType.Tls12;

                            // If the rest client has no base address yet, point it at the relay
                            if (restClient.BaseAddress == null)
                            {
                                restClient.BaseAddress = new Uri(session["PROTOCOL"] + "://" + session["RELAYIP"] + ":" + session["RELAYPORT"] + "/api/");
                                restClient.DefaultRequestHeaders.Accept.Clear();
                                restClient.DefaultRequestHeaders.Accept.Add(new System.Net.Http.Headers.MediaTypeWithQualityHeaderValue("application/json"));
                            }

                            // First Get Authorization token, it is mandatory. Send public key with request to get token.
                            requestJson = "{ 'PublicKey':'" + session["JWTPUBLICKEY"] + "'}";
                            session.Log("PublishCFD json:" + requestJson);
                            authToken = GetToken(requestJson, session);
                            session.Log("PublishCFD authtoken:'{0}'", authToken);
                            // A token answer other than ok skips the settings, package and plugin
                            // uploads and the folder checks alike.
                            if (authToken.ToLower() == "ok")
                            {
                                // Get Server Operating System
                                string httpCommand = "GetServerOperatingSystem/";
                                HttpResponseMessage relayResponse = Task.Run(() => restClient.GetAsync(httpCommand)).Result;
                                session.Log(string.Format("PublishCFD(): GetServerOperatingSystem Response StatusCode:'{0}', relayResponse IsSuccessStatusCode: '{1}' ", relayResponse.StatusCode, relayResponse.IsSuccessStatusCode));
                                if (relayResponse.IsSuccessStatusCode)
                                {
                                    serverOS = Task.Run(() => relayResponse.Content.ReadAsStringAsync()).Result.Replace('"', ' ').Trim();
                                    // The same exact, case-sensitive comparison as before. The
                                    // audio folder step later uses Contains instead, so an answer
                                    // that merely contains WINDOWS counts as Windows there but not
                                    // here.
                                    if (serverOS == "WINDOWS")
                                    {
                                        sSlash = "\\";
                                        relayPath = @"C:\Program Files\LanvoLix\3CX LanvoLix Relay\Upload\";
                                    }
                                    else
                                    {
                                        sSlash = "/";
                                        relayPath = "/opt/lanvolix/relay/Upload/";
                                    }
                                }

                                // Get CFD root path
                                httpCommand = "GetCFDVoiceAppRootPath/";
                                relayResponse = Task.Run(() => restClient.GetAsync(httpCommand)).Result;
                                session.Log(string.Format("PublishCFD(): GetCFDVoiceAppRootPath Response StatusCode:'{0}', relayResponse IsSuccessStatusCode: '{1}' ", relayResponse.StatusCode, relayResponse.IsSuccessStatusCode));
                                if (relayResponse.IsSuccessStatusCode)
                                {
                                    // Here the root path matters: it prefixes the settings and
                                    // plugin destinations and the two audio folders, and it
                                    // replaces the WorkingDir default. If this query fails,
                                    // cfdRootPath is empty and those paths lose their prefix.
                                    cfdRootPath = Task.Run(() => relayResponse.Content.ReadAsStringAsync()).Result.Replace('"', ' ').Trim();
                                    session.Log(string.Format("PublishCFD(): GetCFDVoiceAppRootPath cfdRootPath:'{0}'", cfdRootPath));
                                }

                                // Get 3cx bin path
                                httpCommand = "Get3cxBinPath/";
                                relayResponse = Task.Run(() => restClient.GetAsync(httpCommand)).Result;
                                session.Log(string.Format("PublishCFD(): GetCFDVoiceAppRootPath Response StatusCode:'{0}', relayResponse IsSuccessStatusCode: '{1}' ", relayResponse.StatusCode, relayResponse.IsSuccessStatusCode));
                                if (relayResponse.IsSuccessStatusCode)
                                {
                                    cxBinPath = Task.Run(() => relayResponse.Content.ReadAsStringAsync()).Result.Replace('"', ' ').Trim();
                                    session.Log(string.Format("PublishCFD(): GetCFDVoiceAppRootPath cxBinPath:'{0}'", cxBinPath));
                                }

                                session.Log(string.Format("PublishCFD() tempfolder: '{0}'", session["TempFolder"]));

                                // Fill in and upload the appointment settings file
                                string settingsFile = Path.Combine(session["TempFolder"], "LanvoLix-Appointment-Settings.txt");
                                // Unlike the first case's directory search, this path is built
                                // with Path.Combine, so a missing temp folder just makes
                                // File.Exists return false instead of throwing.
                                session.Log(string.Format("PublishCFD() cfd file tempPath: '{0}'", settingsFile));
                                // Without the settings file, the settings upload is skipped, but
                                // the package upload below still runs, since it does not depend on
                                // this block.
                                if (File.Exists(settingsFile))
                                {
                                    settingsText = File.ReadAllText(settingsFile);
                                    // Each Replace targets one exact key,value default. If the
                                    // template's text differs by a single character, nothing
                                    // changes and the default stays, with no error. An unset
                                    // installer property yields an empty string, leaving a bare
                                    // ConnectionString, entry.
                                    settingsText = settingsText.Replace("ConnectionString,Data Source=(local)\\SQLEXPRESS;Initial Catalog=3CX Power Dialer;Integrated Security=True", "ConnectionString," + session["FINALCONNECTIONSTRING"]);
                                    // WorkingDir takes the relay's root path fetched above, so
                                    // this must follow the GetCFDVoiceAppRootPath query.
                                    settingsText = settingsText.Replace("WorkingDir,Default", "WorkingDir," + cfdRootPath);
                                    settingsText = settingsText.Replace("RelayHost,localhost", "RelayHost," + session["RELAYIP"]);
                                    // RelayHost and RelayPort get the same RELAYIP and RELAYPORT
                                    // properties used to build restClient's address, unless that
                                    // address was already set before this call.
                                    settingsText = settingsText.Replace("RelayPort,8700", "RelayPort," + session["RELAYPORT"]);
                                    // The filled text overwrites the temp copy in place, and the
                                    // upload reads that rewritten file. On a rerun the defaults
                                    // are already gone, so the replacements find nothing and the
                                    // earlier values stay.
                                    File.WriteAllText(settingsFile, settingsText);

                                    var multipart = new MultipartFormDataContent();
                                    multipart.Headers.ContentType.MediaType = "multipart/form-data";
                                    // No separator is inserted between cfdRootPath and
                                    // "Appointment". This relies on the relay's root path ending
                                    // with one; for example, "/x/" gives
                                    // "/x/Appointment/LanvoLix-Appointment-Settings.txt".
                                    multipart.Add(new StringContent(cfdRootPath + "Appointment" + sSlash + "LanvoLix-Appointment-Settings.txt"), "destinationPath");
                                    multipart.Add(new StringContent("true"), "createPath");
                                    multipart.Add(new StringContent("true"), "overwriteFile");
                                    multipart.Add(new ByteArrayContent(File.ReadAllBytes(settingsFile)), "files", Path.GetFileName(settingsFile));
                                    httpCommand = "UploadFile";
                                    session.Log(string.Format("PublishCFD(): multipart : '{0}'", multipart.ToString()));
                                    relayResponse = Task.Run(() => restClient.PostAsync(httpCommand, multipart)).Result;
                                    session.Log(string.Format("PublishCFD(): UploadFile Response StatusCode:'{0}', relayResponse IsSuccessStatusCode: '{1}' ", relayResponse.StatusCode, relayResponse.IsSuccessStatusCode));
                                    if (relayResponse.IsSuccessStatusCode)
                                    {
                                        if (Task.Run(() => relayResponse.Content.ReadAsStringAsync()).Result.Contains("true"))
                                        {
                                            // This flag is shared by all three uploads. The
                                            // package upload below resets it, so the publish step
                                            // runs only after the package itself uploaded.
                                            fileUploadStatus = true;
                                        }
                                        session.Log(string.Format("PublishCFD(): UploadFile fileUploadStatus:'{0}'", fileUploadStatus));
                                    }
                                }

                                // Upload the appointment callflow package
                                string sourceFile = Path.Combine(session["TempFolder"], cfdFileName);
                                session.Log(string.Format("PublishCFD() cfd file tempPath: '{0}'", sourceFile));
                                if (File.Exists(sourceFile))
                                {
                                    var multipart = new MultipartFormDataContent();
                                    multipart.Headers.ContentType.MediaType = "multipart/form-data";
                                    // The destination is relayPath plus the separator plus
                                    // appointment.zip, the same name the publish request uses.
                                    multipart.Add(new StringContent(relayPath + sSlash + "appointment.zip"), "destinationPath");
                                    multipart.Add(new StringContent("true"), "createPath");
                                    multipart.Add(new StringContent("true"), "overwriteFile");
                                    multipart.Add(new ByteArrayContent(File.ReadAllBytes(sourceFile)), "files", Path.GetFileName(sourceFile));
                                    httpCommand = "UploadFile";
                                    session.Log(string.Format("PublishCFD(): multipart : '{0}'", multipart.ToString()));
                                    fileUploadStatus = false;
                                    relayResponse = Task.Run(() => restClient.PostAsync(httpCommand, multipart)).Result;
                                    session.Log(string.Format("PublishCFD(): UploadFile Response StatusCode:'{0}', relayResponse IsSuccessStatusCode: '{1}' ", relayResponse.StatusCode, relayResponse.IsSuccessStatusCode));
                                    if (relayResponse.IsSuccessStatusCode)
                                    {
                                        if (Task.Run(() => relayResponse.Content.ReadAsStringAsync()).Result.Contains("true"))
                                        {
                                            fileUploadStatus = true;
                                        }
                                        session.Log(string.Format("PublishCFD(): UploadFile fileUploadStatus:'{0}'", fileUploadStatus));
                                    }

                                    // The publish, plugin upload and audio folder checks all run
                                    // only when this package upload was confirmed. A missing
                                    // package file skips all of them.
                                    if (fileUploadStatus)
                                    {
                                        // Publish the uploaded file
                                        httpCommand = "GUIInstallerCFDPublish/appointment.zip";
                                        // Unlike the first case, the URL names the callflow by the
                                        // uploaded destination name, appointment.zip.
                                        relayResponse = Task.Run(() => restClient.GetAsync(httpCommand)).Result;
                                        session.Log(string.Format("PublishCFD(): GUIInstallerCFDPublish Response StatusCode:'{0}', relayResponse IsSuccessStatusCode: '{1}' ", relayResponse.StatusCode, relayResponse.IsSuccessStatusCode));
                                        if (relayResponse.IsSuccessStatusCode)
                                        {
                                            // Parsed as a JSON boolean and only logged. A false
                                            // publish still lets the plugin upload and folder
                                            // checks run, while a non-boolean body throws into the
                                            // catch and skips them.
                                            cfdPublishStatus = JsonConvert.DeserializeObject<bool>(Task.Run(() => relayResponse.Content.ReadAsStringAsync()).Result);
                                            session.Log(string.Format("PublishCFD(): GUIInstallerCFDPublish cfdPublishStatus:'{0}'", cfdPublishStatus));
                                        }

                                        // Upload the appointment plugin
                                        string pluginFile = Path.Combine(session["TempFolder"], "PowerDialer.CFD.Appointment.dll");
                                        session.Log(string.Format("PublishCFD() cfd file tempPath: '{0}'", pluginFile));
                                        // The plugin goes next to the settings file under
                                        // cfdRootPath plus Appointment. A missing plugin file just
                                        // skips this upload, and the flag it sets is not read
                                        // afterwards.
                                        if (File.Exists(pluginFile))
                                        {
                                            multipart = new MultipartFormDataContent();
                                            multipart.Headers.ContentType.MediaType = "multipart/form-data";
                                            multipart.Add(new StringContent(cfdRootPath + "Appointment" + sSlash + "PowerDialer.CFD.Appointment.dll"), "destinationPath");
                                            multipart.Add(new StringContent("true"), "createPath");
                                            multipart.Add(new StringContent("true"), "overwriteFile");
                                            multipart.Add(new ByteArrayContent(File.ReadAllBytes(pluginFile)), "files", Path.GetFileName(pluginFile));
                                            httpCommand = "UploadFile";
                                            session.Log(string.Format("PublishCFD(): multipart : '{0}'", multipart.ToString()));
                                            relayResponse = Task.Run(() => restClient.PostAsync(httpCommand, multipart)).Result;
                                            session.Log(string.Format("PublishCFD(): UploadFile Response StatusCode:'{0}', relayResponse IsSuccessStatusCode: '{1}' ", relayResponse.StatusCode, relayResponse.IsSuccessStatusCode));
                                            if (relayResponse.IsSuccessStatusCode)
                                            {
                                                if (Task.Run(() => relayResponse.Content.ReadAsStringAsync()).Result.Contains("true"))
                                                {
                                                    fileUploadStatus = true;
                                                }
                                                session.Log(string.Format("PublishCFD(): UploadFile fileUploadStatus:'{0}'", fileUploadStatus));
                                            }
                                        }

                                        // Make sure the audio folders exist
                                        if (serverOS.Contains("WINDOWS"))
                                        {
                                            // The installer runs on Windows, so Path.Combine joins
                                            // with backslashes; with cfdRootPath C:\CFD this gives
                                            // C:\CFD\Play Announcement\Audio.
                                            playAnnouncementAudioPath = Path.Combine(cfdRootPath, "Play Announcement", "Audio");
                                            transferCallAudioPath = Path.Combine(cfdRootPath, "TransferCall", "Audio");
                                        }
                                        else
                                        {
                                            // For other servers the separator is written out,
                                            // because Path.Combine on the installer machine would
                                            // insert backslashes. With cfdRootPath /cfd this gives
                                            // /cfd/Play Announcement/Audio.
                                            playAnnouncementAudioPath = cfdRootPath + "/Play Announcement/Audio";
                                            transferCallAudioPath = cfdRootPath + "/TransferCall/Audio";
                                        }

                                        // Each folder path is UTF-8 and base64 encoded, like the
                                        // permission request in the first case, so the space in
                                        // Play Announcement is not placed raw in the URL.
                                        string playAnnouncementFolder = Convert.ToBase64String(System.Text.Encoding.UTF8.GetBytes(playAnnouncementAudioPath));
                                        // settingsText is reused to hold the parameter string; the
                                        // settings file was already written, so its earlier
                                        // contents are no longer needed. The list uses the same
                                        // alternating name and value layout as the permission
                                        // request.
                                        settingsText = BuildJsonParameterList(new List<string>() { "directoryPath", playAnnouncementFolder, "createIfNotExists", "true" }, session);
                                        httpCommand = "DirectoryExists/" + settingsText;
                                        // A non-success status is neither logged nor treated as an
                                        // error here, and the second folder request still follows.
                                        relayResponse = Task.Run(() => restClient.GetAsync(httpCommand)).Result;
                                        if (relayResponse.IsSuccessStatusCode)
                                        {
                                            // directoryExists is overwritten by the second request
                                            // below, so it only ever feeds the two log lines.
                                            directoryExists = JsonConvert.DeserializeObject<bool>(Task.Run(() => relayResponse.Content.ReadAsStringAsync()).Result);
                                            session.Log(string.Format("PublishCFD(): DirectoryExists playAnnouncementDirectoryExists:'{0}'", directoryExists));
                                        }

                                        string transferCallFolder = Convert.ToBase64String(System.Text.Encoding.UTF8.GetBytes(transferCallAudioPath));
                                        settingsText = BuildJsonParameterList(new List<string>() { "directoryPath", transferCallFolder, "createIfNotExists", "true" }, session);
                                        httpCommand = "DirectoryExists/" + settingsText;
                                        relayResponse = Task.Run(() => restClient.GetAsync(httpCommand)).Result;
                                        if (relayResponse.IsSuccessStatusCode)
                                        {
                                            directoryExists = JsonConvert.DeserializeObject<bool>(Task.Run(() => relayResponse.Content.ReadAsStringAsync()).Result);
                                            session.Log(string.Format("PublishCFD(): DirectoryExists transferCallDirectoryExists:'{0}'", directoryExists));
                                        }
                                    }
                                }
                            }
                        }
                        break;
                    // Any other product name uploads nothing and still reaches the Success return.
                    default:
                        break;
                }
            }
            catch (Exception ex)
            {
                // Only the message is logged, not the stack trace. For failures inside the
                // blocking .Result calls, this is the AggregateException's message rather than the
                // inner error's.
                session.Log(string.Format("PublishCFD(): Error: '{0}'", ex.Message));
            }
            // Returning Success on every path lets Windows Installer continue even when nothing
            // was uploaded or published, so failures show only in the session log.
            return ActionResult.Success;
        }
    }
}

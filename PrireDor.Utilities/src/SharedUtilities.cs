/*
 * Installer and updater helpers for a relay service on Windows and Linux. They cover console and
 * file logging, reading and writing the relay's settings file, running the relay as a systemd unit
 * or a Windows service, firewall and utility setup, host identity lookups, and finding the
 * phone-system install paths. Shell work goes through BashCmd, which echoes the command and
 * returns its output, or an empty string when the call throws. Many public methods catch
 * exceptions and report through a bool result plus an out error string instead of throwing. File
 * logging depends on the static LogFullPath, so WriteInit must run before WriteInfo or WriteError
 * can append to disk. The Linux restart chains LinuxDaemonStop and LinuxDaemonStart, which both
 * poll IsDaemonRunning.
 */
using Microsoft.Win32;
using Serilog;
using System;
using System.Collections.Generic;
using System.Data;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Management;
using System.Net;
using System.Net.Http;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.ServiceProcess;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;

namespace PrireDor.Utilities
{
    public class SharedUtilities
    {
        /// <summary>
        /// Linux install layout. The relay folder, its Logs folder and both settings files sit
        /// under the root, and the systemd folder plus unit file name locate the daemon definition.
        /// </summary>
        public const string LINUX_LANVOLIX_ROOT_PATH = "/opt/lanvolix";
        public const string LINUX_SETUP_ROOT_PATH = "/opt/lanvolix";
        public const string LINUX_RELAY_ROOT_PATH = "/opt/lanvolix/relay";
        public const string LINUX_LOGS_ROOT_PATH = "/opt/lanvolix/relay/Logs";
        /// <summary>
        /// ReadAppSettings and WriteAppSettings use this file on any platform that GetPlatform does
        /// not report as Windows. GetNginxConfPath instead writes into the ".new" file declared
        /// below.
        /// </summary>
        public const string LINUX_CONFIG_PATH = "/opt/lanvolix/relay/appsettings.json";
        public const string LINUX_CONFIG_NEW_PATH = "/opt/lanvolix/relay/appsettings.json.new";
        public const string LINUX_DAEMON_SERVICE_PATH = "/etc/systemd/system";
        public const string LINUX_DAEMON_SERVICE_FILE = "lanvolix_relay.service";

        /// <summary>
        /// Windows layout, using forward slashes, which the .NET file APIs accept on Windows.
        /// WIN_SERVICE_NAME is the service controller name used by every WinService method.
        /// </summary>
        public const string WIN_LANVOLIX_ROOT_PATH = "C:/Program Files/LanvoLix";
        public const string WIN_SETUP_ROOT_PATH = "C:/Program Files/LanvoLix";
        public const string WIN_RELAY_ROOT_PATH = "C:/Program Files/LanvoLix/3CX LanvoLix Relay";
        public const string WIN_LOGS_ROOT_PATH = "C:/Program Files/LanvoLix/3CX LanvoLix Relay/Logs";
        public const string WIN_CONFIG_PATH = "C:/Program Files/LanvoLix/3CX LanvoLix Relay/appsettings.json";
        public const string WIN_SERVICE_NAME = "3CX LanvoLix PrireDor";

        /// <summary>
        /// Kept as a string because it is only concatenated into URLs, both for the real URL and
        /// for the padding width in BuildPbxUrl.
        /// </summary>
        public const string DEFAULT_RELAY_PORT = "8801";
        /// <summary>
        /// One HttpClient per instance, reused by every GetContentForFile call instead of being
        /// created per request.
        /// </summary>
        private readonly HttpClient client = new HttpClient();
        /// <summary>
        /// Static, so one log file path is shared by all instances. While it is empty or its folder
        /// is missing, LogToFile writes nothing and logging goes only to the console.
        /// </summary>
        public static string LogFullPath { get; set; } = "";
        /// <summary>
        /// Instance field that LinuxDaemonRestart passes as the out target of LinuxDaemonStop, so
        /// the stop error stays readable after the call.
        /// </summary>
        private string error = string.Empty;
        public enum ServiceState { start, stop }
        public enum Action { Install, Update }

        public void WriteInit(string logFullPath)
        {
            // Sets the static path that every later WriteInfo and WriteError call appends to, for
            // all instances.
            LogFullPath = logFullPath;
        }
        private static async Task LogToFile(string logType, string msg)
        {
            // The file is only appended to when its folder already exists. File.AppendText creates
            // a missing file but not a missing folder, so this check keeps logging from throwing
            // on a bad path.
            if (Directory.Exists(Path.GetDirectoryName(LogFullPath)))
            {
                using (StreamWriter w = File.AppendText(LogFullPath))
                {
                    var now = System.DateTime.Now;
                    // Each entry has the form "<short date>:<short time>  <type>  <message>", with
                    // the culture-dependent short formats and two spaces between the fields.
                    await w.WriteLineAsync($"{now.ToShortDateString()}:{now.ToShortTimeString()}  {logType}  {msg}");
                }
            }
        }

        public async void WriteError(string error)
        {
            // Red console output first, then the same text goes to the log file tagged "ERR".
            Console.ForegroundColor = ConsoleColor.Red;
            Console.WriteLine(error);
            Console.ResetColor();
            await LogToFile("ERR", error);
        }
        public async void WriteInfo(string info)
        {
            // A blank line separates each info message on the console. The message is shown in
            // green, then logged to the file tagged "INF".
            Console.WriteLine(Environment.NewLine);
            Console.ForegroundColor = ConsoleColor.Green;
            Console.WriteLine(info);
            Console.ResetColor();
            await LogToFile("INF", info);
        }
        public bool PromptConfirmation(string confirmText)
        {
            Console.Write(confirmText + " [y/n] : ");
            // Reads a single key without waiting for Enter. Only Y, in either case, counts as yes,
            // and any other key is no.
            ConsoleKey result = Console.ReadKey(false).Key;
            Console.WriteLine();
            return (result == ConsoleKey.Y);
        }
        public string BuildPbxUrl(string ip)
        {
            string pbxValue = "https://" + ip + ":" + DEFAULT_RELAY_PORT;
            try
            {
                var maxLength = ("https://999.999.999.999:" + DEFAULT_RELAY_PORT).Length;

                // After padding, any platform newline sequence inside the value is removed. This
                // can make the result shorter than the padded width.
                pbxValue = pbxValue.PadRight(maxLength, ' ').Replace(System.Environment.NewLine, string.Empty);
            }
            catch (Exception) { }
            return pbxValue;
        }
        public void ShowRestartingMsg(int count)
        {
            try
            {
                // Waits 1 s, then writes count dots 500 ms apart and one final dot. With count 5
                // that is about 3.5 s and six dots.
                Thread.Sleep(1000);
                Console.Write("Restarting service");

                for (int i = 0; i < count; i++)
                {
                    Console.Write(".");
                    Thread.Sleep(500);
                }
                Console.WriteLine(".");
            }
            catch (Exception) { }
        }
        /// <summary>
        /// Returns the settings file text. It returns an empty string when the file is missing or
        /// reading fails, and only the failure case sets error.
        /// </summary>
        public string ReadAppSettings(out string error)
        {
            string strContent = string.Empty;
            string appSettingsPath = string.Empty;
            error = string.Empty;

            try
            {
                var PlatForm = GetPlatform();
                // Windows uses the Program Files config. Every other platform, OSX included, uses
                // the Linux path.
                if (PlatForm == OSPlatform.Windows)
                    appSettingsPath = WIN_CONFIG_PATH;
                else
                    appSettingsPath = LINUX_CONFIG_PATH;

                if (File.Exists(appSettingsPath))
                {
                    // Reads the whole file in one pass and closes it before returning.
                    using (StreamReader sr = new StreamReader(appSettingsPath))
                    {
                        strContent = sr.ReadToEnd();
                    }
                }
            }
            catch (Exception ex) { error = ex.Message; }

            return strContent;
        }
        /// <summary>
        /// Overwrites the platform's settings file with config. It returns true only when the write
        /// finished, and puts the exception message in error otherwise.
        /// </summary>
        public bool WriteAppSettings(string config, out string error)
        {
            bool Result = false;
            string appSettingsPath = string.Empty;
            error = string.Empty;

            try
            {
                var PlatForm = GetPlatform();
                if (PlatForm == OSPlatform.Windows)
                    appSettingsPath = WIN_CONFIG_PATH;
                else
                    appSettingsPath = LINUX_CONFIG_PATH;

                // The StreamWriter creates or truncates the file as soon as it opens, before
                // config is inspected or written.
                using (StreamWriter sw = new StreamWriter(appSettingsPath))
                {
                    // Only the exact text "Debug": "false", with one space after the colon, is
                    // replaced by the two TcxEvents settings. Other spacing or a "true" value is
                    // written unchanged.
                    if (config.Contains("\"Debug\":"))
                    {
                        config = config.Replace(@"""Debug"": ""false""", @"""TcxEventsEnable"": ""true"",""TcxAllEvents"": ""False""");
                    }
                    sw.Write(config);
                }
                Result = true;
            }
            catch (Exception ex) { error = ex.Message; }
            return Result;
        }
        public string GetPublicIpAddress()
        {
            // Returned unchanged when the lookup fails or its output is not four dot-separated
            // parts.
            string PublicIP = "PublicFQDN";

            try
            {
                // Asks a public DNS resolver for the address it sees this host coming from. The
                // output is taken as the public address only if it splits into exactly four parts
                // on '.'.
                string result = BashCmd("dig +short myip.opendns.com @resolver1.opendns.com");
                if (!string.IsNullOrWhiteSpace(result))
                {
                    if (result.Split('.').Length == 4)
                        PublicIP = result;
                }
            }
            catch (Exception) { }

            return PublicIP;
        }
        public string GetPrivateIpAddress()
        {
            // Returned unchanged when hostname gives nothing usable.
            string PrivateIP = "PrivateIP";

            try
            {
                // "hostname -I" lists the host's addresses separated by spaces. Only the first one
                // is taken, and only if it has four dot-separated parts, so a leading IPv6 address
                // falls back to the placeholder.
                string result = BashCmd($"hostname -I");
                if (!string.IsNullOrWhiteSpace(result))
                {
                    string[] parts = result.Split(" ");
                    if (parts[0].Split('.').Length == 4)
                        PrivateIP = parts[0];
                }
            }
            catch (Exception) { }

            return PrivateIP;
        }


        /// <summary>
        /// Copies the unit file shipped in the relay's Services folder into the systemd folder,
        /// overwriting any existing copy. It does not run enable or reload.
        /// </summary>
        public bool CopySystemdServiceFile(out string error)
        {
            bool result = false;
            error = string.Empty;
            try
            {
                string sourcePath = $"{LINUX_RELAY_ROOT_PATH}/Services";
                string destPath = LINUX_DAEMON_SERVICE_PATH;

                // The source folder, the destination folder and then the source file are checked
                // in order. The first one missing stops the copy, and the message goes both to the
                // console and to error.
                if (!Directory.Exists(sourcePath))
                {
                    Console.WriteLine($"Error:  Source path not found: {sourcePath}");
                    error = $"Source path not found: {sourcePath}";
                    return false;
                }
                if (!Directory.Exists(destPath))
                {
                    Console.WriteLine($"Error:  Destination path not found: {destPath}");
                    error = $"Destination path not found: {destPath}";
                    return false;
                }

                if (!File.Exists(sourcePath + "/" + LINUX_DAEMON_SERVICE_FILE))
                {
                    Console.WriteLine($"Error:Source file does not exist:  {sourcePath}/{LINUX_DAEMON_SERVICE_FILE}");
                    error = $"Source file does not exist:  {sourcePath}/{LINUX_DAEMON_SERVICE_FILE}";
                    return false;
                }

                File.Copy(sourcePath + "/" + LINUX_DAEMON_SERVICE_FILE, destPath + "/" + LINUX_DAEMON_SERVICE_FILE, true);
                Console.WriteLine($"Copied file from {sourcePath}/{LINUX_DAEMON_SERVICE_FILE} to {destPath}/{LINUX_DAEMON_SERVICE_FILE}");

                result = true;
            }
            catch (Exception ex) { error = $"{ex.Message}, Inner Exceptions is: {ex.InnerException}, exx: {ex}"; }

            return result;
        }
        /// <summary>
        /// Writes the unit file directly and then enables it. Its paths and name are typed as
        /// literals rather than taken from the LINUX_* constants, so both must be kept in step by
        /// hand.
        /// </summary>
        public bool CreateRelayDaemonServiceFile(out string error)
        {
            bool Result = false;
            error = string.Empty;

            try
            {
                // On Linux this is "\n", the line ending systemd expects.
                string newline = Environment.NewLine;
                string fullPath = "/etc/systemd/system/lanvolix_relay.service";

                StringBuilder unitContent = new StringBuilder();
                unitContent.Append("[Unit]" + newline);
                unitContent.Append("Description=LanvoLix Relay Service" + newline);
                unitContent.Append(newline);

                unitContent.Append("[Service]" + newline);
                unitContent.Append("WorkingDirectory=/opt/lanvolix/relay" + newline);
                unitContent.Append("ExecStart=/opt/lanvolix/relay/PrireDorHost" + newline);
                // Restart=always with RestartSec=10 makes systemd restart the process 10 seconds
                // after any exit.
                unitContent.Append("Restart=always" + newline);
                unitContent.Append("# Restart service after 10 seconds if the Relay service crashes:" + newline);
                unitContent.Append("RestartSec=10" + newline);
                unitContent.Append("SyslogIdentifier=lanvolix_relay" + newline);
                unitContent.Append("User=root" + newline);
                unitContent.Append("Environment=ASPNETCORE_ENVIRONMENT=Production" + newline);
                unitContent.Append("Environment=DOTNET_PRINT_TELEMETRY_MESSAGE=false" + newline);
                unitContent.Append(newline);
                unitContent.Append("[Install]" + newline);
                unitContent.Append("WantedBy=multi-user.target" + newline);

                // Writes the whole unit at once, replacing an existing file. Writing into
                // /etc/systemd/system needs root.
                File.WriteAllText(fullPath, unitContent.ToString());

                //Activate service
                BashCmd($"sudo systemctl enable lanvolix_relay.service");               

                // BashCmd returns output rather than throwing, so true here means the file was
                // written, whether or not the enable command worked.
                Result = true;
            }
            catch (Exception ex) { error = ex.Message; }

            return Result;
        }
        public void DeleteDaemonServiceFile()
        {
            // Removes only the unit file. It does not stop or disable the service first.
            BashCmd($"sudo rm /etc/systemd/system/lanvolix_relay.service");
        }
        public bool IsDaemonRunning()
        {
            string result = BashCmd($"sudo systemctl status lanvolix_relay.service --no-pager");
            // A substring test on the status text. Output containing "running" anywhere counts as
            // running, and empty output from a failed command counts as not running.
            return result.Contains("running");
        }
        /// <summary>
        /// Returns true only if the daemon was running and stopped within the polling window. A
        /// missing unit file or a daemon that is already stopped leaves the result false.
        /// </summary>
        public bool LinuxDaemonStop(int processId, out string error)
        {
            bool result = false;
            error = string.Empty;

            try
            {
                if (File.Exists("/etc/systemd/system/lanvolix_relay.service"))
                {
                    WriteInfo("Check if relay is running");
                    if (IsDaemonRunning())
                    {
                        WriteInfo("Shutting down relay...");

                        BashCmd($"systemctl stop lanvolix_relay.service");

                        int tryCount = 0;
                        // Polls up to 10 times, 3 s apart, so it waits about 30 s at most. The
                        // loop ends as soon as IsDaemonRunning reports false.
                        while (!result && tryCount < 10)
                        {
                            tryCount++;
                            Console.WriteLine("waiting for Relay to stop...");
                            Thread.Sleep(3000);
                            result = !IsDaemonRunning();
                        }

                        // The process is waited on or killed only after systemd reports a stop,
                        // and only when a non-zero id was given. KillProcess can block for up to
                        // 60 s.
                        if (result && processId != 0) KillProcess(processId);
                        if (result) WriteInfo("Daemon has shut down.");
                    }
                }
            }
            catch (Exception ex) { error += ex.Message + Environment.NewLine; }

            return result;
        }
        /// <summary>
        /// Returns true if the daemon was already running or started within about 30 s. A missing
        /// unit file returns false, and exceptions are swallowed.
        /// </summary>
        public bool LinuxDaemonStart()
        {
            bool result = false;

            try
            {
                if (File.Exists("/etc/systemd/system/lanvolix_relay.service"))
                {
                    WriteInfo("Check if Relay is running");

                    if (!IsDaemonRunning())
                    {
                        WriteInfo("Starting Relay...");

                        BashCmd($"systemctl start lanvolix_relay.service");

                        int tryCount = 0;
                        // Same polling as the stop path: 10 checks, 3 s apart. It ends as soon as
                        // IsDaemonRunning reports true.
                        while (!result && tryCount < 10)
                        {
                            tryCount++;
                            Console.WriteLine("waiting for Relay to start...");
                            Thread.Sleep(3000);
                            result = IsDaemonRunning();
                        }

                        if (!result) 
                            WriteError("Relay failed to start");
                        else
                            Console.WriteLine("Relay has started");
                    }
                    else
                    {
                        WriteInfo("Relay is running");
                        result = true;  //Already running
                    }
                }
            }
            catch (Exception ex) { }

            return result;
        }
        public bool LinuxDaemonRestart(int processId)
        {
            bool result = false;
            try
            {
                // With 5 this adds about 3.5 s of console dots before the stop begins.
                ShowRestartingMsg(5);
                Log.Warning($"Shutting down Relay daemon {LINUX_DAEMON_SERVICE_FILE}");

                // A failed stop is only logged. The start is still tried, and the result reflects
                // the start alone.
                if (!LinuxDaemonStop(processId, out error))
                {
                    Log.Error("Relay daemon {serviceName} failed to stop", LINUX_DAEMON_SERVICE_FILE);
                }

                Log.Information("Starting Relay daemon {serviceName}", LINUX_DAEMON_SERVICE_FILE);
                if (LinuxDaemonStart())
                {
                    result = true;
                    Log.Information("Relay daemon {serviceName} has started", LINUX_DAEMON_SERVICE_FILE);
                }                
                else
                    Log.Error("Relay daemon failed to start.  Error: {error}", error);
            }
            catch (Exception ex) 
            {
                // Logs the stored stop error and not the caught exception's message.
                Log.Error("Relay daemon failed to restart.  Error: {error}", error);
            }

            return result;
        }


        #region Windows Service
        /// <summary>
        /// Any exception, including a service that is not installed, reads as not running.
        /// </summary>
        public bool WinServiceIsRunning()
        {
            bool result = false;
            try
            {
                using (ServiceController sc = new ServiceController(WIN_SERVICE_NAME))
                {
                    if (sc.Status.Equals(ServiceControllerStatus.Running))
                        result = true;
                }
            }
            catch (Exception ex) { }

            return result;
        }
        public bool WinServiceStart()
        {
            bool result = false;
            try
            {
                Log.Warning($"Starting Windows Service {WIN_SERVICE_NAME}");

                // Start is followed by a blocking wait of up to 30 s. A timeout throws and is
                // logged, so the method returns false.
                TimeSpan timeout = TimeSpan.FromSeconds(30);
                using (ServiceController sc = new ServiceController(WIN_SERVICE_NAME))
                {
                    sc.Start();
                    sc.WaitForStatus(ServiceControllerStatus.Running, timeout);
                    if (sc.Status.Equals(ServiceControllerStatus.Running))
                        result = true;
                }
            }
            catch (Exception ex) { Log.Error("Error starting Relay: {error}", ex.Message); }

            return result;
        }
        public void WinServiceStop()
        {
            try
            {
                Log.Warning($"Shutting down Windows Service {WIN_SERVICE_NAME}");
                using (ServiceController sc = new ServiceController(WIN_SERVICE_NAME))
                {
                    // Stop on a service that is already stopped throws InvalidOperationException,
                    // which is logged here and not rethrown.
                    sc.Stop();
                    sc.WaitForStatus(ServiceControllerStatus.Stopped, TimeSpan.FromSeconds(30));
                }
            }
            catch (Exception ex) { Log.Error("Error stopping Relay: {error}", ex.Message); }
        }
        public bool WinServiceExists(string serviceName)
        {
            var result = false;
            try
            {
                var SCs = ServiceController.GetServices();
                // Compares against the short ServiceName, not the display name, using ordinal,
                // case-sensitive Equals.
                result = SCs.Any(s => s.ServiceName.Equals(serviceName));
            }
            catch (Exception ex) { Log.Error("Error checking if service exists: " + ex.Message); }

            return result;
        }
        /// <summary>
        /// Stops the service, waiting up to 30 seconds. If it is still not stopped, it finds and
        /// kills the hosting process, waits two seconds, then starts the service again. Only
        /// invalid-operation and timeout exceptions are caught here; others reach the caller. A
        /// stop that times out goes on to the kill.
        /// </summary>
        public void WinServiceRestart()
        {
            try
            {
                using (ServiceController sc = new ServiceController(WIN_SERVICE_NAME))
                {
                    // Check if the service is running
                    if (sc.Status != ServiceControllerStatus.Stopped && sc.Status != ServiceControllerStatus.StopPending)
                    {
                        sc.Stop();
                        try
                        {
                            sc.WaitForStatus(ServiceControllerStatus.Stopped, TimeSpan.FromSeconds(30));
                        }
                        catch (System.ServiceProcess.TimeoutException)
                        {
                            Console.WriteLine("Timeout: Service did not stop in the expected time.");
                        }
                    }

                    if (sc.Status != ServiceControllerStatus.Stopped)
                    {
                        // GetServiceProcessId throws when the service is not found, and that plain
                        // Exception is not one of the types caught below.
                        var procId = GetServiceProcessId(WIN_SERVICE_NAME);
                        Process runningProcess = Process.GetProcessById(procId);
                        runningProcess.Kill();
                    }


                    // Give some time for the process to terminate
                    Thread.Sleep(2000);

                    // Restart the service
                    if (sc.Status != ServiceControllerStatus.Running)
                    {
                        sc.Start();
                        sc.WaitForStatus(ServiceControllerStatus.Running, TimeSpan.FromSeconds(30));
                    }
                }
            }
            catch (InvalidOperationException ex)
            {
                Console.WriteLine($"Error managing service: {ex.Message}");
            }
            catch (System.ServiceProcess.TimeoutException)
            {
                Console.WriteLine("Timeout: Service did not start in the expected time.");
            }
        }
        /// <summary>
        /// Looks up the service's hosting process id through the WMI Win32_Service class. It throws
        /// when no service has that exact Name.
        /// </summary>
        public int GetServiceProcessId(string serviceName)
        {
            // Backslashes and single quotes are escaped so the name stays inside the quoted WQL
            // string. For example, O'Svc becomes O\'Svc. A null name leaves the value null, which
            // interpolates as empty text.
            string safeServiceName = serviceName?.Replace("\\", "\\\\").Replace("'", "\\'");
            using var searcher = new ManagementObjectSearcher($"SELECT ProcessId FROM Win32_Service WHERE Name = '{safeServiceName}'");
            var service = searcher.Get().Cast<ManagementObject>().FirstOrDefault();

            if (service != null)
            {
                // WMI returns ProcessId boxed as uint, so it is unboxed to uint first and then
                // converted to int.
                uint processId = (uint)service["ProcessId"];
                return (int)processId;
            }
            else
            {
                throw new Exception("Service not found");
            }
        }
        #endregion



        /// <summary>
        /// The name is checked before it is placed in a shell command line. which printing any path
        /// counts as installed, and empty output counts as not installed.
        /// </summary>
        public bool IsUtilitiyInstalled(string utilityName, out string error)
        {
            bool result = false;
            error = string.Empty;

            try
            {
                // Letters, digits and . _ + - are the only characters allowed. Spaces, slashes and
                // shell metacharacters are rejected before reaching BashCmd.
                if (string.IsNullOrWhiteSpace(utilityName) || !Regex.IsMatch(utilityName, @"^[A-Za-z0-9._+-]+$"))
                {
                    error = $"Invalid utility name: {utilityName}";
                    return false;
                }

                var strResult = BashCmd($"sudo which {utilityName}");

                if (!string.IsNullOrWhiteSpace(strResult))
                    result = true;
            }
            catch (Exception ex) { error = ex.Message; }

            return result;
        }
        public void InstallUtility(string utilityName)
        {
            // Downloads a fixed tar archive into the relay folder and unpacks it into /usr/bin.
            // Both steps need root, and their output is not checked.
            BashCmd($"sudo wget -O /opt/lanvolix/relay/unzip.tar https://installers.lanvolix.example/Downloads/Utilities/unzip.tar");
            BashCmd($"sudo tar -xvf /opt/lanvolix/relay/unzip.tar -C /usr/bin");
        }
        public string BashCmd(string cmd)
        {
            string result = string.Empty;
            try
            {
                // Every command is echoed to the console before it runs.
                Console.Write("Bash command: " + cmd + System.Environment.NewLine);
                result = ShellHelper.Bash(cmd);
            }
            catch (Exception ex) { Console.WriteLine(ex.Message); }

            return result;
        }

        /// <summary>
        /// Returns true once the commands have been sent. The shell output is not checked for
        /// errors.
        /// </summary>
        public bool OpenFirewallPort(string port, out string error)
        {
            var Result = false;
            error = string.Empty;

            try
            {
                // Allows one to five digits only. This keeps the value safe to splice into the
                // shell commands below, but the number range is not checked.
                if (string.IsNullOrWhiteSpace(port) || !Regex.IsMatch(port, @"^\d{1,5}$"))
                {
                    error = $"Invalid port: {port}";
                    return false;
                }

                WriteInfo("Check if iptables port " + port + " is open");
                // grep matches the whole "dpt:port" word, so an existing 8080 rule doesn't count as
                // one for port 80.
                var strResult = BashCmd($"sudo iptables -nL | grep -w dpt:{port}");    //Check if the port is already open
                if (string.IsNullOrWhiteSpace(strResult))
                {
                    WriteInfo("Update iptables");
                    BashCmd("sudo iptables -A INPUT -p tcp --dport " + port + " --jump ACCEPT");
                    // iptables-save is called after the append so the current rule set is saved
                    // where netfilter-persistent restores it at boot.
                    BashCmd("sudo mkdir -p /etc/iptables && sudo iptables-save | sudo tee /etc/iptables/rules.v4");
                }

                // Sent on every call, whether or not the iptables rule already existed, and its
                // output is ignored.
                BashCmd($"sudo nft add rule inet filter input tcp dport {port} accept");

                Result = true;
            }
            catch (Exception ex) { error = ex.Message; }
            return Result;
        }

        /// <summary>
        /// Waits for the process to exit. A background task kills it if it is still alive after 60
        /// s. Returns true once the exit is seen, and false if the id has no live process.
        /// </summary>
        public bool KillProcess(int processId)
        {
            var result = false;
            try
            {
                Process process = Process.GetProcessById(processId);
                var cts = new CancellationTokenSource();
                // Started before the blocking wait so the kill can fire while WaitForExit is still
                // waiting.
                Task.Run(() => ScheduleKill(process, cts.Token));
                process.WaitForExit();
                result = true;
                // Cancelled after the exit so the pending delay ends and no kill reaches a process
                // id that may since be reused.
                cts.Cancel();
            }
            catch (Exception) { }
            return result;
        }
        public void ScheduleKill(Process process, CancellationToken token)
        {
            // Blocks this worker thread for 60 s. Cancelling the token makes Wait throw, which
            // ends the method before the kill.
            Task.Delay(60000, token).Wait();

            if (token.IsCancellationRequested)
                return;

            try
            {
                process.Kill();
            }
            catch (Exception) { }
        }
        public string GetCpuId()
        {
            string result = string.Empty;
            try
            {
                //Check what OS we are on
                var runtimeOs = Environment.OSVersion.ToString();
                // Only Windows hosts run a command. Others return an empty string.
                if (runtimeOs.Contains("Windows"))  //Windows requires a separate call to get the processsor ID...
                {
                    result = RunCommand("cmd", "/c wmic cpu get ProcessorId");
                    // Strips the column header, line breaks and spaces. On a machine with several
                    // processors, their ids end up joined into one string.
                    result = result.Replace("ProcessorId", "").Replace("\n", "").Replace("\r", "").Replace(" ", "");
                }
                else
                    result = String.Empty;
            }
            catch (Exception ex) { }

            return result;
        }
        public string GetDiskId()
        {
            string result = string.Empty;
            try
            {
                //Check what OS we are on
                var runtimeOs = Environment.OSVersion.ToString();
                
                if (runtimeOs.Contains("Windows"))  //Windows requires a separate call to get the Serial number...
                {
                    result = RunCommand("cmd", "/c wmic diskdrive get SerialNumber");
                    // Same cleanup as GetCpuId, plus dots are removed. The serial numbers of
                    // several drives are joined into one string.
                    result = result.Replace("SerialNumber", "").Replace("\n", "").Replace("\r", "").Replace(" ", "").Replace(".", "");
                }
                else if (runtimeOs.Contains("Unix"))
                {
                    result = "";
                }

            }
            catch (Exception ex) { }

            return result;
        }
        public string GetMacAddress()
        {
            string result = string.Empty;
            byte[] ba;
            try
            {
                foreach (var ni in NetworkInterface.GetAllNetworkInterfaces())
                {
                    // Takes the first Ethernet interface that is up, formatted as upper-case hex
                    // pairs joined by '-', for example "00-1A-2B-3C-4D-5E".
                    if (ni.NetworkInterfaceType == NetworkInterfaceType.Ethernet && ni.OperationalStatus == OperationalStatus.Up)
                    {
                        ba = ni.GetPhysicalAddress().GetAddressBytes();
                        result = string.Join("-", ba.Select(x => x.ToString("X2")).ToArray());
                        break;
                    }
                }

                if (string.IsNullOrWhiteSpace(result))
                    result = NetworkInterface.GetAllNetworkInterfaces().FirstOrDefault()?.GetPhysicalAddress()?.ToString();
            }
            catch (Exception ex) { }
            return result;
        }
        public string GetMachineName()
        {
            string result = string.Empty;
            try
            {
                result = Environment.MachineName;
            }
            catch (Exception ex) { }
            return result;
        }
        public string GetLocalIPAddress()
        {
            string result = string.Empty;
            try
            {
                // First IPv4 address that DNS gives for the host name, or null when there is none.
                result = Dns.GetHostEntry(Dns.GetHostName())
                    .AddressList
                    .Where(ip => ip.AddressFamily == AddressFamily.InterNetwork)
                    .Select(ip => ip.ToString())
                    .FirstOrDefault();

                if (string.IsNullOrWhiteSpace(result))
                {
                    using (Socket socket = new Socket(AddressFamily.InterNetwork, SocketType.Dgram, ProtocolType.IP))
                    {
                        // Connecting a UDP socket sends no packet. It only makes the OS pick a
                        // local endpoint, so the address shows the interface on the default route
                        // to that external address.
                        socket.Connect("8.8.8.8", 65530);
                        IPEndPoint endPoint = socket.LocalEndPoint as IPEndPoint;
                        result = endPoint.Address.ToString();
                    }
                }
            }
            catch (Exception) { }

            return result;
        }
        private static string RunCommand(string cmd, string arg)
        {
            ProcessStartInfo startInfo = new ProcessStartInfo
            {
                FileName = cmd,
                Arguments = arg,
                RedirectStandardOutput = true,
                UseShellExecute = false,
                CreateNoWindow = true
            };

            // Only standard output is read to its end before the process is disposed. Standard
            // error is not redirected.
            using (Process process = Process.Start(startInfo))
            {
                using (StreamReader reader = process.StandardOutput)
                {
                    return reader.ReadToEnd();
                }
            }
        }

        /// <summary>
        /// Returns false with a message when the source is missing or the destination folder does
        /// not exist.
        /// </summary>
        public bool CopyFile(string source, string destination, out string error)
        {
            var result = false;
            error = string.Empty;

            try
            {
                if (!File.Exists(source))
                {
                    error = $"File {source} not found.";
                    return false;
                }

                var destDir = Path.GetDirectoryName(destination);
                // A bare file name gives an empty directory, which Directory.Exists reports as
                // missing, so a path with a folder is required.
                if (!Directory.Exists(destDir))
                {
                    error = $"Directory {destDir} not found.";
                    return false;
                }

                // Copies without overwrite, so an existing destination throws. The exception
                // message then becomes error and the method returns false.
                File.Copy(source, destination);
                result = true;
            }
            catch (Exception ex) { error = ex.Message; }

            return result;
        }
        public bool CreateDirectory(string dir, out string error)
        {
            var result = false;
            error = string.Empty;

            try
            {
                // Returns true when the folder already exists or was created.
                // Directory.CreateDirectory also creates any missing parent folders.
                if (!Directory.Exists(dir))
                    Directory.CreateDirectory(dir);
                result = true;
            }
            catch (Exception ex) { error = ex.Message; }

            return result;
        }

        public OSPlatform GetPlatform()
        {
            // Any OS that is neither Windows nor Linux is reported as OSX, with FreeBSD included.
            if (RuntimeInformation.IsOSPlatform(OSPlatform.Windows))
                return OSPlatform.Windows;
            else if (RuntimeInformation.IsOSPlatform(OSPlatform.Linux))
                return OSPlatform.Linux;
            else
                return OSPlatform.OSX;
        }

        /// <summary>
        /// Returns an empty string on a non-success status or an exception. Both cases write an
        /// error message.
        /// </summary>
        public async Task<string> GetContentForFile(string updaterPath)
        {
            string strContent = string.Empty;

            try
            {
                // Uses the shared client field, so every call goes through the same HttpClient.
                HttpResponseMessage response = await client.GetAsync(updaterPath);
                if (response.IsSuccessStatusCode)
                {
                    strContent = await response.Content.ReadAsStringAsync();
                }
                else
                { WriteError($"GetContentForFile Msg:{response.StatusCode}"); }
            }
            catch (Exception ex) { WriteError("GetContentForFile Error " + ex.ToString()); }

            return strContent;
        }
        public string SplitCamelCase(string input)
        {
            // Puts a space before each upper-case ASCII letter and trims the leading one, for
            // example "NotFound" becomes "Not Found".
            return Regex.Replace(
                input,
                "([A-Z])",
                " $1",
                RegexOptions.Compiled).Trim();
        }
        public string GetHttpResponseStatus(HttpResponseMessage response)
        {
            // Numeric code plus the spaced enum name, for example 404 gives "404 Not Found".
            return (int)response.StatusCode + " " + SplitCamelCase(response.StatusCode.ToString());
        }
        public string GetDigits(string input)
        {
            // Keeps only the characters that char.IsDigit accepts, in order, so "a1b-2c3" becomes
            // "123".
            return new string(input.Where(c => char.IsDigit(c)).ToArray());
        }
        /// <summary>
        /// Requires charCount of at least 4 and a character set able to supply each class, because
        /// the loop only exits once all four classes appear.
        /// </summary>
        public string GeneratePassword(int charCount, string passChars = "")
        {
            if (string.IsNullOrWhiteSpace(passChars))
                passChars = @"abcdefghijklmnopqrstuvwxyzABCDEFGHIJKLMNOPQRSTUVWXYZ0123456789!@#$%^&*()_+";

            string password = string.Empty;

            while (true)
            {
                password = string.Empty;
                for (int i = 0; i < charCount; i++)
                    password += passChars[RandomNumberGenerator.GetInt32(passChars.Length)];

                bool bLower = false, bUpper = false, bDigit = false, bSymbol = false;

                foreach (char c in password)
                {
                    if (Char.IsLower(c))
                        bLower = true;
                    else if (Char.IsUpper(c))
                        bUpper = true;
                    else if (Char.IsDigit(c))
                        bDigit = true;
                    else if (Char.IsSymbol(c))
                        bSymbol = true;
                }

                // Non-short-circuit & over bools. Any missing class discards the whole password
                // and draws a new one.
                if (bLower & bUpper & bDigit & bSymbol)
                {
                    break;
                }
            }

            return password;
        }

        /// <summary>
        /// Scans each folder that whereis reports. A later var= line or DLL folder replaces an
        /// earlier one; the defaults fill only what no folder or line has given. The result goes
        /// into the new settings file even when nothing was found.
        /// </summary>
        public void GetNginxConfPath()
        {
            string path = string.Empty, PSIniPath = string.Empty, sysPath = string.Empty;
            try
            {
                // whereis prints "name: path1 path2 ...". Cutting from field 2 on keeps only the
                // paths, and these are then split on spaces and newlines.
                string result = BashCmd("whereis 3cxpbx | cut -d' ' -f2-");

                Console.WriteLine("3CX located Paths: " + result);
                var searchResults = result.Split(new[] { ' ', '\n' }, StringSplitOptions.RemoveEmptyEntries);
                Console.WriteLine(searchResults.Count());

                if (searchResults != null && searchResults.Count() > 0)
                {
                    Console.WriteLine("Before for loop");
                    foreach (var fldPath in searchResults)
                    {
                        string filename = Path.Combine(fldPath, "3cxpbx.conf").Replace("\\", "/");

                        if (File.Exists(filename))
                        {
                            Console.WriteLine("3cxpbx.conf file is exist");
                            // Read lines starting with 'var='
                            foreach (var line in File.ReadLines(filename))
                            {
                                Console.WriteLine(line);
                                if (line.StartsWith("var="))
                                {
                                    // Takes the text between the first and second '=', so
                                    // "var=/data/pbx" gives "/data/pbx" and anything after a
                                    // second '=' is dropped.
                                    string value = line.Split('=')[1].Trim();
                                    Console.WriteLine(value);

                                    string operationalPath = Path.Combine(value, "Bin");
                                    Console.WriteLine(operationalPath);

                                    // A rooted value gives paths under value/Bin. Combining an
                                    // unrooted value with "bin" is still unrooted, so that case
                                    // ends at the default paths.
                                    if (Path.IsPathRooted(operationalPath))
                                    {
                                        sysPath = Path.Combine(operationalPath, "3CXPhoneSystem.ini");
                                        path = Path.Combine(operationalPath, "nginx/conf/nginx.conf");
                                    }
                                    else
                                    {
                                        operationalPath = Path.Combine(value, "bin");
                                        if (Path.IsPathRooted(operationalPath))
                                        {
                                            sysPath = Path.Combine(operationalPath, "3CXPhoneSystem.ini");
                                            path = Path.Combine(operationalPath, "nginx/conf/nginx.conf");
                                        }
                                        else
                                        {
                                            path = "/var/lib/3cxpbx/Bin/nginx/conf/nginx.conf";
                                            sysPath = "/var/lib/3cxpbx/Bin/3CXPhoneSystem.ini";
                                        }
                                    }
                                }
                                else if (string.IsNullOrEmpty(path))
                                {
                                    path = "/var/lib/3cxpbx/Bin/nginx/conf/nginx.conf";
                                    sysPath = "/var/lib/3cxpbx/Bin/3CXPhoneSystem.ini";
                                }
                            }
                        }
                        else if (string.IsNullOrEmpty(path))
                        {
                            path = "/var/lib/3cxpbx/Bin/nginx/conf/nginx.conf";
                            sysPath = "/var/lib/3cxpbx/Bin/3CXPhoneSystem.ini";
                        }


                        // A folder holding the DLL becomes PSIniPath, and that value is passed as
                        // CXAppPath below. Otherwise a default is used only when nothing has been
                        // found so far.
                        if (File.Exists(Path.Combine(fldPath, "3cxpscomcpp2.dll")))
                        {
                            PSIniPath = fldPath;
                        }
                        else if (string.IsNullOrEmpty(PSIniPath))
                        {
                            PSIniPath = "/usr/lib/3cxpbx";
                        }
                    }
                }
                // Argument order maps the DLL folder to CXAppPath, the nginx.conf path to
                // NginxConfPath and the .ini path to PSIniFilePath.
                UpdateJsonValue(SharedUtilities.LINUX_CONFIG_NEW_PATH, PSIniPath, path, sysPath);
            }
            catch (Exception ex)
            {
                Console.WriteLine("GetNginxConfPath: Exception-" + ex.Message);
            }
        }
        static void UpdateJsonValue(string filePath, string CXAppPath, string nginxConfPath, string PSIniFilePath)
        {
            try
            {
                // Read the JSON file
                string jsonContent = File.ReadAllText(filePath);

                // Parse the JSON content
                JsonNode jsonNode = JsonNode.Parse(jsonContent);

                // Navigate to the "3CX" section
                var threeCXSection = jsonNode["3CX"] as JsonObject;
                // Only an existing object under the "3CX" key is updated. Without it, the file is
                // still rewritten below, with the same content indented.
                if (threeCXSection != null)                
                {
                    // Update the path values
                    threeCXSection["CXAppPath"] = CXAppPath;
                    threeCXSection["PSIniFilePath"] = PSIniFilePath;
                    threeCXSection["NginxConfPath"] = nginxConfPath;

                }

                // Write the updated JSON content back to the file
                string updatedJsonContent = jsonNode.ToJsonString(new JsonSerializerOptions { WriteIndented = true });
                // Replaces the file with the re-serialized JSON, so its original formatting and
                // any comments are lost.
                File.WriteAllText(filePath, updatedJsonContent);

                Console.WriteLine("3CX paths updated successfully.");
            }
            catch (Exception ex)
            {
                // Read, parse and write failures, including a missing file, are only printed, and
                // the caller is not told.
                Console.WriteLine("An error occurred: " + ex.Message);
            }
        }
    }
}

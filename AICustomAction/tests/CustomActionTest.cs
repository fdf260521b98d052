/*
 * Gives every custom-action test a new, empty temp folder as the current folder, so the
 * Windows-style paths the actions use end up under it. On Linux "C:/Program Files/..." is a
 * relative path: "C:" becomes a folder inside the current one. A name written with backslashes is
 * a single file or folder name, because backslash is not a separator there. Dispose restores the
 * earlier current folder and removes the temp folder. Write, NewSession and Run are helpers for
 * laying files, building sessions and starting shell tools.
 */
using System;
using System.Diagnostics;
using System.IO;
using Microsoft.Deployment.WindowsInstaller;
using Xunit;

// The custom actions work in the current folder, which is process-wide: one test at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace AICustomAction.Tests
{
    /// <summary>
    /// Runs each test in a new temporary current folder, which stands for the Windows system drive.
    /// </summary>
    public abstract class CustomActionTest : IDisposable
    {
        /// <summary>
        /// Relative on Linux: this creates a nested chain "C:", "Program Files" and so on inside
        /// the current folder.
        /// </summary>
        protected const string RelayDir = "C:/Program Files/LanvoLix/3CX LanvoLix Relay";
        /// <summary>
        /// One single entry in the current folder, since backslashes are ordinary characters here.
        /// It is separate from RelayDir unless LinkRelayDirSpellings joins the two.
        /// </summary>
        protected const string RelayDirBackslash = @"C:\Program Files\LanvoLix\3CX LanvoLix Relay";

        protected const string RelaySettings = @"{
  ""VoicemailWatcher"": { ""VoicemailBufferSize"": 30, ""VoicemailFrequencySeconds"": 10, ""VoicemailWatcherEnable"": true },
  ""RecordingWatcher"": { ""RecordingBufferSize"": 20, ""RecordingWatcherEnable"": false },
  ""CdrWatcher"": { ""CdrBufferSize"": 5, ""CdrWatcherEnable"": true },
  ""AppSettings"": { ""PrireDorPort"": ""8801"", ""PrireDorDnsName"": ""relay.local"", ""ApplicationName"": ""Relay"", ""WebServerBindings"": ""http://0.0.0.0 http://localhost"",
    ""AutoUpdateURL"": ""u"", ""AutoUpdateHour"": 2, ""AutoUpdateMinute"": 0, ""AutoUpdateEnabled"": false, ""ConnectToPostgreSQL"": true, ""TcxEventsEnable"": true },
  ""Licensing"": { ""Key"": ""k"", ""AuthKey"": ""a"", ""CustomerName"": ""Acme"", ""ContactName"": ""n"", ""Address1"": """", ""Address2"": """", ""Address3"": """",
    ""City"": ""x"", ""State"": ""s"", ""ZipCode"": ""1"", ""Country"": ""US"", ""Phone"": """", ""Email"": """", ""Reseller"": """" },
  ""IPRestriction"": { ""WhiteList"": """", ""RestrictionEnable"": ""false"", ""AllowedHosts"": ""*"" },
  ""Jwt"": { ""JwtEnable"": ""true"", ""PublicKey"": ""pub"", ""PrivateKey"": ""priv"" },
  ""3CX"": { ""CXAppPath"": """", ""PSIniFilePath"": """", ""NginxConfPath"": """" }
}";

        /// <summary>
        /// Read at construction, before the constructor changes the current folder, so Dispose can
        /// put it back.
        /// </summary>
        private readonly string previous = Environment.CurrentDirectory;
        /// <summary>
        /// The "N" format is 32 hex digits with no dashes, so each test instance gets its own
        /// folder.
        /// </summary>
        protected readonly string Root = Path.Combine(Path.GetTempPath(), "customaction-" + Guid.NewGuid().ToString("N"));

        protected CustomActionTest()
        {
            Directory.CreateDirectory(Root);
            // From here on, relative paths in both the test and the action under test resolve
            // inside Root.
            Environment.CurrentDirectory = Root;
        }

        public virtual void Dispose()
        {
            // Restored before deletion so the process is not sitting in the folder being removed.
            Environment.CurrentDirectory = previous;
            // rm -rf also removes the symlink made by LinkRelayDirSpellings and any read-only
            // files. Run waits until rm exits.
            Run("rm", "-rf", Root);
        }

        protected static void Write(string path, string text)
        {
            // For a name with only backslashes, or no folder part, this is "" on Linux, so the
            // file is written straight into the current folder.
            string dir = Path.GetDirectoryName(path);
            if (!string.IsNullOrEmpty(dir))
            {
                Directory.CreateDirectory(dir);
            }
            File.WriteAllText(path, text);
        }

        protected static Session NewSession(params string[] nameValues)
        {
            var session = new Session();
            // Reads the arguments as name, value pairs, e.g. ("A","1","B","2") sets A=1 and B=2,
            // so it expects an even count.
            for (int i = 0; i < nameValues.Length; i += 2)
            {
                session[nameValues[i]] = nameValues[i + 1];
            }
            return session;
        }

        /// <summary>
        /// Lays the relay folder under its forward-slash path and links its backslash spelling to
        /// it, as Windows sees one folder.
        /// </summary>
        protected static void LinkRelayDirSpellings()
        {
            Directory.CreateDirectory(RelayDir);
            // The target is made absolute so the link resolves no matter where it is read from.
            // The link itself is the single backslash-named entry.
            Run("ln", "-s", Path.GetFullPath(RelayDir), RelayDirBackslash);
        }

        protected static string Run(string file, params string[] args)
        {
            // Wraps each argument in double quotes and joins them with spaces, so a path with
            // spaces such as the relay folder stays one argument.
            var info = new ProcessStartInfo(file, string.Join(" ", Array.ConvertAll(args, a => "\"" + a + "\"")))
            {
                UseShellExecute = false,
                RedirectStandardOutput = true
            };
            using (var process = Process.Start(info))
            {
                // Reads all standard output before waiting, so the child cannot block on a full
                // pipe. Standard error is not captured.
                string output = process.StandardOutput.ReadToEnd();
                process.WaitForExit();
                return output;
            }
        }
    }
}

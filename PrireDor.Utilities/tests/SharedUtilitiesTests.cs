/*
 * Runs SharedUtilities on Linux with root rights, since some tests write under /etc, /opt and
 * /usr/lib and change iptables and nft rules. Tests that change system state save what was there
 * and restore it in finally blocks. Utils and RelayRoot are shared members, and Capture returns
 * what a call printed to the console. The groups cover the console and log file, relay settings
 * files at fixed Linux paths, network, shell and processes, machine identity, file copies, and
 * text helpers.
 */
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Text.Json.Nodes;

namespace PrireDor.Utilities.Tests;

public class SharedUtilitiesTests : UtilitiesTest
{
    // ---------- Console and log file ----------

    [Fact]
    public void WriteInfoAndWriteError_PrintAndAppendToLogFile()
    {
        // A unique log file in the temp folder. WriteInit makes the later writes append to it.
        string log = Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".log");
        Utils.WriteInit(log);

        // Each message goes both to the console and to the log, where lines are tagged INF or ERR.
        string output = Capture(() => { Utils.WriteInfo("relay started"); Utils.WriteError("relay failed"); });

        Assert.Contains("relay started", output);
        Assert.Contains("relay failed", output);
        string text = File.ReadAllText(log);
        Assert.Contains("INF  relay started", text);
        Assert.Contains("ERR  relay failed", text);
        File.Delete(log);
    }

    [Fact]
    public void ShowRestartingMsg_PrintsOneDotPerCountAndAFinalOne()
    {
        // A count of 2 gives "Restarting service" plus two dots plus one final dot, then a
        // newline.
        Assert.Equal("Restarting service..." + Environment.NewLine, Capture(() => Utils.ShowRestartingMsg(2)));
    }

    // ---------- Relay settings files ----------

    [Fact]
    public void WriteAppSettings_RewritesDebugKeyAndReadAppSettingsReadsItBack()
    {
        Directory.CreateDirectory(RelayRoot);
        try
        {
            // "Debug": "false" is replaced as plain text by the two Tcx keys, with no space after
            // their comma. The rest, like "Port": 1, stays verbatim.
            Assert.True(Utils.WriteAppSettings(@"{ ""Debug"": ""false"", ""Port"": 1 }", out string error), error);
            Assert.Equal(@"{ ""TcxEventsEnable"": ""true"",""TcxAllEvents"": ""False"", ""Port"": 1 }", Utils.ReadAppSettings(out error));

            // Any other Debug value stays as it is.
            Assert.True(Utils.WriteAppSettings(@"{ ""Debug"": ""true"" }", out error));
            // The second write replaced the whole file, and reading it back gives exactly that
            // text.
            Assert.Equal(@"{ ""Debug"": ""true"" }", Utils.ReadAppSettings(out error));
            // A successful read leaves error empty, not null.
            Assert.Equal("", error);
        }
        finally { File.Delete(SharedUtilities.LINUX_CONFIG_PATH); }
    }

    [Fact]
    public void GetNginxConfPath_UsesVarLineOfConfFoundByWhereisElseDefaults()
    {
        const string pbx = "/usr/lib/3cxpbx";
        Directory.CreateDirectory(RelayRoot);
        string settings = @"{ ""3CX"": { ""CXAppPath"": """", ""PSIniFilePath"": """", ""NginxConfPath"": """" } }";
        // Rewrites the new settings file with empty paths, runs GetNginxConfPath, and returns the
        // "3CX" section it wrote.
        JsonNode? Run()
        {
            File.WriteAllText(SharedUtilities.LINUX_CONFIG_NEW_PATH, settings);
            Capture(Utils.GetNginxConfPath);
            return JsonNode.Parse(File.ReadAllText(SharedUtilities.LINUX_CONFIG_NEW_PATH))!["3CX"];
        }
        try
        {
            var defaults = Run()!;
            // With no 3cxpbx.conf found, both paths default to /var/lib/3cxpbx.
            Assert.Equal("/var/lib/3cxpbx/Bin/nginx/conf/nginx.conf", (string?)defaults["NginxConfPath"]);
            Assert.Equal("/var/lib/3cxpbx/Bin/3CXPhoneSystem.ini", (string?)defaults["PSIniFilePath"]);

            Directory.CreateDirectory(pbx);
            // Lines after var= and a later folder with no conf keep what var= gave.
            Directory.CreateDirectory("/etc/3cxpbx");
            // var=/srv/pbx becomes the base for both paths, giving
            // /srv/pbx/Bin/nginx/conf/nginx.conf. CXAppPath is the folder holding the conf.
            File.WriteAllText(pbx + "/3cxpbx.conf", "var=/srv/pbx\ninstance=1\n");
            var found = Run()!;
            Assert.Equal("/srv/pbx/Bin/nginx/conf/nginx.conf", (string?)found["NginxConfPath"]);
            Assert.Equal("/srv/pbx/Bin/3CXPhoneSystem.ini", (string?)found["PSIniFilePath"]);
            Assert.Equal(pbx, (string?)found["CXAppPath"]);
        }
        finally
        {
            // Removes the folders so the next run starts from the defaults case.
            File.Delete(SharedUtilities.LINUX_CONFIG_NEW_PATH);
            if (Directory.Exists(pbx)) Directory.Delete(pbx, true);
            if (Directory.Exists("/etc/3cxpbx")) Directory.Delete("/etc/3cxpbx", true);
        }
    }

    // ---------- Network ----------

    [Fact]
    public void IpAddresses_PublicIsPlaceholderOfflinePrivateAndLocalAreIPv4()
    {
        // The test expects the placeholder "PublicFQDN" for the public address. The private
        // address may be its placeholder or an IPv4 address.
        Assert.Equal("PublicFQDN", Utils.GetPublicIpAddress());
        string privateIp = Utils.GetPrivateIpAddress();
        Assert.True(privateIp == "PrivateIP" || IPAddress.Parse(privateIp).AddressFamily == AddressFamily.InterNetwork);
        Assert.Equal(AddressFamily.InterNetwork, IPAddress.Parse(Utils.GetLocalIPAddress()).AddressFamily);
    }

    [Fact]
    public void OpenFirewallPort_AddsRuleFor80BesideAn8080RuleAndRefusesBadPort()
    {
        // iptables -C fails when the rule is absent, so "present" is printed only when it exists.
        string Check(string port) => Utils.BashCmd($"iptables -C INPUT -p tcp --dport {port} -j ACCEPT && echo present");
        // "--dport 8080" starts with "--dport 80", so this rule checks that port 80 is still added
        // beside it.
        Utils.BashCmd("iptables -A INPUT -p tcp --dport 8080 -j ACCEPT");
        // Debian's nftables.conf lays the inet filter table; where this machine has none, the test lays it.
        bool laidTable = Utils.BashCmd("nft list table inet filter > /dev/null 2>&1 || echo absent") != "";
        const string rules = "/etc/iptables/rules.v4";
        // The current rules file is kept so finally can put it back exactly, or remove what the
        // test created.
        string? savedRules = File.Exists(rules) ? File.ReadAllText(rules) : null;
        bool hadFolder = Directory.Exists("/etc/iptables");
        if (laidTable)
            Utils.BashCmd("nft 'add table inet filter; add chain inet filter input { type filter hook input priority 0; policy accept; }'");
        try
        {
            // One call opens the port in three places: the live iptables chain, rules.v4, and the
            // nft inet filter input chain.
            Assert.True(Utils.OpenFirewallPort("80", out string error), error);
            Assert.Contains("present", Check("80"));
            Assert.Contains("--dport 80 -j ACCEPT", File.ReadAllText(rules));
            Assert.Contains("tcp dport 80 accept", Utils.BashCmd("nft list chain inet filter input"));

            // Text with shell characters is rejected with an "Invalid port" error.
            Assert.False(Utils.OpenFirewallPort("80; reboot", out error));
            Assert.StartsWith("Invalid port", error);
        }
        finally
        {
            Utils.BashCmd("iptables -D INPUT -p tcp --dport 80 -j ACCEPT; iptables -D INPUT -p tcp --dport 8080 -j ACCEPT");
            if (savedRules != null) File.WriteAllText(rules, savedRules);
            else if (hadFolder) File.Delete(rules);
            else Utils.BashCmd("rm -rf /etc/iptables");
            // Drops the table if the test created it. Otherwise it takes the handle (last field
            // from nft -a) of the newest port-80 rule and deletes only that, and xargs -r skips
            // this when nothing matched.
            Utils.BashCmd(laidTable ? "nft delete table inet filter"
                : "nft -a list chain inet filter input | grep 'tcp dport 80 accept' | tail -n 1 | awk '{print $NF}' | xargs -r nft delete rule inet filter input handle");
        }
    }

    [Fact]
    public async Task GetContentForFile_ReturnsBodyOrEmptyOnErrorStatus()
    {
        // Port 0 picks a free port, which is released for HttpListener to use.
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        int port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        using var server = new HttpListener();
        server.Prefixes.Add($"http://127.0.0.1:{port}/");
        server.Start();
        // Serves /updater.json with 200 and any other path with 404, always with the same body. So
        // an empty result for missing.json shows the body is ignored on an error status.
        _ = Task.Run(async () =>
        {
            while (server.IsListening)
            {
                var context = await server.GetContextAsync();
                context.Response.StatusCode = context.Request.Url!.AbsolutePath == "/updater.json" ? 200 : 404;
                await context.Response.OutputStream.WriteAsync("version 2"u8.ToArray());
                context.Response.Close();
            }
        });

        Assert.Equal("version 2", await Utils.GetContentForFile($"http://127.0.0.1:{port}/updater.json"));
        Assert.Equal("", await Utils.GetContentForFile($"http://127.0.0.1:{port}/missing.json"));
    }

    // ---------- Shell and processes ----------

    [Fact]
    public void BashCmdAndShellHelper_ReturnOutputWithDoubleQuotesKept()
    {
        // BashCmd prints "Bash command: " and the command, then returns its raw output. The double
        // quotes keep both spaces.
        string output = Capture(() => Assert.Equal("a  b\n", Utils.BashCmd("echo \"a  b\"")));
        Assert.Equal("Bash command: echo \"a  b\"\na  b\n", output);
        // The string extension runs the string itself as a command and returns its output.
        Assert.Equal("x\n", "printf \"x\\n\"".Bash());
    }

    [Fact]
    public void IsUtilitiyInstalled_FindsInstalledAndRefusesUnsafeName()
    {
        Assert.True(Utils.IsUtilitiyInstalled("bash", out string error));
        Assert.False(Utils.IsUtilitiyInstalled("no-such-utility", out error));
        // A name with shell characters is refused with an "Invalid utility name" error.
        Assert.False(Utils.IsUtilitiyInstalled("bash; reboot", out error));
        Assert.StartsWith("Invalid utility name", error);
    }

    [Fact]
    public void KillProcess_WaitsForProcessAndFailsForUnknownId()
    {
        using var process = Process.Start("sleep", "0.5");
        // KillProcess returns only after the process has exited. An id that matches no process
        // gives false.
        Assert.True(Utils.KillProcess(process.Id));
        Assert.True(process.HasExited);
        Assert.False(Utils.KillProcess(int.MaxValue));
    }

    // ---------- Machine ----------

    [Fact]
    public void MachineIdentity_OnLinux()
    {
        Assert.Equal(OSPlatform.Linux, Utils.GetPlatform());
        Assert.Equal(Environment.MachineName, Utils.GetMachineName());
        Assert.False(string.IsNullOrEmpty(Utils.GetMacAddress()));
        // CPU and disk ids are empty on Linux.
        Assert.Equal("", Utils.GetCpuId());
        Assert.Equal("", Utils.GetDiskId());
    }

    [Fact]
    public void CopyFileAndCreateDirectory_CheckSourceTargetAndExistingFile()
    {
        string dir = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString());
        Assert.True(Utils.CreateDirectory(dir, out string error));
        // Creating a folder that already exists also succeeds.
        Assert.True(Utils.CreateDirectory(dir, out error));
        string source = Path.Combine(dir, "a.txt"), target = Path.Combine(dir, "b.txt");
        File.WriteAllText(source, "a");

        Assert.True(Utils.CopyFile(source, target, out error));
        Assert.Equal("a", File.ReadAllText(target));
        // The copy fails when the target exists. A missing source gives an error starting "File "
        // and a missing target folder one starting "Directory ".
        Assert.False(Utils.CopyFile(source, target, out error));
        Assert.False(Utils.CopyFile(source + ".missing", target, out error));
        Assert.StartsWith("File ", error);
        Assert.False(Utils.CopyFile(source, Path.Combine(dir, "no", "b.txt"), out error));
        Assert.StartsWith("Directory ", error);
        Directory.Delete(dir, true);
    }

    // ---------- Text ----------

    [Fact]
    public void TextHelpers()
    {
        // SplitCamelCase puts a space before each inner capital. The status text is the numeric
        // code plus that split name: 404 Not Found.
        Assert.Equal("Not Found", Utils.SplitCamelCase("NotFound"));
        Assert.Equal("404 Not Found", Utils.GetHttpResponseStatus(new HttpResponseMessage(HttpStatusCode.NotFound)));
        // Keeps only the digits: "port 88-01" becomes "8801".
        Assert.Equal("8801", Utils.GetDigits("port 88-01"));
        Assert.Equal("https://10.0.0.1:8801       ", Utils.BuildPbxUrl("10.0.0.1"));
    }

    [Fact]
    public void GeneratePassword_HasEveryKindFromTheGivenCharacters()
    {
        // 16 characters with at least one of each kind. '$' counts as a symbol for char.IsSymbol.
        string password = Utils.GeneratePassword(16);
        Assert.Equal(16, password.Length);
        Assert.Contains(password, char.IsLower);
        Assert.Contains(password, char.IsUpper);
        Assert.Contains(password, char.IsDigit);
        Assert.Contains(password, char.IsSymbol);
        // With a custom set, every character comes from it, e.g. only a, B, 3 or $.
        Assert.All(Utils.GeneratePassword(8, "aB3$"), c => Assert.Contains(c, "aB3$"));
    }
}

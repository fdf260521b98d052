/*
 * Tests the actions that move values between session properties and the relay's and VoIP tools'
 * appsettings JSON files. Each file is put at the Windows path the action uses, under the per-test
 * folder: forward-slash parts become folders and backslash parts stay single names.
 * GetRelaySettings fills upper-case properties from the file, and UpdateRelaySettings and
 * RenameAppsetting write them back. Get3CXPathsAndUpdateJsonNew fills default paths into the new
 * file. A missing or malformed file still gives Success and leaves everything as it was.
 */
using System.IO;
using Microsoft.Deployment.WindowsInstaller;
using Newtonsoft.Json.Linq;
using Xunit;

namespace AICustomAction.Tests
{
    public class SettingsActionsTests : CustomActionTest
    {
        [Fact]
        public void UpdateJWTSettings_WritesRelayKeysAndKeepsOthers()
        {
            // No Windows folder here: the path is the backslash name in the current folder.
            string file = @"system32\drivers\etc\VOIPTools\appsettings.json";
            Write(file, @"{ ""JWTEnable"": true, ""PrireDorPort"": ""1"", ""Other"": ""kept"" }");

            // RELAYIP goes to PrireDorDnsName, RELAYPORT replaces PrireDorPort "1", and the key
            // goes to PublicKey. Keys the action doesn't know, like "Other", stay.
            var result = CustomActions.UpdateJWTSettings(NewSession("RELAYIP", "10.1.1.1", "RELAYPORT", "8801", "JWTPUBLICKEY", "key"));

            var json = JObject.Parse(File.ReadAllText(file));
            Assert.Equal(ActionResult.Success, result);
            Assert.Equal("10.1.1.1", (string)json["PrireDorDnsName"]);
            Assert.Equal("8801", (string)json["PrireDorPort"]);
            Assert.Equal("key", (string)json["PublicKey"]);
            Assert.Equal("kept", (string)json["Other"]);
        }

        [Fact]
        public void GetRelaySettings_ReadsPropertiesAndRewritesOldDefaultBindings()
        {
            Write(RelayDir + "/appsettings.json", RelaySettings);
            var session = new Session();

            Assert.Equal(ActionResult.Success, CustomActions.GetRelaySettings(session));

            // The action marks the file as found and copies each value to a property, e.g.
            // VoicemailBufferSize 30 becomes VOICEMAILBUFFER "30".
            Assert.Equal("true", session["APPSETTINGSFILEEXISTS"]);
            Assert.Equal("30", session["VOICEMAILBUFFER"]);
            Assert.Equal("relay.local", session["PRIREDORDNSNAME"]);
            Assert.Equal("Acme", session["CUSTOMERNAME"]);
            Assert.Equal("priv", session["PRIVATEKEY"]);
            Assert.Equal("https://0.0.0.0:8801", session["WEBSERVERBINDINGS"]);
        }

        [Fact]
        public void UpdateRelaySettings_WritesPropertiesAndEmptyJwtTurnsSigningOn()
        {
            string file = RelayDir + "/appsettings.json";
            Write(file, RelaySettings);

            // JWTENABLE "empty" turns signing on and clears both keys, so PUBLICKEY is not used.
            // RESTRICTIONENABLE "True" is written as lowercase "true".
            var result = CustomActions.UpdateRelaySettings(NewSession("APPSETTINGSFILEEXISTS", "true", "VOICEMAILBUFFER", "99",
                "CUSTOMERNAME", "New Co", "RESTRICTIONENABLE", "True", "JWTENABLE", "empty", "PUBLICKEY", "ignored"));

            var json = JObject.Parse(File.ReadAllText(file));
            Assert.Equal(ActionResult.Success, result);
            Assert.Equal("99", (string)json["VoicemailWatcher"]["VoicemailBufferSize"]);
            Assert.Equal("New Co", (string)json["Licensing"]["CustomerName"]);
            Assert.Equal("true", (string)json["IPRestriction"]["RestrictionEnable"]);
            // JwtEnable is written as a JSON boolean here, while RestrictionEnable stays a string.
            Assert.True((bool)json["Jwt"]["JwtEnable"]);
            Assert.Equal("", (string)json["Jwt"]["PublicKey"]);
            Assert.Equal("", (string)json["Jwt"]["PrivateKey"]);
        }

        [Fact]
        public void MissingOrMalformedSettingsFile_LeavesSuccessAndWritesNothing()
        {
            var session = new Session();
            Assert.Equal(ActionResult.Success, CustomActions.GetRelaySettings(session));
            // The session reads "" for a property nobody set, so no file means nothing was filled.
            Assert.Equal("", session["APPSETTINGSFILEEXISTS"]);
            // Even with APPSETTINGSFILEEXISTS "true", the update creates no file.
            Assert.Equal(ActionResult.Success, CustomActions.UpdateRelaySettings(NewSession("APPSETTINGSFILEEXISTS", "true")));
            Assert.False(File.Exists(RelayDir + "/appsettings.json"));

            string file = RelayDir + "/appsettings.json";
            Write(file, "{ not json");
            // The same session is reused. Malformed JSON leaves VOICEMAILBUFFER unset, and the
            // update below leaves the text untouched.
            Assert.Equal(ActionResult.Success, CustomActions.GetRelaySettings(session));
            Assert.Equal("", session["VOICEMAILBUFFER"]);
            Assert.Equal(ActionResult.Success, CustomActions.UpdateRelaySettings(NewSession("APPSETTINGSFILEEXISTS", "true", "VOICEMAILBUFFER", "99")));
            Assert.Equal("{ not json", File.ReadAllText(file));
        }

        [Fact]
        public void RenameAppsetting_BacksUpPromotesNewFileAndWritesProperties()
        {
            // The action reaches the relay folder by both spellings, so both must lead to one
            // folder.
            LinkRelayDirSpellings();
            Write(RelayDir + "/appsettings.json", "{ \"old\": true }");
            // Without a new file the live one stays where it is.
            CustomActions.RenameAppsetting(NewSession("APPSETTINGSFILEEXISTS", "true"));
            Assert.False(File.Exists(RelayDir + "/appsettings_backup.json"));
            Write(RelayDir + "/appsettings.json.new", RelaySettings);

            // With the new file present, the live file is saved as appsettings_backup.json, the
            // new file becomes appsettings.json, and the properties are written into it.
            CustomActions.RenameAppsetting(NewSession("APPSETTINGSFILEEXISTS", "true", "VOICEMAILBUFFER", "77", "JWTENABLE", "false"));

            Assert.Equal("{ \"old\": true }", File.ReadAllText(RelayDir + "/appsettings_backup.json"));
            Assert.False(File.Exists(RelayDir + "/appsettings.json.new"));
            var json = JObject.Parse(File.ReadAllText(RelayDir + "/appsettings.json"));
            Assert.Equal("77", (string)json["VoicemailWatcher"]["VoicemailBufferSize"]);
            // JWTENABLE "false" is written as the string "false", unlike the boolean written for
            // "empty" above.
            Assert.Equal("false", (string)json["Jwt"]["JwtEnable"]);
        }

        [Fact]
        public void Get3CXPathsAndUpdateJsonNew_WritesDefaultPaths()
        {
            // The action names the new file with backslashes: one name in the current folder here.
            string file = RelayDirBackslash + @"\appsettings.json.new";
            // A name with only backslashes, so Write puts it straight into the current folder.
            Write(file, RelaySettings);

            var result = CustomActions.Get3CXPathsAndUpdateJsonNew(NewSession("APPSETTINGSFILEEXISTS", "true"));

            var json = JObject.Parse(File.ReadAllText(file));
            Assert.Equal(ActionResult.Success, result);
            // Default paths are written with forward slashes. Only the ending of PSIniFilePath is
            // checked.
            Assert.Equal("C:/Program Files/3CX Phone System", (string)json["3CX"]["CXAppPath"]);
            Assert.Equal("C:/Program Files/3CX Phone System/Bin/nginx/conf/nginx.conf", (string)json["3CX"]["NginxConfPath"]);
            Assert.EndsWith("3CX/Bin/3CXPhoneSystem.ini", (string)json["3CX"]["PSIniFilePath"]);
        }
    }
}

/*
 * Tests PublishCFD against a relay host process that one RelayFixture starts for the whole test
 * class. The fixture finds a free port and starts the host with dotnet, passing the JWT key and an
 * app path. It then waits until the port accepts connections. Each test puts zip and settings
 * files in "temp", which Publish passes as TempFolder, and runs the action with relay and product
 * properties. It then checks the uploaded zip under the fixed Upload folder and the extracted
 * files under CxAppPath/CallFlowApps. Both lie outside the per-test folder, so Clean removes them
 * before and after every test.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Net.Sockets;
using System.Threading;
using Microsoft.Deployment.WindowsInstaller;
using Xunit;

namespace AICustomAction.Tests
{
    /// <summary>
    /// Starts the relay stand-in once on a free local port: PublishCFD keeps the first relay
    /// address it is given for the whole process.
    /// </summary>
    public sealed class RelayFixture : IDisposable
    {
        /// <summary>
        /// The relay is started with this key. Publish sends it by default, and the wrong-key case
        /// shows a different key uploads nothing.
        /// </summary>
        public const string PublicKey = "test-public-key";
        /// <summary>
        /// Outside the per-test Root, so it survives each test's cleanup. The relay writes
        /// published call flows and reads prompts under it.
        /// </summary>
        public readonly string CxAppPath = Path.Combine(Path.GetTempPath(), "relay-" + Guid.NewGuid().ToString("N"));
        public readonly int Port;
        private readonly Process relay;

        public RelayFixture()
        {
            // Port 0 lets the OS pick a free port. The listener is stopped at once so the relay
            // can bind that port.
            var listener = new TcpListener(System.Net.IPAddress.Loopback, 0);
            listener.Start();
            Port = ((System.Net.IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();

            // tests/bin/<configuration>/net48 -> stubs/relay/bin/<configuration>/net10.0
            var binDir = new DirectoryInfo(AppDomain.CurrentDomain.BaseDirectory.TrimEnd('/'));
            // Five levels up from net48, past the configuration, bin, tests and the folder holding
            // tests, is the folder that also holds stubs.
            string root = binDir.Parent.Parent.Parent.Parent.Parent.FullName;
            string host = Path.Combine(root, "stubs/relay/bin", binDir.Parent.Name, "net10.0/PrireDorHost.dll");
            // --urls binds the host to the chosen port. The two --Section:Key arguments override
            // its configuration values.
            relay = Process.Start(new ProcessStartInfo("dotnet",
                $"\"{host}\" --urls http://127.0.0.1:{Port} --Jwt:PublicKey={PublicKey} --3CX:CXAppPath={CxAppPath}") { UseShellExecute = false });
            // Up to 100 tries, 200 ms apart (about 20 seconds). It returns on the first successful
            // connection, and otherwise the constructor just ends.
            for (int i = 0; i < 100; i++)
            {
                try
                {
                    using (new TcpClient("127.0.0.1", Port)) { return; }
                }
                catch (SocketException) { Thread.Sleep(200); }
            }
        }

        public void Dispose()
        {
            // Waits after Kill so the process and its port are gone before the run moves on.
            relay.Kill();
            relay.WaitForExit();
        }
    }

    public class PublishCFDTests : CustomActionTest, IClassFixture<RelayFixture>
    {
        /// <summary>
        /// Absolute folder where the relay stores uploaded zips, shared by every test, hence Clean.
        /// </summary>
        private const string Upload = "/opt/lanvolix/relay/Upload/";
        private readonly RelayFixture relay;
        private readonly string cfdRoot;

        public PublishCFDTests(RelayFixture relay)
        {
            this.relay = relay;
            // The trailing slash lets tests append names such as "Appointment/..." directly.
            cfdRoot = relay.CxAppPath + "/CallFlowApps/";
            // Relative, so it lands in the per-test folder: the base constructor runs first and
            // has already made Root current.
            Directory.CreateDirectory("temp");
            // Clears anything an earlier test or run left in the shared folders.
            Clean();
        }

        public override void Dispose()
        {
            Clean();
            base.Dispose();
        }

        private void Clean()
        {
            Run("rm", "-rf", relay.CxAppPath, Upload);
        }

        private void Publish(string product, string key = RelayFixture.PublicKey)
        {
            // RELAYIP and RELAYPORT aim at the fixture's host, and TempFolder is the absolute
            // "temp" holding the zips. FINALCONNECTIONSTRING is what the dialer settings must end
            // up holding.
            var session = NewSession("ProductName", product, "PROTOCOL", "http", "RELAYIP", "127.0.0.1", "RELAYPORT", relay.Port.ToString(),
                "JWTPUBLICKEY", key, "TempFolder", Path.GetFullPath("temp"), "FINALCONNECTIONSTRING", "Server=db;Database=dialer");
            Assert.Equal(ActionResult.Success, CustomActions.PublishCFD(session));
        }

        /// <summary>
        /// The single entry's text is its own name, so after extraction the content can be checked
        /// against the file name.
        /// </summary>
        private static void Zip(string path, string entry)
        {
            using (var zip = ZipFile.Open(path, ZipArchiveMode.Create))
            using (var writer = new StreamWriter(zip.CreateEntry(entry).Open()))
            {
                writer.Write(entry);
            }
        }

        [Fact]
        public void PublishCFD_VoicemailUploadsPublishesAndSetsPromptPermissions()
        {
            string prompt = relay.CxAppPath + "/Prompts/Callflows/vmintrocfd/intro.wav";
            Write(prompt, "wav");
            // Mode 600 before publishing and 777 expected after it, so the action widens the
            // prompt's permissions.
            Run("chmod", "600", prompt);
            Zip("temp/VMIntroCFD_update7.zip", "main.cs");

            Publish("3CX Voicemail Manager");

            Assert.True(File.Exists(Upload + "VMIntroCFD_update7.zip"));
            // The zip is extracted into a folder named after it without ".zip".
            Assert.Equal("main.cs", File.ReadAllText(cfdRoot + "VMIntroCFD_update7/main.cs"));
            Assert.Equal("777", Run("stat", "-c", "%a", prompt).Trim());
        }

        [Fact]
        public void PublishCFD_DialerFillsSettingsUploadsAndPublishesAppointment()
        {
            // Name,value lines. After publishing, each value is replaced: ConnectionString from
            // FINALCONNECTIONSTRING, WorkingDir with the call-flow root, and RelayHost and
            // RelayPort from the session.
            Write("temp/LanvoLix-Appointment-Settings.txt", "ConnectionString,Data Source=(local)\\SQLEXPRESS;Initial Catalog=3CX Power Dialer;Integrated Security=True\n"
                + "WorkingDir,Default\nRelayHost,localhost\nRelayPort,8700\n");
            Zip("temp/Appointment_Update6.zip", "flow.cs");
            Write("temp/PowerDialer.CFD.Appointment.dll", "dll");

            Publish("3CX Power Dialer");

            string settings = File.ReadAllText(cfdRoot + "Appointment/LanvoLix-Appointment-Settings.txt");
            Assert.Equal("ConnectionString,Server=db;Database=dialer\nWorkingDir," + cfdRoot + "\nRelayHost,127.0.0.1\nRelayPort," + relay.Port + "\n", settings);
            // Appointment_Update6.zip is uploaded as appointment.zip and extracted into lowercase
            // "appointment", while the settings and dll go to "Appointment", which is a different
            // folder on Linux.
            Assert.True(File.Exists(Upload + "appointment.zip"));
            Assert.Equal("flow.cs", File.ReadAllText(cfdRoot + "appointment/flow.cs"));
            Assert.Equal("dll", File.ReadAllText(cfdRoot + "Appointment/PowerDialer.CFD.Appointment.dll"));
            Assert.True(Directory.Exists(cfdRoot + "Play Announcement/Audio"));
            Assert.True(Directory.Exists(cfdRoot + "TransferCall/Audio"));
        }

        [Theory]
        [InlineData("3CX Voicemail Manager", "wrong-key")]
        [InlineData("3CX Survey Creator", RelayFixture.PublicKey)]
        public void PublishCFD_WrongKeyOrOtherProductUploadsNothing(string product, string key)
        {
            Zip("temp/VMIntroCFD_update7.zip", "main.cs");

            Publish(product, key);

            // Publish still returns Success, but with a key the relay wasn't started with, or with
            // another product, neither folder is created.
            Assert.False(Directory.Exists(Upload));
            Assert.False(Directory.Exists(cfdRoot));
        }
    }
}

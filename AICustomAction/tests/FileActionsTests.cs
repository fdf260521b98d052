/*
 * Checks two file actions against folders laid out under the per-test current folder. For each of
 * the two products, the move action sends the upload folder's audio into a product-specific
 * subfolder of the images folder. It replaces an older logo there, and only for the second product
 * also moves the Audio folder. The shortcut test puts .appref-ms shortcuts into two user profiles
 * and runs a process named EmergencyAlert. It then expects the action to end that process and
 * delete every shortcut.
 */
using System.Diagnostics;
using System.IO;
using Microsoft.Deployment.WindowsInstaller;
using Xunit;

namespace AICustomAction.Tests
{
    public class FileActionsTests : CustomActionTest
    {
        /// <summary>
        /// audioFolder is where the product's .wav files must land: "Upload" for the first product,
        /// "PlayFile" for the second.
        /// </summary>
        [Theory]
        [InlineData("3CX Survey Creator", "Upload")]
        [InlineData("3CX Emergency Notifier", "PlayFile")]
        public void MoveFrameworkAppFilesToBlazor_MovesAudioAndImages(string product, string audioFolder)
        {
            string source = @"C:\ProgramData\LanvoLix\Data\Http\wwwroot\" + product + @"\Upload";
            string target = @"C:\Program Files\LanvoLix\LanvoLix Images\" + product;
            Write(source + "/a.wav", "wav");
            Write(source + "/logo.png", "png");
            // An older logo already at the target. The assertion on "png" shows the moved logo
            // overwrites it.
            Write(target + @"\Logo/logo.png", "old");
            Write(@"C:\ProgramData\LanvoLix\Data\Http\wwwroot\" + product + @"\Audio/alarm.mp3", "mp3");

            var result = CustomActions.MoveFrameworkAppFilesToBlazor(NewSession("ProductName", product));

            Assert.Equal(ActionResult.Success, result);
            Assert.Equal("wav", File.ReadAllText(target + @"\" + audioFolder + "/a.wav"));
            Assert.Equal("png", File.ReadAllText(target + @"\Logo/logo.png"));
            Assert.False(File.Exists(source + "/a.wav"));
            // Only the Emergency Notifier moves its Audio folder.
            Assert.Equal(product == "3CX Emergency Notifier", File.Exists(target + @"\Audio/alarm.mp3"));
        }

        [Fact]
        public void RemoveShortcuts_EndsProcessesAndDeletesShortcutsInEveryProfile()
        {
            string programs = @"AppData\Roaming\Microsoft\Windows\Start Menu\Programs";
            string[] shortcuts =
            {
                "Desktop",
                programs,
                programs + @"\LanvoLix LLC\Emergency Alerter",
                programs + @"\Startup"
            };
            // Two profiles times four folders gives eight shortcuts, and the final check expects
            // none left anywhere under C:\Users.
            foreach (var user in new[] { "alice", "bob" })
            {
                foreach (var folder in shortcuts)
                {
                    Write(@"C:\Users/" + user + "/" + folder + "/Emergency Alerter.appref-ms", "");
                }
            }
            // Copying sleep under the name EmergencyAlert gives a process with that name for the
            // action to find. chmod makes sure the copy is executable.
            File.Copy("/bin/sleep", "EmergencyAlert");
            Run("chmod", "+x", "EmergencyAlert");
            // The argument 60 keeps it alive well past the action. WaitForExit(5000) then shows
            // the action ended it within five seconds.
            var alert = Process.Start(Path.GetFullPath("EmergencyAlert"), "60");

            var result = CustomActions.RemoveShortcuts(new Session());

            Assert.Equal(ActionResult.Success, result);
            Assert.True(alert.WaitForExit(5000));
            Assert.Empty(Directory.GetFiles(@"C:\Users", "*.appref-ms", SearchOption.AllDirectories));
        }
    }
}

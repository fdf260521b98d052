/*
 * Installer custom actions that move uploaded media out of a web data folder into per-product
 * image folders, build a quoted key/value string, and swap in a new relay settings file.
 * MoveFrameworkAppFilesToBlazor reads the ProductName property to choose one of two fixed folder
 * layouts. It moves each file through a local helper that replaces existing targets, then logs
 * moved/total counts. RenameAppsetting backs up the live appsettings.json and calls
 * RenameNewAppsetting, which promotes the .new file and then calls UpdateRelaySettings, so the
 * three run as one chain. Each of these methods catches its own exceptions and logs them through
 * the session rather than throwing.
 */
using Microsoft.Deployment.WindowsInstaller;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;

namespace AICustomAction
{
    public partial class CustomActions
    {
        /// <summary>
        /// Returns Success on every path, including after the outer catch logs an error, so a
        /// failed move never makes the action fail. A ProductName that matches neither branch does
        /// nothing.
        /// </summary>
        [CustomAction]
        public static ActionResult MoveFrameworkAppFilesToBlazor(Session session)
        {
            // Local helper shared by every branch. Its exceptions escape to the per-file catch,
            // which logs them and leaves that file's moved counter unchanged.
            void MoveWithOverwrite(string sourceFile, string destFile)
            {
                string destDir = Path.GetDirectoryName(destFile);
                if (!Directory.Exists(destDir))
                {
                    Directory.CreateDirectory(destDir);
                }
                // Attributes are reset first because File.Delete fails on a read-only file. The
                // target is removed because this File.Move overload does not overwrite an existing
                // file.
                if (File.Exists(destFile))
                {
                    File.SetAttributes(destFile, FileAttributes.Normal);
                    File.Delete(destFile);
                }
                try
                {
                    File.Move(sourceFile, destFile);
                }
                catch (IOException)
                {
                    // When the move raises IOException, the file is copied with overwrite and the
                    // source is then deleted. If that delete fails, the copy is already in place
                    // but the exception still reaches the caller, so the file is reported as
                    // failed.
                    File.Copy(sourceFile, destFile, overwrite: true);
                    File.Delete(sourceFile);
                }
            }

            try
            {
                // ---------- 3CX Survey Creator ----------
                if (session["ProductName"] == "3CX Survey Creator")
                {
                    // Fixed source folder and two destinations for the first product name: audio
                    // files go to the Upload folder and images go to a separate Logo folder.
                    string sourcePath      = "C:\\ProgramData\\LanvoLix\\Data\\Http\\wwwroot\\3CX Survey Creator\\Upload";
                    string destinationPath = "C:\\Program Files\\LanvoLix\\LanvoLix Images\\3CX Survey Creator\\Upload";
                    string logoDestPath    = "C:\\Program Files\\LanvoLix\\LanvoLix Images\\3CX Survey Creator\\Logo";

                    if (Directory.Exists(sourcePath))
                    {
                        if (!Directory.Exists(destinationPath)) Directory.CreateDirectory(destinationPath);
                        if (!Directory.Exists(logoDestPath)) Directory.CreateDirectory(logoDestPath);

                        // These counters feed the summary log. For example, 3 WAV files with one
                        // locked gives "WAV moved 2/3".
                        int movedWav = 0, movedMp3 = 0, movedImg = 0;
                        int totalWav = 0, totalMp3 = 0, totalImg = 0;

                        // WAV files
                        var wavFiles = Directory.GetFiles(sourcePath, "*.wav");
                        totalWav = wavFiles.Length;
                        foreach (var file in wavFiles)
                        {
                            // Only the file name is kept, so the flat source layout is reproduced
                            // in the destination and any same-named file there is replaced.
                            string destFile = Path.Combine(destinationPath, Path.GetFileName(file));
                            try { MoveWithOverwrite(file, destFile); movedWav++; } catch (Exception ex) { session.Log($"MoveFrameworkAppFilesToBlazor(): Failed moving WAV '{file}' -> '{destFile}': {ex.Message}"); }
                        }

                        // MP3 files (extra types)
                        var mp3Files = Directory.GetFiles(sourcePath, "*.mp3");
                        totalMp3 = mp3Files.Length;
                        foreach (var file in mp3Files)
                        {
                            string destFile = Path.Combine(destinationPath, Path.GetFileName(file));
                            try { MoveWithOverwrite(file, destFile); movedMp3++; } catch (Exception ex) { session.Log($"MoveFrameworkAppFilesToBlazor(): Failed moving MP3 '{file}' -> '{destFile}': {ex.Message}"); }
                        }

                        // Image files
                        var imageExtensions = new[] { "*.png", "*.jpg", "*.jpeg", "*.gif", "*.bmp", "*.ico", "*.svg", "*.webp" };
                        // Results of all patterns are merged and de-duplicated case-insensitively,
                        // so a file matched by more than one pattern is moved and counted once.
                        // Without Distinct, the second attempt would fail because the file is
                        // already gone.
                        var imageFiles = imageExtensions.SelectMany(ext => Directory.GetFiles(sourcePath, ext)).Distinct(StringComparer.OrdinalIgnoreCase).ToArray();
                        totalImg = imageFiles.Length;
                        foreach (var file in imageFiles)
                        {
                            string destFile = Path.Combine(logoDestPath, Path.GetFileName(file));
                            try { MoveWithOverwrite(file, destFile); movedImg++; } catch (Exception ex) { session.Log($"MoveFrameworkAppFilesToBlazor(): Failed moving image '{file}' -> '{destFile}': {ex.Message}"); }
                        }

                        session.Log($"MoveFrameworkAppFilesToBlazor(): WAV moved {movedWav}/{totalWav}, MP3 moved {movedMp3}/{totalMp3} -> '{destinationPath}'. Images moved {movedImg}/{totalImg} -> '{logoDestPath}'.");

                        // Cleanup empty source folder
                        if (!Directory.EnumerateFileSystemEntries(sourcePath).Any())
                        {
                            // This runs only when nothing is left, so files of other types or
                            // files that failed to move keep the source folder in place.
                            Directory.Delete(sourcePath, recursive: true);
                        }
                    }
                    else
                    {
                        // A missing source folder is only logged and treated as nothing to move.
                        session.Log($"MoveFrameworkAppFilesToBlazor(): Source directory does not exist: {sourcePath}");
                    }
                }
                // ---------- 3CX Emergency Notifier ----------
                else if (session["ProductName"] == "3CX Emergency Notifier")
                {
                    // Existing Upload move logic (WAV + images)
                    string sourceUpload      = "C:\\ProgramData\\LanvoLix\\Data\\Http\\wwwroot\\3CX Emergency Notifier\\Upload";
                    // Second product layout: WAV files go to PlayFile rather than Upload, and
                    // images go to Logo. Unlike the first branch, there is no MP3 pass and no
                    // removal of the emptied source folder.
                    string destinationUpload = "C:\\Program Files\\LanvoLix\\LanvoLix Images\\3CX Emergency Notifier\\PlayFile";
                    string logoDestUpload    = "C:\\Program Files\\LanvoLix\\LanvoLix Images\\3CX Emergency Notifier\\Logo";

                    if (Directory.Exists(sourceUpload))
                    {
                        if (!Directory.Exists(destinationUpload)) Directory.CreateDirectory(destinationUpload);
                        if (!Directory.Exists(logoDestUpload)) Directory.CreateDirectory(logoDestUpload);

                        int movedWav = 0, movedImg = 0;
                        int totalWav = 0, totalImg = 0;

                        var wavFiles = Directory.GetFiles(sourceUpload, "*.wav");
                        totalWav = wavFiles.Length;
                        foreach (var file in wavFiles)
                        {
                            string destFile = Path.Combine(destinationUpload, Path.GetFileName(file));
                            try { MoveWithOverwrite(file, destFile); movedWav++; } catch (Exception ex) { session.Log($"MoveFrameworkAppFilesToBlazor(): Failed moving WAV '{file}' -> '{destFile}': {ex.Message}"); }
                        }

                        // Image files
                        var imageExtensions = new[] { "*.png", "*.jpg", "*.jpeg", "*.gif", "*.bmp", "*.ico", "*.svg", "*.webp" };
                        var imageFiles = imageExtensions.SelectMany(ext => Directory.GetFiles(sourceUpload, ext)).Distinct(StringComparer.OrdinalIgnoreCase).ToArray();
                        totalImg = imageFiles.Length;
                        foreach (var file in imageFiles)
                        {
                            string destFile = Path.Combine(logoDestUpload, Path.GetFileName(file));
                            try { MoveWithOverwrite(file, destFile); movedImg++; } catch (Exception ex) { session.Log($"MoveFrameworkAppFilesToBlazor(): Failed moving image '{file}' -> '{destFile}': {ex.Message}"); }
                        }

                        session.Log($"MoveFrameworkAppFilesToBlazor(): WAV moved {movedWav}/{totalWav} -> '{destinationUpload}'. Images moved {movedImg}/{totalImg} -> '{logoDestUpload}'.");
                    }
                    else
                    {
                        // A missing Upload folder is only logged. The Audio pass below still runs
                        // on its own.
                        session.Log($"MoveFrameworkAppFilesToBlazor(): Source directory does not exist: {sourceUpload}");
                    }

                    // Audio move
                    string sourceAudio      = "C:\\ProgramData\\LanvoLix\\Data\\Http\\wwwroot\\3CX Emergency Notifier\\Audio";
                    string destinationAudio = "C:\\Program Files\\LanvoLix\\LanvoLix Images\\3CX Emergency Notifier\\Audio";

                    if (Directory.Exists(sourceAudio))
                    {
                        if (!Directory.Exists(destinationAudio)) Directory.CreateDirectory(destinationAudio);
                        int total = 0, moved = 0;
                        // Takes every file in the Audio folder regardless of extension and counts
                        // as it goes. Subfolders are not searched.
                        foreach (string file in Directory.GetFiles(sourceAudio))
                        {
                            total++;
                            string destFile = Path.Combine(destinationAudio, Path.GetFileName(file));
                            try { MoveWithOverwrite(file, destFile); moved++; } catch (Exception ex) { session.Log($"MoveFrameworkAppFilesToBlazor(): Failed moving '{file}' -> '{destFile}': {ex.Message}"); }
                        }
                        session.Log($"MoveFrameworkAppFilesToBlazor(): Audio moved {moved}/{total} -> '{destinationAudio}'.");
                    }
                    else
                    {
                        session.Log($"MoveFrameworkAppFilesToBlazor(): Source directory does not exist: {sourceAudio}");
                    }
                }
            }
            catch (Exception ex)
            {
                // Catches failures outside the per-file catches, such as an error listing a
                // directory or creating a folder. The remaining steps of that branch are skipped.
                session.Log("MoveFrameworkAppFilesToBlazor(), Error : " + ex.Message);
            }
            return ActionResult.Success;
        }


        /// <summary>
        /// Treats the list as alternating key and value: odd positions become 'key': and even
        /// positions become 'value', followed by a comma. For ["a","1","b","2"] the builder holds {
        /// 'a': '1', 'b': '2', } and removing the last comma gives { 'a': '1', 'b': '2' }. The
        /// result uses single quotes as written.
        /// </summary>
        private static string BuildJsonParameterList(List<string> parameters, Session session)
        {
            string json = string.Empty;
            try
            {
                StringBuilder sb = new StringBuilder();
                sb.Append("{ ");
                int count = 1;
                foreach (var value in parameters)
                {
                    if (count % 2 != 0)
                    {
                        sb.Append("'" + value + "': ");
                    }
                    else
                    {
                        sb.Append("'" + value + "', ");
                    }
                    count++;
                }
                sb.Append("}");
                json = sb.ToString();
                // For an empty list the text is "{ }" with no comma, so LastIndexOf gives -1 and
                // Remove throws. The catch logs this, and the method returns "{ }", which was
                // assigned just before.
                int idx = json.LastIndexOf(",");
                json = json.Remove(idx, 1);
            }
            catch (Exception ex)
            {
                session.Log(ex.ToString());
            }
            return json;
        }

        /// <summary>
        /// Renames the current settings file to the backup name, then swaps in the new one; without
        /// a new one the current file stays. If a backup already exists, File.Move throws, the swap
        /// is skipped and only a log entry remains.
        /// </summary>
        public static void RenameAppsetting(Session session)
        {
            try
            {
                string directoryPath = @"C:\Program Files\LanvoLix\3CX LanvoLix Relay";

                string appsettingsFile = "appsettings.json";
                string appsettingsBackupFile = "appsettings_backup.json";

                string appsettingsFilePath = Path.Combine(directoryPath, appsettingsFile);

                // Both paths come from the same fixed install folder. The .new path is the live
                // path with the suffix appended, matching the name RenameNewAppsetting looks for.
                if (File.Exists(appsettingsFilePath) && File.Exists(appsettingsFilePath + ".new"))
                {
                    string appsettingsBackupFilePath = Path.Combine(directoryPath, appsettingsBackupFile);
                    File.Move(appsettingsFilePath, appsettingsBackupFilePath);

                    // Verify renaming was successful
                    if (!File.Exists(appsettingsFilePath))
                    {
                        // Call RenameNewAppsetting
                        RenameNewAppsetting(session);
                    }
                }
                else
                {
                    session.Log($"File '{appsettingsFilePath}' or '{appsettingsFilePath}.new' does not exist in the specified folder.");
                }
            }
            catch (Exception e)
            {
                session.Log("RenameAppsetting():" + e.Message);
            }
        }

        /// <summary>
        /// Promotes the ".new" settings file to the live name. This relies on RenameAppsetting
        /// having already moved the old file away, which it does only when a ".new" file exists.
        /// </summary>
        public static void RenameNewAppsetting(Session session)
        {
            try
            {
                string directoryPath = @"C:\Program Files\LanvoLix\3CX LanvoLix Relay";

                string appsettingsNewFile = "appsettings.json.new";
                string appsettingsFile = "appsettings.json";

                string appsettingsNewFilePath = Path.Combine(directoryPath, appsettingsNewFile);

                // Both log lines are written on every call, before the existence check.
                session.Log("RenameNewAppsetting():" + appsettingsNewFilePath);
                session.Log($"appsettings.json.new is the new json file path");
                // Without the .new file, only a log line is written and UpdateRelaySettings is
                // skipped.
                if (File.Exists(appsettingsNewFilePath))
                {
                   
                    string appsettingsFilePath = Path.Combine(directoryPath, appsettingsFile);
                    // UpdateRelaySettings runs only after a successful rename, so it always works on
                    // the live file name.
                    File.Move(appsettingsNewFilePath, appsettingsFilePath);

                    // Call UpdateRelaySettings to update values
                    UpdateRelaySettings(session);
                }
                else
                {
                    session.Log("File path does not exist");
                }
            }
            catch(Exception e)
            {
                // Exceptions from the move or from UpdateRelaySettings are logged here and not
                // rethrown, so RenameAppsetting, and whoever called it, sees no failure.
                session.Log("RenameNewAppsetting():" + e.Message);
            }
        }
    }
}

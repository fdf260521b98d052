using System.Diagnostics;

namespace PrireDor.Utilities;

/// <summary>
/// Provides helper methods for executing shell commands.
/// </summary>
public static class ShellHelper
{
    /// <summary>
    /// Executes a shell command using bash.
    /// </summary>
    /// <param name="cmd">Shell command to execute.</param>
    /// <returns>Standard output text returned by the command.</returns>
    public static string Bash(this string cmd)
    {
        // Only double quotes are escaped, so that the command stays inside the quoted argument
        // passed to bash -c.
        var escapedArgs = cmd.Replace("\"", "\\\"");

        using var process = new Process
        {
            StartInfo = new ProcessStartInfo
            {
                FileName = "/bin/bash",
                Arguments = $"-c \"{escapedArgs}\"",
                RedirectStandardOutput = true,
                UseShellExecute = false,
                CreateNoWindow = true
            }
        };

        process.Start();
        // Standard output is read to the end before waiting for exit, so a full output pipe cannot
        // leave the child blocked while this thread waits.
        var result = process.StandardOutput.ReadToEnd();
        // The output is echoed to the console and also returned.
        Console.Write(result);
        process.WaitForExit();

        return result;
    }
}

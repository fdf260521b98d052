/*
 * Runs the daemon and service helpers on a Linux machine with systemd. The first test writes the
 * relay's unit file, then starts, restarts and stops the service, checking that it runs. A
 * collecting Serilog sink lets it assert the restart logged no stop failure. Its finally block
 * stops and disables the unit, deletes the unit file and removes any executable the test created.
 * The second test shows the unit copy needs the shipped Services folder. The third shows Windows
 * service calls return false or throw on Linux.
 */
using Serilog;
using Serilog.Core;
using Serilog.Events;

namespace PrireDor.Utilities.Tests;

public class DaemonTests : UtilitiesTest
{
    /// <summary>
    /// Collects each rendered log message so assertions can search their text.
    /// </summary>
    private sealed class Messages : List<string>, ILogEventSink
    {
        public void Emit(LogEvent logEvent) => Add(logEvent.RenderMessage());
    }

    [Fact]
    public void RelayDaemon_StartedStoppedAndRestartedThroughItsUnit()
    {
        // The unit's ExecStart: a long-running stand-in unless a relay is installed there.
        string host = RelayRoot + "/PrireDorHost";
        // Records whether the test created the executable, so the finally block deletes only its
        // own file and never an installed relay.
        bool laid = !File.Exists(host);
        if (laid)
        {
            Directory.CreateDirectory(RelayRoot);
            File.WriteAllText(host, "#!/bin/sh\nexec sleep 600\n");
            // 0b111_101_101 is mode 755: rwx for the owner and r-x for group and others, so
            // systemd can run the script.
            File.SetUnixFileMode(host, (UnixFileMode)0b111_101_101);
        }
        var messages = new Messages();
        // Swaps the global logger, so messages written through Log.Logger end up in messages.
        Log.Logger = new LoggerConfiguration().WriteTo.Sink(messages).CreateLogger();
        try
        {
            Assert.True(Utils.CreateRelayDaemonServiceFile(out string error), error);
            Assert.Contains("ExecStart=/opt/lanvolix/relay/PrireDorHost", File.ReadAllText(UnitFile));

            Assert.True(Utils.LinuxDaemonStart());
            Assert.True(Utils.IsDaemonRunning());

            Assert.True(Utils.LinuxDaemonRestart(0));
            // The restart must not log a stop failure, and the service must be running again
            // afterwards.
            Assert.DoesNotContain(messages, m => m.Contains("failed to stop"));
            Assert.True(Utils.IsDaemonRunning());

            Assert.True(Utils.LinuxDaemonStop(0, out error), error);
            Assert.False(Utils.IsDaemonRunning());
        }
        finally
        {
            // Stops and disables the unit directly through the shell, so a failed assertion
            // partway through still leaves nothing running.
            Utils.BashCmd("systemctl stop lanvolix_relay.service; systemctl disable lanvolix_relay.service");
            Utils.DeleteDaemonServiceFile();
            if (laid) File.Delete(host);
        }
        // Checked after cleanup: DeleteDaemonServiceFile removed the unit file.
        Assert.False(File.Exists(UnitFile));
    }

    [Fact]
    public void CopySystemdServiceFile_NeedsShippedUnitThenCopiesIt()
    {
        string services = RelayRoot + "/Services";
        // Without the Services folder the copy fails, and the error names the missing path.
        Assert.False(Utils.CopySystemdServiceFile(out string error));
        Assert.Equal($"Source path not found: {services}", error);

        Directory.CreateDirectory(services);
        File.WriteAllText(services + "/lanvolix_relay.service", "[Unit]\n");
        try
        {
            Assert.True(Utils.CopySystemdServiceFile(out error), error);
            Assert.Equal("[Unit]\n", File.ReadAllText(UnitFile));
        }
        finally
        {
            Directory.Delete(services, true);
            Utils.DeleteDaemonServiceFile();
        }
    }

    [Fact]
    public void WindowsServiceCalls_FailOnLinux()
    {
        Assert.False(Utils.WinServiceIsRunning());
        Assert.False(Utils.WinServiceStart());
        Utils.WinServiceStop();
        Assert.False(Utils.WinServiceExists(SharedUtilities.WIN_SERVICE_NAME));
        // Restart and GetServiceProcessId throw PlatformNotSupportedException instead of returning
        // false like the calls above.
        Assert.Throws<PlatformNotSupportedException>(Utils.WinServiceRestart);
        Assert.Throws<PlatformNotSupportedException>(() => Utils.GetServiceProcessId(SharedUtilities.WIN_SERVICE_NAME));
    }
}

// The library's calls share the console, the relay's folder and systemd: one test at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace PrireDor.Utilities.Tests;

public abstract class UtilitiesTest
{
    protected const string RelayRoot = SharedUtilities.LINUX_RELAY_ROOT_PATH;
    protected const string UnitFile = SharedUtilities.LINUX_DAEMON_SERVICE_PATH + "/" + SharedUtilities.LINUX_DAEMON_SERVICE_FILE;
    protected readonly SharedUtilities Utils = new();

    protected static string Capture(Action action)
    {
        var previous = Console.Out;
        var output = new StringWriter();
        Console.SetOut(output);
        try { action(); }
        finally { Console.SetOut(previous); }
        return output.ToString();
    }
}

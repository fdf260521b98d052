using PrireDor.Utilities;

// A few calls of the library: this machine's identity, then the relay's settings file.
var utils = new SharedUtilities();
Console.WriteLine($"Platform:    {utils.GetPlatform()}");
Console.WriteLine($"Machine:     {utils.GetMachineName()}");
Console.WriteLine($"MAC address: {utils.GetMacAddress()}");
Console.WriteLine($"Local IP:    {utils.GetLocalIPAddress()}");

string settings = utils.ReadAppSettings(out string error);
Console.WriteLine(string.IsNullOrEmpty(error) ? $"Relay settings: {settings}" : $"Relay settings error: {error}");

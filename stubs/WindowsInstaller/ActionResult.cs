// Stand-in for Windows Installer's ActionResult (DTF): what a custom action reports.
namespace Microsoft.Deployment.WindowsInstaller
{
    public enum ActionResult
    {
        Success,
        Failure
    }
}

// Stand-in for Windows Installer's CustomActionAttribute (DTF): marks a method that Windows Installer calls.
using System;

namespace Microsoft.Deployment.WindowsInstaller
{
    [AttributeUsage(AttributeTargets.Method)]
    public sealed class CustomActionAttribute : Attribute
    {
    }
}

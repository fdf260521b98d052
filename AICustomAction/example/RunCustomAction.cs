// Does Windows Installer's part for one custom action: makes a Session with the properties given
// as NAME=value, calls the action of that name, then prints its result and every property.
using System;
using System.Collections.Generic;
using AICustomAction;
using Microsoft.Deployment.WindowsInstaller;

namespace RunCustomAction
{
    public static class Program
    {
        public static int Main(string[] args)
        {
            if (args.Length == 0)
            {
                Console.WriteLine("Usage: RunCustomAction <Method> [NAME=value ...]");
                return 2;
            }

            var properties = new Dictionary<string, string>();
            // Argument 0 is the action name, so properties start at index 1. A NAME given twice
            // keeps its later value.
            for (int i = 1; i < args.Length; i++)
            {
                int idx = args[i].IndexOf('=');
                // idx <= 0 refuses both an argument with no '=' and one with an empty name such as
                // "=x". "A=" gives A an empty value.
                if (idx <= 0)
                {
                    Console.WriteLine("Not a property: " + args[i]);
                    return 2;
                }
                properties[args[i].Substring(0, idx)] = args[i].Substring(idx + 1);
            }

            // Only a method that takes exactly one Session matches.
            var method = typeof(CustomActions).GetMethod(args[0], new[] { typeof(Session) });
            if (method == null || !method.IsStatic)
            {
                Console.WriteLine("No custom action: " + args[0]);
                return 2;
            }

            var session = new Session(properties);
            object result = method.Invoke(null, new object[] { session });
            if (result != null)
            {
                Console.WriteLine("Result: " + result);
            }
            foreach (var property in session.Properties)
            {
                Console.WriteLine("Property(S): {0} = {1}", property.Key, property.Value);
            }
            // A null result counts as success and exits 0. Any ActionResult other than Success
            // exits 1.
            return result == null || (ActionResult)result == ActionResult.Success ? 0 : 1;
        }
    }
}

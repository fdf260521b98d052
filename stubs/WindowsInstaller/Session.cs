// Stand-in for Windows Installer's Session (DTF): a property bag and a log that writes to the console.
using System;
using System.Collections.Generic;

namespace Microsoft.Deployment.WindowsInstaller
{
    public class Session
    {
        private readonly SortedDictionary<string, string> properties = new SortedDictionary<string, string>(StringComparer.Ordinal);

        public Session(IDictionary<string, string> properties = null)
        {
            if (properties != null)
            {
                foreach (var property in properties)
                {
                    this[property.Key] = property.Value;
                }
            }
        }

        /// <summary>
        /// An unset property reads as an empty string, as in Windows Installer; setting null or
        /// an empty string removes it.
        /// </summary>
        public string this[string property]
        {
            get { return properties.TryGetValue(property, out var value) ? value : string.Empty; }
            set
            {
                if (string.IsNullOrEmpty(value))
                {
                    properties.Remove(property);
                }
                else
                {
                    properties[property] = value;
                }
            }
        }

        /// <summary>
        /// The properties that are set, by name.
        /// </summary>
        public IReadOnlyDictionary<string, string> Properties
        {
            get { return properties; }
        }

        public void Log(string msg)
        {
            Console.WriteLine(msg);
        }

        public void Log(string format, params object[] args)
        {
            Console.WriteLine(string.Format(format, args));
        }
    }
}

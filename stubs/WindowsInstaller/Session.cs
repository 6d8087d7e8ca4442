// Stand-in for Windows Installer's side of Microsoft.Deployment.WindowsInstaller (the engine is not
// on these machines): only what the custom actions call. A Session holds the installer's properties
// in memory and logs to the console.
using System;
using System.Collections.Generic;

namespace Microsoft.Deployment.WindowsInstaller
{
    public enum ActionResult
    {
        Success,
        Failure
    }

    [AttributeUsage(AttributeTargets.Method)]
    public sealed class CustomActionAttribute : Attribute
    {
    }

    public class Session
    {
        private readonly Dictionary<string, string> properties = new Dictionary<string, string>();

        /// <summary>
        /// An unset property reads as "", as in Windows Installer; each set is logged.
        /// </summary>
        public string this[string property]
        {
            get
            {
                string value;
                return properties.TryGetValue(property, out value) ? value : "";
            }
            set
            {
                properties[property] = value ?? "";
                Log("PROPERTY CHANGE: {0} = '{1}'", property, properties[property]);
            }
        }

        public void Log(string msg)
        {
            Console.WriteLine(msg);
        }

        public void Log(string format, params object[] args)
        {
            Log(string.Format(format, args));
        }
    }
}

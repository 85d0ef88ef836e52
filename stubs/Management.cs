// Stand-in for WMI (System.Management), a Windows service that this machine lacks; under Mono
// the framework's ManagementObjectSearcher.Get() throws. It answers the one query the program
// makes: a Win32_Processor query gives one processor with this machine's core count.
using System;
using System.Collections.Generic;

namespace System.Management
{
    public class ManagementObject
    {
        private readonly Dictionary<string, object> properties = new Dictionary<string, object>();

        internal ManagementObject(string name, object value)
        {
            properties[name] = value;
        }

        public object this[string propertyName]
        {
            get { return properties[propertyName]; }
        }
    }

    public class ManagementObjectSearcher
    {
        private readonly string query;

        public ManagementObjectSearcher(string queryString)
        {
            query = queryString;
        }

        public ManagementObject[] Get()
        {
            if (query.IndexOf("Win32_Processor", StringComparison.OrdinalIgnoreCase) < 0)
            {
                return new ManagementObject[0];
            }
            return new[] { new ManagementObject("NumberOfCores", Environment.ProcessorCount) };
        }
    }
}

// Stand-in for WMI (System.Management), which Mono does not implement. It answers only the PnP query
// that the program makes: each entry COM<n> of the working directory (a link to a serial device) is
// listed as a PnP entity named "USB Serial Device (COM<n>)".
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;

namespace System.Management
{
    public class ManagementBaseObject
    {
        private readonly Dictionary<string, object> properties;

        internal ManagementBaseObject(Dictionary<string, object> properties) => this.properties = properties;

        public object this[string propertyName] => properties[propertyName];
    }

    public class ManagementObjectSearcher : IDisposable
    {
        public ManagementObjectSearcher(string queryString) { }

        public IEnumerable<ManagementBaseObject> Get()
        {
            return Directory.GetFileSystemEntries(Directory.GetCurrentDirectory())
                .Select(Path.GetFileName)
                .Where(name => Regex.IsMatch(name, @"^COM\d+$"))
                .OrderBy(name => name)
                .Select(name => new ManagementBaseObject(new Dictionary<string, object> { ["Name"] = $"USB Serial Device ({name})" }))
                .ToList();
        }

        public void Dispose() { }
    }
}

// Stand-in for Windows WMI (the System.Management package), which throws off Windows. It serves
// only the members that the app's services call, from the JSON file named by the environment
// variable WMI_STUB_DATA: an object of class name -> array of instances (property -> value).
// A query names its class after FROM and may filter with one WHERE Prop='value'.
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace System.Management
{
    public class ManagementBaseObject
    {
        private readonly Dictionary<string, object?> _properties;

        internal ManagementBaseObject(Dictionary<string, object?> properties)
        {
            _properties = properties;
        }

        // A property that the instance lacks reads as null, as an unset WMI property does.
        public object? this[string propertyName] => _properties.TryGetValue(propertyName, out var value) ? value : null;
    }

    public class ManagementObject : ManagementBaseObject
    {
        internal ManagementObject(Dictionary<string, object?> properties) : base(properties) { }
    }

    public class ManagementObjectCollection : IEnumerable<ManagementBaseObject>, IDisposable
    {
        private readonly List<ManagementObject> _objects;

        internal ManagementObjectCollection(List<ManagementObject> objects)
        {
            _objects = objects;
        }

        public IEnumerator<ManagementBaseObject> GetEnumerator() => _objects.GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
        public void Dispose() { }
    }

    public class ManagementObjectSearcher : IDisposable
    {
        private static readonly Regex Query = new Regex(@"\bFROM\s+(\w+)(?:\s+WHERE\s+(\w+)\s*=\s*'([^']*)')?", RegexOptions.IgnoreCase);
        private readonly string _queryString;

        public ManagementObjectSearcher(string queryString)
        {
            _queryString = queryString;
        }

        public ManagementObjectCollection Get()
        {
            var match = Query.Match(_queryString);
            if (!match.Success) throw new ArgumentException("Invalid query: " + _queryString);

            var objects = new List<ManagementObject>();
            string? dataPath = Environment.GetEnvironmentVariable("WMI_STUB_DATA");
            if (string.IsNullOrEmpty(dataPath)) return new ManagementObjectCollection(objects);

            using var data = JsonDocument.Parse(File.ReadAllText(dataPath));
            foreach (var wmiClass in data.RootElement.EnumerateObject())
            {
                if (!wmiClass.Name.Equals(match.Groups[1].Value, StringComparison.OrdinalIgnoreCase)) continue;
                foreach (var instance in wmiClass.Value.EnumerateArray())
                {
                    var properties = instance.EnumerateObject()
                        .ToDictionary(p => p.Name, p => ToValue(p.Value), StringComparer.OrdinalIgnoreCase);
                    // WMI compares strings without regard to case.
                    if (match.Groups[2].Success &&
                        !string.Equals(properties.GetValueOrDefault(match.Groups[2].Value)?.ToString(), match.Groups[3].Value, StringComparison.OrdinalIgnoreCase))
                        continue;
                    objects.Add(new ManagementObject(properties));
                }
            }
            return new ManagementObjectCollection(objects);
        }

        private static object? ToValue(JsonElement value) => value.ValueKind switch
        {
            JsonValueKind.String => value.GetString(),
            JsonValueKind.Number => value.TryGetInt64(out long whole) ? whole : value.GetDouble(),
            JsonValueKind.True => true,
            JsonValueKind.False => false,
            _ => null
        };

        public void Dispose() { }
    }

    public static class ManagementDateTimeConverter
    {
        // DMTF text is yyyyMMddHHmmss.ffffff, then the sign and minutes of the offset from UTC,
        // e.g. 20240101120000.000000+060. The result is in local time.
        public static DateTime ToDateTime(string dmtfDate)
        {
            var time = DateTime.ParseExact(dmtfDate.Substring(0, 21), "yyyyMMddHHmmss.ffffff", CultureInfo.InvariantCulture);
            int offsetMinutes = int.Parse(dmtfDate.Substring(21), NumberStyles.AllowLeadingSign, CultureInfo.InvariantCulture);
            return new DateTimeOffset(time, TimeSpan.FromMinutes(offsetMinutes)).LocalDateTime;
        }
    }
}

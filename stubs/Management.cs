// Stand-in for WMI (System.Management), which the NuGet package only serves on Windows. The video
// controllers are the names in the environment variable VIDEO_CONTROLLERS, separated by ';'.
using System.Collections.Generic;

namespace System.Management
{
    public class PropertyData
    {
        public object Value { get; set; }
    }

    public class ManagementObject : IDisposable
    {
        public Dictionary<string, PropertyData> Properties { get; } = new Dictionary<string, PropertyData>();

        public void Dispose()
        {
        }
    }

    // Holds nothing native here, so disposing it releases nothing.
    public class ManagementObjectCollection : List<ManagementObject>, IDisposable
    {
        public void Dispose()
        {
        }
    }

    public class ManagementObjectSearcher : IDisposable
    {
        private readonly string _query;

        public ManagementObjectSearcher(string query)
        {
            _query = query;
        }

        public ManagementObjectCollection Get()
        {
            var objects = new ManagementObjectCollection();
            if (_query.EndsWith("FROM Win32_VideoController", StringComparison.OrdinalIgnoreCase))
            {
                var names = Environment.GetEnvironmentVariable("VIDEO_CONTROLLERS") ?? "";
                foreach (var name in names.Split(';', StringSplitOptions.RemoveEmptyEntries))
                {
                    var controller = new ManagementObject();
                    controller.Properties["Name"] = new PropertyData { Value = name };
                    objects.Add(controller);
                }
            }
            return objects;
        }

        public void Dispose()
        {
        }
    }
}

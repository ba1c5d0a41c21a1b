/*
 * Groups a device's project, identifier string and tables; Tables starts as an empty list.
 */
using System.Collections.Generic;

namespace Plugin.Common
{
    public class Device
    {
        public Project Project { get; set; }

        public string GUID { get; set; }

        public List<DeviceTable> Tables { get; set; } = new List<DeviceTable>();
    }
}

using System.Collections.Generic;

namespace Plugin.Common
{
    public class DeviceTable
    {
        public string Name { get; set; }

        /// <summary>
        /// The device this table belongs to; its database holds the table.
        /// </summary>
        public Device Device { get; set; }

        public List<DeviceField> fields = new List<DeviceField>();
    }
}

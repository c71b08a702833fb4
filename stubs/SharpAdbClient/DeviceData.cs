// Stands in for the SharpAdbClient package: a device as the ADB server lists it
using System;
using System.Collections.Generic;
using System.Linq;

namespace SharpAdbClient
{
    public class DeviceData
    {
        public string Serial { get; set; }
        public string Name { get; set; }
        public string State { get; set; }

        // One line a device: the serial, blanks, the state (device once online), then key:value fields such as device:NAME
        internal static List<DeviceData> ParseList(string list)
        {
            return list.Split(new[] { '\n' }, StringSplitOptions.RemoveEmptyEntries)
                .Select(line => line.Split(new[] { ' ', '\t' }, StringSplitOptions.RemoveEmptyEntries))
                .Select(fields => new DeviceData
                {
                    Serial = fields[0],
                    State = fields[1],
                    Name = fields.Where(f => f.StartsWith("device:")).Select(f => f.Substring(7)).FirstOrDefault()
                })
                .ToList();
        }
    }
}

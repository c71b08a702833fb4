// Stands in for the SharpAdbClient package: the requests to the ADB server
using System.Collections.Generic;
using System.Net;

namespace SharpAdbClient
{
    public class AdbClient
    {
        public const int AdbServerPort = 5037;

        public static AdbClient Instance { get; } = new AdbClient();

        // Each call opens its own connection: the monitor's threads call them while the window does
        internal AdbSocket Open(string request)
        {
            AdbSocket socket = new AdbSocket(new IPEndPoint(IPAddress.Loopback, AdbServerPort));
            socket.SendRequest(request);
            return socket;
        }

        // The server takes port 5555 when none is given; a failed connection is a message, not an error
        public string Connect(string host)
        {
            using (AdbSocket socket = Open("host:connect:" + host))
            {
                return socket.ReadString();
            }
        }

        public List<DeviceData> GetDevices()
        {
            using (AdbSocket socket = Open("host:devices-l"))
            {
                return DeviceData.ParseList(socket.ReadString());
            }
        }

        public void ExecuteRemoteCommand(string command, DeviceData device, ConsoleOutputReceiver receiver)
        {
            using (AdbSocket socket = Open("host:transport:" + device.Serial))
            {
                socket.SendRequest("shell:" + command);
                receiver.Output = socket.ReadToEnd();
            }
        }
    }
}

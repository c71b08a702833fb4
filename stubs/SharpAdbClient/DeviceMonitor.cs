// Stands in for the SharpAdbClient package: follows host:track-devices on a background thread until disposed, and its event's arguments
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;

namespace SharpAdbClient
{
    public class DeviceMonitor : IDisposable
    {
        private AdbSocket socket;

        /// <summary>
        /// Only this event is raised here; SharpAdbClient's monitor also raises DeviceDisconnected
        /// and DeviceChanged.
        /// </summary>
        public event EventHandler<DeviceDataEventArgs> DeviceConnected;

        public bool IsRunning { get; private set; }

        public DeviceMonitor(AdbSocket socket)
        {
            this.socket = socket;
        }

        public void Start()
        {
            socket.SendRequest("host:track-devices");
            IsRunning = true;
            new Thread(Monitor) { IsBackground = true }.Start();
        }

        // Raise DeviceConnected for every serial that was not online before
        private void Monitor()
        {
            List<string> serials = new List<string>();
            try
            {
                while (true)
                {
                    List<DeviceData> devices = DeviceData.ParseList(socket.ReadString()).Where(d => d.State == "device").ToList();
                    foreach (DeviceData device in devices.Where(d => !serials.Contains(d.Serial)))
                    {
                        DeviceConnected?.Invoke(this, new DeviceDataEventArgs { Device = device });
                    }
                    serials = devices.Select(d => d.Serial).ToList();
                }
            }
            catch (Exception)
            {
                // the server closed the connection, the monitor was disposed or a handler threw: this monitor ends, not the program
            }
            finally
            {
                IsRunning = false;
                socket.Dispose();
            }
        }

        public void Dispose()
        {
            socket.Dispose();
        }
    }

    public class DeviceDataEventArgs : EventArgs
    {
        public DeviceData Device { get; set; }
    }
}

// Stands in for the SharpAdbClient package: starts the ADB server
using System.Diagnostics;
using System.Net.Sockets;

namespace SharpAdbClient
{
    public enum StartServerResult
    {
        AlreadyRunning,
        Started
    }

    public class AdbServer
    {
        // A server that answers host:version is left as it is (restartServerIfNewer is not used); else adbPath starts one
        public StartServerResult StartServer(string adbPath, bool restartServerIfNewer)
        {
            // SharpAdbClient restarts an outdated server when restartServerIfNewer is true.
            try
            {
                using (AdbSocket socket = AdbClient.Instance.Open("host:version"))
                {
                    socket.ReadString();
                    return StartServerResult.AlreadyRunning;
                }
            }
            catch (SocketException)
            {
                // no server listens
            }

            Process.Start(adbPath, "start-server").WaitForExit();
            return StartServerResult.Started;
        }
    }
}

// Stands in for the SharpAdbClient package: one connection to the ADB server, with its request and reply framing
using System;
using System.Globalization;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;

namespace SharpAdbClient
{
    public class AdbSocket : IDisposable
    {
        private TcpClient tcpClient = new TcpClient();
        private NetworkStream stream;

        public AdbSocket(IPEndPoint endPoint)
        {
            tcpClient.Connect(endPoint);
            stream = tcpClient.GetStream();
        }

        // Send 4 hex digits of length and the request, then read OKAY or throw the FAIL message
        public void SendRequest(string request)
        {
            byte[] data = Encoding.UTF8.GetBytes(Encoding.UTF8.GetByteCount(request).ToString("X4") + request);
            stream.Write(data, 0, data.Length);
            if (Encoding.ASCII.GetString(Read(4)) != "OKAY")
                throw new Exception(ReadString());
        }

        // Read 4 hex digits of length, then that much text
        public string ReadString()
        {
            int length = int.Parse(Encoding.ASCII.GetString(Read(4)), NumberStyles.HexNumber);
            return Encoding.UTF8.GetString(Read(length));
        }

        // Read until the server closes the connection
        public string ReadToEnd()
        {
            using (StreamReader reader = new StreamReader(stream, Encoding.UTF8))
            {
                return reader.ReadToEnd();
            }
        }

        private byte[] Read(int count)
        {
            byte[] data = new byte[count];
            int read = 0;
            while (read < count)
            {
                int n = stream.Read(data, read, count - read);
                if (n == 0)
                    throw new EndOfStreamException("The ADB server closed the connection");
                read += n;
            }
            return data;
        }

        public void Dispose()
        {
            tcpClient.Dispose();
        }
    }
}

using System;
using System.IO;
using System.Linq;
using System.Net.Sockets;
using System.Text;

namespace SC.Common.Net
{
    /// <summary>
    /// Stands in for the RPC connection (TCP port 135) to a remote Windows computer's service control manager and
    /// WMI, which this machine lacks: one request line of tab-separated, URL-escaped fields, answered by one line of
    /// such fields whose first is a Win32 error code (0: done). The stand-in computers of stubs/RemoteComputer answer.
    /// </summary>
    internal static class RemoteComputerConnection
    {
        internal const int RpcPort = 135;

        /// <summary>
        /// Sends one request to the host and returns the answer's code (out) and fields after it. A host that cannot be
        /// reached throws SocketException or IOException.
        /// </summary>
        internal static string[] Call(string host, out int code, params string[] fields)
        {
            using (var client = new TcpClient())
            {
                try
                {
                    if (!client.ConnectAsync(host, RpcPort).Wait(5000))
                    {
                        throw new SocketException((int)SocketError.TimedOut);
                    }
                }
                catch (AggregateException ex)
                {
                    throw ex.InnerException;
                }
                NetworkStream stream = client.GetStream();
                byte[] request = Encoding.UTF8.GetBytes(string.Join("\t", fields.Select(f => Uri.EscapeDataString(f ?? string.Empty))) + "\n");
                stream.Write(request, 0, request.Length);
                // Poll, not ReceiveTimeout: Mono restarts a blocking receive's timeout after each interruption.
                if (!client.Client.Poll(60000000, SelectMode.SelectRead))
                {
                    throw new IOException("The remote computer did not answer.");
                }
                string line = new StreamReader(stream, Encoding.UTF8).ReadLine();
                if (line == null)
                {
                    throw new IOException("The remote computer closed the connection.");
                }
                string[] answer = line.Split('\t').Select(Uri.UnescapeDataString).ToArray();
                code = int.Parse(answer[0]);
                return answer.Skip(1).ToArray();
            }
        }
    }
}

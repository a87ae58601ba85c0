// Stand-in for the site data server that satin-get-data polls: it answers each request
// {"siteNumber":"7","lastLogId":N} with the messages of <folder>/<siteNumber>.txt numbered above N.
using Newtonsoft.Json;
using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;

class Program
{
    public class RequestData
    {
        public string siteNumber { get; set; }
        public int lastLogId { get; set; }
    }

    public class ResponseData
    {
        public int lastLogId { get; set; }
        public string data { get; set; }
    }

    static void Main(string[] args)
    {
        if (args.Length < 2)
        {
            Console.WriteLine("Usage: data-server <port> <folder>");
            return;
        }

        int port = int.Parse(args[0]);
        string folder = args[1];
        UdpClient udpServer = new UdpClient(new IPEndPoint(IPAddress.Loopback, port));

        while (true)
        {
            IPEndPoint remoteEP = new IPEndPoint(IPAddress.Any, 0);
            byte[] receivedBytes = udpServer.Receive(ref remoteEP);
            var request = JsonConvert.DeserializeObject<RequestData>(Encoding.UTF8.GetString(receivedBytes));

            // Message k is line k of the site's file, read anew at each request. The client asks
            // with -1 when its file holds no message number yet, which also means from the first.
            var response = new ResponseData { lastLogId = request.lastLogId, data = "" };
            string sitePath = Path.Combine(folder, request.siteNumber + ".txt");
            string[] lines = File.Exists(sitePath) ? File.ReadAllLines(sitePath) : new string[0];
            for (int k = Math.Max(request.lastLogId, 0) + 1; k <= lines.Length; k++)
            {
                response.data += string.Format("message number={0} {1}\n", k, lines[k - 1]);
                response.lastLogId = k;
            }

            byte[] sendBytes = Encoding.UTF8.GetBytes(JsonConvert.SerializeObject(response));
            udpServer.Send(sendBytes, sendBytes.Length, remoteEP);
            Console.WriteLine(string.Format("site {0} lastLogId {1} sent {2}", request.siteNumber, request.lastLogId, response.lastLogId - request.lastLogId));
        }
    }
}

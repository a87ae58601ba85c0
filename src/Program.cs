/*
 * Polls a UDP server for one site's data and appends what comes back to a local text file. Main
 * reads five arguments and starts a timer that calls RunApp. Each run takes a shared lock and then
 * loops: it finds the last message number in the tail of the data file, records it in a side file,
 * sends it with the site number as JSON, and appends the reply's data field. Starting a newer run
 * bumps the shared run counter, which ends the older loop and releases the lock. WriteLog appends
 * timestamped lines to a log file under SatinPath.
 */
using Newtonsoft.Json;
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;

class Program
{
    /// <summary>
    /// Newtonsoft maps the reply's JSON keys onto these properties by name, and the loop reads only
    /// data.
    /// </summary>
    public class ResponseData
    {
        public int lastLogId { get; set; }
        public string data { get; set; }
    }

    /// <summary>
    /// Main replaces this default with the first argument, and WriteLog builds the log path from
    /// it.
    /// </summary>
    public static string SatinPath = "c:/satin";
    static private Timer timer;
    /// <summary>
    /// Counts timer callbacks, so each run can compare its own number with it to tell whether a
    /// newer run has started.
    /// </summary>
    static private int runs;
    static private object runLock = new object();
    /// <summary>
    /// A string becomes one timestamped line and a Dictionary becomes one line per entry. Any other
    /// type gives empty text, so only newlines are written. A new file starts with the text, while
    /// an existing one gets a blank line before it.
    /// </summary>
    static private void WriteLog(object obj)
    {
        try
        {
            string path = Path.Combine(SatinPath, "log/satin-get-data.txt");
            string log = "";
            Type objType = obj.GetType();
            if (objType == typeof(string))
            {
                log = string.Format("{0:yyyy-MM-dd HH:mm:ss} {1}", DateTime.Now, obj);
            }
            else if (objType.IsGenericType &&
                     objType.GetGenericTypeDefinition() == typeof(Dictionary<,>))
            {
                foreach (DictionaryEntry entry in (IDictionary)obj)
                {
                    log += string.Format("{0:yyyy-MM-dd HH:mm:ss} {1}={2}\n", DateTime.Now, entry.Key, entry.Value);
                }
            }
            if (!File.Exists(path))
            {
                using (StreamWriter sw = File.CreateText(path))
                {
                    sw.Write(log + "\n");
                }
            }
            else
            {
                using (StreamWriter sw = File.AppendText(path))
                {
                    sw.Write("\n" + log + "\n");
                }
            }
        }
        catch (Exception)
        {
            // Any failure, such as a missing log folder, is printed here instead of thrown, so
            // logging cannot stop the poll loop.
            Console.WriteLine("Log File Not found");
        }
    }

    static void Main(string[] args)
    {
        // Arguments are path, process id, site, IP and port in that order, and int.Parse throws on
        // non-numeric values before the timer is created.
        if (args.Length < 5)
        {
            Console.WriteLine("Not enough arguments provided.");
            return;
        }


        var parameters = new
        {
            Path = args[0],
            ProcessId = int.Parse(args[1]),
            Site = int.Parse(args[2]),
            IpAddress = args[3],
            Port = int.Parse(args[4])
        };
        SatinPath = parameters.Path;

        // The first run starts at once, then every 30 minutes on a thread-pool thread, where it ends
        // the earlier polling loop. The static field keeps the timer referenced.
        timer = new Timer(RunApp, parameters, 0, (int)TimeSpan.FromMinutes(30).TotalMilliseconds);

        // The event is never set, so the main thread blocks forever while the timer works on pool
        // threads.
        new ManualResetEvent(false).WaitOne();
    }

    /// <summary>
    /// Returns 0 when the data file is missing and -1 when the tail holds no match. Later matches
    /// overwrite earlier ones, so it gives the last number in the file, not the largest.
    /// </summary>
    private static int GetLastMessageNumber()
    {
        string filePath = "satin-get-data.txt";
        string pattern = @"message number=(\d+)";
        int lastMessageNumber = -1;
        if (!File.Exists(filePath))
        {
            return 0;
        }

        byte[] buffer = new byte[4096]; // Buffer to store the read chunk
        long position = 0;
        using (var stream = new FileStream(filePath, FileMode.Open, FileAccess.Read))
        {
            // For example, a 10,000-byte file gives position 5,904 and the final 4,096 bytes are
            // read, while a 1,000-byte file gives a negative position, so the whole file is read.
            position = stream.Length - buffer.Length;
            if (position < 0)
            {
                position = 0;
                buffer = new byte[stream.Length]; // Adjust buffer size if file is smaller than 4KB
            }

            // Read from the calculated position to the end of the file
            stream.Seek(position, SeekOrigin.Begin);
            stream.Read(buffer, 0, buffer.Length);

            string data = Encoding.UTF8.GetString(buffer);
            MatchCollection matches = Regex.Matches(data, pattern);
            foreach (Match match in matches)
            {
                int currentMessageNumber;
                // TryParse skips digit runs too large for an int.
                if (int.TryParse(match.Groups[1].Value, out currentMessageNumber))
                {
                    lastMessageNumber = currentMessageNumber;
                }
            }
        }
        return lastMessageNumber;
    }

    private static void RunApp(object state)
    {
        // Interlocked gives concurrent callbacks distinct numbers, and from here on the older loop
        // sees run != runs and exits.
        int run = Interlocked.Increment(ref runs);
        dynamic parameters = state;
        string satinVersion = Assembly.GetExecutingAssembly().GetName().Version.ToString();
        string satinPath = parameters.Path;
        int processId = parameters.ProcessId;
        int siteNumber = parameters.Site;
        string ipAddress = parameters.IpAddress;
        int port = parameters.Port;

        // A site number or port of zero or below ends this run before any socket is opened.
        if (string.IsNullOrEmpty(ipAddress) || port <= 0 || siteNumber <= 0)
        {
            WriteLog("Missing IP, port, or site number.");
            return;
        }

        WriteLog("satin-get-data.exe v" + satinVersion);
        WriteLog(string.Format("parameters {0} {1} {2} {3} {4}", satinPath, processId, siteNumber, ipAddress, port));
        UdpClient udpClient = new UdpClient();
        // With no reply within 5 seconds, Receive throws a SocketException, which the inner
        // handler logs before the loop tries again.
        udpClient.Client.ReceiveTimeout = 5000;
        // A newer run waits here until the earlier loop has seen it and ended.
        Monitor.Enter(runLock);

        try
        {
            udpClient.Connect(ipAddress, port);

            while (run == runs)
            {
                try
                {
                    int lastLogId = GetLastMessageNumber();

                    // Store the last log ID in lastLogId.txt
                    string lastLogIdFile = "lastLogId.txt";
                    int value;
                    if (!File.Exists(lastLogIdFile))
                    {
                        File.Create(lastLogIdFile).Close();
                        File.WriteAllText(lastLogIdFile, lastLogId.ToString());
                    }
                    else
                    {

                        if (int.TryParse(File.ReadAllText(lastLogIdFile), out value))
                        {
                            // If the value is different from the last log ID, update the file
                            if (lastLogId != value)
                            {
                                File.WriteAllText(lastLogIdFile, lastLogId.ToString());
                            }
                        }
                        else
                        {
                            File.WriteAllText(lastLogIdFile, lastLogId.ToString());
                        }
                    }
                    // With site 12 and last id 40, this builds {"siteNumber":"12","lastLogId":40},
                    // which quotes the site number and leaves the id bare.
                    string jsonString = string.Format("{{\"siteNumber\":\"{0}\",\"lastLogId\":{1}}}", siteNumber, lastLogId);
                    byte[] sendBytes = Encoding.ASCII.GetBytes(jsonString);
                    udpClient.Send(sendBytes, sendBytes.Length);

                    IPEndPoint remoteEP = new IPEndPoint(IPAddress.Any, 0);
                    byte[] receivedBytes = udpClient.Receive(ref remoteEP);
                    string receivedString = Encoding.ASCII.GetString(receivedBytes);


                    var responseData = JsonConvert.DeserializeObject<ResponseData>(receivedString);

                    if (!string.IsNullOrEmpty(responseData.data))
                    {
                        string filePath = "satin-get-data.txt";
                        if (!File.Exists(filePath))
                        {
                            File.Create(filePath).Close();
                        }
                        // The text is appended with no separator, and the next
                        // GetLastMessageNumber call reads it to pick the next id to request.
                        File.AppendAllText(filePath, responseData.data);
                    }
                }
                catch (SocketException ex)
                {
                    WriteLog(string.Format("A network error occurred: {0} \n parameters {1}, {2}, {3}", ex.Message, ipAddress, port, siteNumber));
                }
                catch (Exception ex)
                {
                    WriteLog(string.Format("An error occurred: {0} \n parameters {1}, {2}, {3}", ex.Message, ipAddress, port, siteNumber));
                }
                // The 5-second pause applies after errors too, so a dead server is polled at that
                // rate.
                Thread.Sleep(5000);
            }
        }
        catch (Exception ex)
        {
            // This catches failures outside the polling loop, such as Connect throwing on a bad
            // address.
            WriteLog(ex.ToString());
            return;
        }
        finally
        {
            // Releasing the lock here lets the newer run that is waiting at Monitor.Enter go
            // ahead.
            udpClient.Close();
            Monitor.Exit(runLock);
        }
    }
}

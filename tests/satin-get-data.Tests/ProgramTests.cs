/*
 * Runs satin-get-data.dll, and in one test also data-server.dll, through dotnet as child
 * processes, then checks what they print, log and write to files. The constructor makes the folder
 * and its log subfolder before any process starts. Each test's finally stops its processes before
 * Dispose deletes the folder. Results are read by polling files with WaitFor, since the processes
 * keep writing while they run. FreePort supplies ports, so the program can be pointed at one with
 * or without a server behind it.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using Xunit;

// Each test runs the built program as its own process in a fresh temporary folder, which is both
// its working directory and its <path>, and ends every process it started.
public class ProgramTests : IDisposable
{
    private readonly string dir;
    private readonly string logPath;

    public ProgramTests()
    {
        // xUnit makes a new instance for each test, so each test gets its own uniquely named
        // folder.
        dir = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString());
        Directory.CreateDirectory(Path.Combine(dir, "log"));
        logPath = Path.Combine(dir, "log", "satin-get-data.txt");
    }

    public void Dispose()
    {
        Directory.Delete(dir, true);
    }

    private Process Start(string dll, params string[] args)
    {
        // Redirecting standard output lets FewerThanFiveArgumentsStops read what the program
        // printed.
        var info = new ProcessStartInfo("dotnet") { WorkingDirectory = dir, RedirectStandardOutput = true };
        // Both dll names resolve next to the test assembly, so both programs must be built into
        // its output folder.
        info.ArgumentList.Add(Path.Combine(AppContext.BaseDirectory, dll));
        foreach (string arg in args)
        {
            info.ArgumentList.Add(arg);
        }
        return Process.Start(info);
    }

    private static void Stop(Process process)
    {
        // Kill(true) ends the whole process tree, and waiting for exit keeps Dispose from deleting
        // the folder while a process still runs.
        process.Kill(true);
        process.WaitForExit();
    }

    private static string Read(string path)
    {
        try
        {
            return File.ReadAllText(path);
        }
        catch (IOException)
        {
            // A missing file, or one held by a writer, reads as empty, so WaitFor simply tries
            // again.
            return "";
        }
    }

    // Waits up to 30 s for the file to contain the text, and returns what it holds then.
    private static string WaitFor(string path, string text)
    {
        // 300 tries of 100 ms make the 30 s limit. On timeout, the current contents are returned
        // so the failing assertion shows them.
        for (int i = 0; i < 300 && !Read(path).Contains(text); i++)
        {
            Thread.Sleep(100);
        }
        return Read(path);
    }

    private static int FreePort()
    {
        using (var udp = new UdpClient(new IPEndPoint(IPAddress.Loopback, 0)))
        {
            // The socket closes on return, which frees the port the OS picked, though another
            // process could take it before the test uses it.
            return ((IPEndPoint)udp.Client.LocalEndPoint).Port;
        }
    }

    [Fact]
    public void FewerThanFiveArgumentsStops()
    {
        Process program = Start("satin-get-data.dll", dir, "1", "7", "127.0.0.1");
        try
        {
            Assert.True(program.WaitForExit(30000));
            Assert.Contains("Not enough arguments provided.", program.StandardOutput.ReadToEnd());
        }
        finally
        {
            Stop(program);
        }
    }

    [Fact]
    public void SiteNumberZeroIsRefused()
    {
        // The third program argument is the site number, and 0 must be logged as missing with no
        // lastLogId.txt written.
        Process program = Start("satin-get-data.dll", dir, "1", "0", "127.0.0.1", FreePort().ToString());
        try
        {
            Assert.Contains("Missing IP, port, or site number.", WaitFor(logPath, "Missing IP"));
            Assert.False(File.Exists(Path.Combine(dir, "lastLogId.txt")));
        }
        finally
        {
            Stop(program);
        }
    }

    [Fact]
    public void ResumesFromLastNumberInTailAndLogsNetworkError()
    {
        // 99 lies before the last 4096 bytes, so only 5 and then 6 are seen.
        File.WriteAllText(Path.Combine(dir, "satin-get-data.txt"),
            "message number=99\n" + new string('x', 5000) + "\nmessage number=5 a\nmessage number=6 b\n");
        // Nothing listens on this port, so the request fails and the program must log a network
        // error.
        int port = FreePort();
        Process program = Start("satin-get-data.dll", dir, "1", "7", "127.0.0.1", port.ToString());
        try
        {
            string log = WaitFor(logPath, "A network error occurred");
            Assert.Contains("satin-get-data.exe v", log);
            Assert.Contains(string.Format("parameters {0} 1 7 127.0.0.1 {1}", dir, port), log);
            Assert.Contains("A network error occurred", log);
            Assert.Equal("6", Read(Path.Combine(dir, "lastLogId.txt")));
        }
        finally
        {
            Stop(program);
        }
    }

    [Fact]
    public void BringsSiteMessagesFromDataServer()
    {
        string siteFile = Path.Combine(dir, "7.txt");
        string dataFile = Path.Combine(dir, "satin-get-data.txt");
        string lastLogIdFile = Path.Combine(dir, "lastLogId.txt");
        File.WriteAllText(siteFile, "first\nsecond\n");
        string port = FreePort().ToString();
        // The server gets the same port and folder, so it answers from 7.txt.
        Process server = Start("data-server.dll", port, dir);
        Process program = Start("satin-get-data.dll", dir, "1", "7", "127.0.0.1", port);
        try
        {
            // The expected text follows the server's format "message number={k} {line}\n".
            Assert.Equal("message number=1 first\nmessage number=2 second\n", WaitFor(dataFile, "second\n"));
            Assert.Equal("2", WaitFor(lastLogIdFile, "2"));

            // The full-file check below shows the program keeps polling from 2 and appends only
            // message 3, without repeating the first two.
            File.AppendAllText(siteFile, "third\n");
            WaitFor(lastLogIdFile, "3");
            Assert.Equal("message number=1 first\nmessage number=2 second\nmessage number=3 third\n", Read(dataFile));
        }
        finally
        {
            Stop(program);
            Stop(server);
        }
    }
}

using System;
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;

namespace Tests
{
    /// <summary>An SMTP server on this machine (Debian's python3-aiosmtpd) that keeps the mails it prints.</summary>
    sealed class SmtpSink : IDisposable
    {
        readonly Process server;
        readonly StringBuilder output = new StringBuilder();

        public SmtpSink()
        {
            TcpListener free = new TcpListener(IPAddress.Loopback, 0);
            free.Start();
            Port = ((IPEndPoint)free.LocalEndpoint).Port;
            free.Stop();
            server = Process.Start(new ProcessStartInfo("/usr/bin/python3", "-u -m aiosmtpd -n -l 127.0.0.1:" + Port) { UseShellExecute = false, RedirectStandardOutput = true });
            server.OutputDataReceived += (s, e) => { lock (output) output.AppendLine(e.Data); };
            server.BeginOutputReadLine();
            for (DateTime until = DateTime.Now.AddSeconds(20); ; Thread.Sleep(200))
            {
                try { using (new TcpClient("127.0.0.1", Port)) return; }
                catch (SocketException) { if (DateTime.Now > until) throw; }
            }
        }

        public int Port { get; private set; }

        /// <summary>What the server printed of the mails so far, after a moment for the last one to arrive.</summary>
        public string Mails { get { Thread.Sleep(300); lock (output) return output.ToString(); } }

        public int Count { get { return Regex.Matches(Mails, "MESSAGE FOLLOWS").Count; } }

        public void Dispose()
        {
            if (!server.HasExited) server.Kill();
            server.WaitForExit();   // lets the output reader finish first; else it may close a pipe number that the next test reuses
            server.Dispose();
        }
    }
}

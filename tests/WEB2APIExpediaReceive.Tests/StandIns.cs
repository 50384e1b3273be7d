using System;
using System.Collections.Generic;
using System.Configuration;
using System.Diagnostics;
using System.IO;
using System.Net.Mail;
using System.Net.Sockets;
using System.Threading;

namespace WEB2APIExpediaReceive.Tests
{
    /// <summary>
    /// Starts the Expedia stand-in and Debian's aiosmtpd on the ports of the service's settings, each with a folder of its own
    /// </summary>
    public class StandIns : IDisposable
    {
        /// <summary>
        /// The GUID in "N" form is 32 hex digits without hyphens, so each instance gets its own
        /// folder and parallel fixtures never share bookings or mail.
        /// </summary>
        public readonly string Folder = Path.Combine(Path.GetTempPath(), "expedia-tests-" + Guid.NewGuid().ToString("N"));
        public readonly List<string> Output = new List<string>();
        private readonly Process mExpedia;
        private readonly Process mMail;

        public string Bookings { get { return Path.Combine(Folder, "bookings"); } }
        public string Mail { get { return Path.Combine(Folder, "mail"); } }

        public StandIns()
        {
            Directory.CreateDirectory(Bookings);
            // If the configured URL names no port, Uri gives the scheme's default, for example 80
            // for http.
            int lExpediaPort = new Uri(ConfigurationManager.AppSettings["ExpediaBookingRetrieval"]).Port;
            int lMailPort = new SmtpClient().Port;
            mExpedia = start("mono", Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "ExpediaStandIn.exe") + " " + lExpediaPort + " " + Bookings + " lordalia secret", true);
            // The handler runs on a background thread, hence the lock; at end of stream Data is
            // null, so a null entry can be appended.
            mExpedia.OutputDataReceived += (pSender, pArgs) => { lock (Output) { Output.Add(pArgs.Data); } };
            // Reading must start after the handler is attached.
            mExpedia.BeginOutputReadLine();
            mMail = start("/usr/bin/python3", "-m aiosmtpd -n -l 127.0.0.1:" + lMailPort + " -c aiosmtpd.handlers.Mailbox " + Mail, false);
            waitForPort(lExpediaPort);
            waitForPort(lMailPort);
        }

        private static Process start(string pFile, string pArguments, bool pRedirect)
        {
            return Process.Start(new ProcessStartInfo(pFile, pArguments) { UseShellExecute = false, RedirectStandardOutput = pRedirect });
        }

        private static void waitForPort(int pPort)
        {
            // This gives 100 attempts with 200 ms between them, about 20 seconds before the
            // timeout.
            for (int i = 0; i < 100; i++)
            {
                try
                {
                    new TcpClient("127.0.0.1", pPort).Close();
                    return;
                }
                catch (SocketException)
                {
                    Thread.Sleep(200);
                }
            }
            throw new TimeoutException("Nothing listens on port " + pPort);
        }

        public void Dispose()
        {
            // Both processes are stopped before the folder is deleted, so no process is still
            // writing into it.
            mExpedia.Kill();
            mMail.Kill();
            Directory.Delete(Folder, true);
        }
    }
}

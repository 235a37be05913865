using System;
using System.Diagnostics;
using System.IO;
using System.Threading;

namespace Pridevex.ZWave.Tests
{
    /// <summary>
    /// A pseudo-terminal pair made by socat: what is written on one end is read on the other.
    /// </summary>
    public class PtyPair : IDisposable
    {
        public readonly string HostEnd;
        public readonly string DeviceEnd;
        private Process socat;

        public PtyPair()
        {
            string id = Guid.NewGuid().ToString("N").Substring(0, 8);
            HostEnd = "/tmp/zw-host-" + id;
            DeviceEnd = "/tmp/zw-device-" + id;
            ProcessStartInfo start = new ProcessStartInfo("socat",
                "pty,raw,echo=0,link=" + HostEnd + " pty,raw,echo=0,link=" + DeviceEnd);
            start.RedirectStandardError = true;
            socat = Process.Start(start);
            socat.BeginErrorReadLine();
            for (int i = 0; i < 300 && !(File.Exists(HostEnd) && File.Exists(DeviceEnd)); i++)
                Thread.Sleep(10);
            if (!File.Exists(HostEnd) || !File.Exists(DeviceEnd))
                throw new InvalidOperationException("socat made no pseudo-terminal pair");
        }

        public void Dispose()
        {
            if (!socat.HasExited)
                socat.Kill();
            socat.WaitForExit();
            // A killed socat leaves its links behind.
            File.Delete(HostEnd);
            File.Delete(DeviceEnd);
        }

        /// <summary>The line settings of one end as stty prints them.</summary>
        public static string Stty(string path)
        {
            ProcessStartInfo start = new ProcessStartInfo("stty", "-F " + path + " -a");
            start.RedirectStandardOutput = true;
            using (Process stty = Process.Start(start))
            {
                string text = stty.StandardOutput.ReadToEnd();
                stty.WaitForExit();
                return text;
            }
        }
    }
}

/*
 * Tests of the serial-port transport run over a fresh socat pseudo-terminal pair for each test
 * instance, which Dispose tears down after the test. They check that bytes cross the pair both
 * ways and are counted, that Close releases a waiting read, that the connection string sets the
 * line, and that bad ports or settings throw. ApplicationLayer is opened over the pair by
 * transport assembly name, and a separate class checks that the runtime loader fills every layer
 * slot of a manager.
 */
using System;
using System.IO;
using System.Threading;
using Pridevex.ZWave.Communication;
using Pridevex.ZWave.Runtime;
using Pridevex.ZWave.SerialPortTransport;
using Xunit;

namespace Pridevex.ZWave.Tests
{
    public class SerialPortTransportTests : IDisposable
    {
        private PtyPair pty = new PtyPair();

        public void Dispose() { pty.Dispose(); }

        /// <summary>
        /// Read may return fewer bytes than wanted, so this loops and appends each chunk at the
        /// running offset, returning only once count bytes have arrived.
        /// </summary>
        private static byte[] ReadAll(TransportLayer transport, int count)
        {
            byte[] result = new byte[count];
            int got = 0;
            byte[] buffer = new byte[100];
            while (got < count)
            {
                int n = transport.Read(buffer);
                Array.Copy(buffer, 0, result, got, n);
                got += n;
            }
            return result;
        }

        [Fact]
        public void BytesCrossThePairBothWaysAndAreCounted()
        {
            TransportLayer host = new TransportLayer();
            TransportLayer device = new TransportLayer();
            host.Open(pty.HostEnd);
            // N81 means no parity, 8 data bits and 1 stop bit at 115200 baud, the same settings
            // the settings test shows a bare path getting.
            device.Open(pty.DeviceEnd + ", 115200, N81");
            try
            {
                byte[] frame = { 0x01, 0x03, 0x00, 0x15, 0xE9 };
                Assert.Equal(5, host.Write(frame));
                Assert.Equal(frame, ReadAll(device, 5));
                device.Write(new byte[] { 0x06 });
                Assert.Equal(new byte[] { 0x06 }, ReadAll(host, 1));

                TransportStatistics stats = host.GetStatistics();
                // The statistics count only the host's own traffic: the 5-byte frame it sent and
                // the single 0x06 byte it received.
                Assert.Equal(5, stats.TransmittedBytes);
                Assert.Equal(1, stats.ReceivedBytes);
            }
            finally
            {
                host.Close();
                device.Close();
            }
        }

        [Fact]
        public void CloseEndsAWaitingRead()
        {
            TransportLayer host = new TransportLayer();
            host.Open(pty.HostEnd);
            int result = -1;
            Thread reader = new Thread(() => result = host.Read(new byte[10]));
            reader.Start();
            // The sleep lets the reader block inside Read before Close, so the test covers a read
            // that is already waiting.
            Thread.Sleep(200);
            Assert.True(reader.IsAlive);
            host.Close();
            Assert.True(reader.Join(2000));
            // Close wakes the blocked Read, which returns 0 bytes within the two-second join.
            Assert.Equal(0, result);
        }

        [Fact]
        public void AMissingPortCannotBeOpened()
        {
            ITransportLayerException e = Assert.Throws<ITransportLayerException>(() => new TransportLayer().Open("/tmp/no-such-port-zw"));
            // The exception message names the port path that failed.
            Assert.Contains("/tmp/no-such-port-zw", e.Message);
        }

        [Fact]
        public void TheConnectionStringSetsBaudParityDataAndStopBits()
        {
            // A pseudo-terminal keeps the baud rate and stop bits; parity and data bits show in
            // what the port refuses.
            TransportLayer host = new TransportLayer();
            // E72 means even parity, 7 data bits and 2 stop bits; the two stop bits show in stty's
            // output as cstopb.
            host.Open(pty.HostEnd + ", 9600, E72");
            // Splitting on spaces, newlines and semicolons breaks stty's output into single
            // tokens, so 9600 matches without its surrounding text.
            string[] settings = PtyPair.Stty(pty.HostEnd).Split(new[] { ' ', '\n', ';' }, StringSplitOptions.RemoveEmptyEntries);
            host.Close();
            Assert.Contains("9600", settings);
            Assert.Contains("cstopb", settings);

            // A bare path gets the defaults: 115200 baud and one stop bit, shown as -cstopb.
            host.Open(pty.HostEnd);
            settings = PtyPair.Stty(pty.HostEnd).Split(new[] { ' ', '\n', ';' }, StringSplitOptions.RemoveEmptyEntries);
            host.Close();
            Assert.Contains("115200", settings);
            Assert.Contains("-cstopb", settings);

            // X is not a parity letter and 9 is not a data-bit count, so Open refuses both
            // strings.
            Assert.Throws<ITransportLayerException>(() => host.Open(pty.HostEnd + ", 9600, X81"));
            Assert.Throws<ITransportLayerException>(() => host.Open(pty.HostEnd + ", 9600, N91"));
        }

        [Fact]
        public void ApplicationLayerOpensTheNamedTransportOverThePort()
        {
            ApplicationLayer app = new ApplicationLayer();
            // The first argument names the transport assembly, and the second is the port it
            // opens.
            app.Open("Pridevex.ZWave.SerialPortTransport", pty.HostEnd);
            Assert.IsType<TransportLayer>(app.GetTransportLayer);
            Assert.IsType<FrameLayer>(app.GetFrameLayer());
            Assert.IsType<SessionLayer>(app.GetSessionLayer);
            app.Close();
        }
    }

    public class LoadAssembliesTests
    {
        [Fact]
        public void TheFourLayerFilesFillTheManager()
        {
            string before = Environment.CurrentDirectory;
            // CurrentDirectory is shared by the whole process, so the finally block restores it
            // for the tests that run later.
            Environment.CurrentDirectory = AppContext.BaseDirectory;
            try
            {
                ZWaveManager manager = new ZWaveManager();
                RuntimeManager.LoadAssemblies(manager);
                Assert.IsType<SerialPortApplication.ApplicationLayer>(manager.ApplicationLayer);
                Assert.IsType<TransportLayer>(manager.TransportLayer);
                Assert.IsType<SerialPortSession.SessionLayer>(manager.SessionLayer);
                Assert.IsType<SerialPortFrame.FrameLayer>(manager.FrameLayer);
            }
            finally
            {
                Environment.CurrentDirectory = before;
            }
        }
    }
}

/*
 * Tests the serial communication stack and its logging. DataFrame is checked for frame layout and
 * checksum. FrameLayer is checked for ACK/NAK, resends and statistics. SessionLayer is checked for
 * matching responses and funcID callbacks to requests and for passing other frames to its async
 * callback. ApplicationLayer is checked for ordered event delivery, and ZWaveLogging for its
 * module registry and shared log file. The FrameLayer and SessionLayer classes open a new layer
 * over a FakeTransport for each test and close it in Dispose. Bytes fed to the transport are
 * handled on another thread, so the tests poll with short sleeps. FakeTransport.Frame builds a
 * wire frame from type, command and payload, and Replies scripts the bytes fed back after each
 * write.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using Pridevex.ZWave.Communication;
using Pridevex.ZWave.Logging;
using Xunit;

namespace Pridevex.ZWave.Tests
{
    public class DataFrameTests
    {
        [Fact]
        public void FrameBufferCarriesLengthTypeCommandPayloadAndChecksum()
        {
            DataFrame frame = new DataFrame();
            frame.Type = DataFrame.FrameType.Request;
            frame.Command = DataFrame.CommandType.CmdZWaveGetVersion;
            // Layout: start byte 0x01, length 0x03 (type, command, checksum), type 0x00, command
            // 0x15, then the checksum. The checksum is 0xFF XOR 0x03 XOR 0x00 XOR 0x15 = 0xE9.
            Assert.Equal(new byte[] { 0x01, 0x03, 0x00, 0x15, 0xE9 }, frame.GetFrameBuffer());

            frame.AddPayload(new byte[] { 0x02, 0x20, 0x01 });
            Assert.Equal(FakeTransport.Frame(0x00, 0x15, 0x02, 0x20, 0x01), frame.GetFrameBuffer());
            // ToString gives the frame as space-separated upper-case hex. The length becomes 0x06
            // for three payload bytes, and the checksum sits at index 7.
            Assert.Equal("01 06 00 15 02 20 01 " + frame.GetFrameBuffer()[7].ToString("X2"), frame.ToString());

            // A frame built with a size of 2 counts itself full after two payload bytes, and
            // AddPayload returns false for a third.
            DataFrame received = new DataFrame(2);
            received.AddPayload(0xAA);
            Assert.False(received.IsPayloadFull());
            received.AddPayload(0xBB);
            Assert.True(received.IsPayloadFull());
            Assert.False(received.AddPayload(0xCC));
            byte[] wire = FakeTransport.Frame(0x00, 0x00, 0xAA, 0xBB);
            // In a wire frame with two payload bytes the checksum is at index 6. Flipping one bit
            // of it must make the check fail.
            Assert.True(received.IsChecksumValid(wire[6]));
            Assert.False(received.IsChecksumValid((byte)(wire[6] ^ 1)));
        }

        [Fact]
        public void EqualFramesAndPacketsAreOneKeyAndNullEqualsNull()
        {
            DataFrame one = new DataFrame(), two = new DataFrame(4), none = null;
            one.AddPayload(new byte[] { 0x02, 0x20 });
            two.AddPayload(new byte[] { 0x02, 0x20 });
            // Frames with equal payloads count as one HashSet key even though they were built with
            // different constructors.
            Assert.Single(new HashSet<DataFrame> { one, two });
            Assert.True(none == null);
            Assert.False(none == one);

            DataPacket packet = null;
            Assert.False(packet != null);
            Assert.Single(new HashSet<DataPacket> { new DataPacket(new byte[] { 1, 2 }), new DataPacket(new byte[] { 1, 2 }) });
        }
    }

    public class FrameLayerTests : IDisposable
    {
        private FakeTransport transport = new FakeTransport();
        private FrameLayer frameLayer = new FrameLayer();
        private List<DataFrame> received = new List<DataFrame>();

        /// <summary>
        /// FrameReceived may run on the layer's reader thread, so each add is made under a lock on
        /// the shared list.
        /// </summary>
        private class Collector : IFrameLayerAsyncCallback
        {
            public List<DataFrame> Frames;
            public void FrameReceived(DataFrame frame) { lock (Frames) Frames.Add(frame); }
        }

        public FrameLayerTests()
        {
            frameLayer.SetCallbackHandler(new Collector { Frames = received });
            frameLayer.Open(transport, "test");
        }

        public void Dispose() { frameLayer.Close(); }

        /// <summary>
        /// Polls every 10 ms for up to 200 tries, about 2 s, then asserts. A condition that never
        /// turns true fails the test instead of hanging it.
        /// </summary>
        private static void WaitFor(Func<bool> condition)
        {
            for (int i = 0; i < 200 && !condition(); i++) Thread.Sleep(10);
            Assert.True(condition());
        }

        private static DataFrame Request(byte cmd)
        {
            DataFrame frame = new DataFrame();
            frame.Type = DataFrame.FrameType.Request;
            frame.Command = (DataFrame.CommandType)cmd;
            return frame;
        }

        [Fact]
        public void GoodFrameIsAckedAndHandedOnBadChecksumIsNaked()
        {
            // Type 0x01 arrives as a Response, and the first byte the layer writes back is the
            // ACK.
            byte[] good = FakeTransport.Frame(0x01, 0x15, 0x41, 0x42);
            transport.Feed(good);
            WaitFor(() => received.Count == 1);
            Assert.Equal(DataFrame.FrameType.Response, received[0].Type);
            Assert.Equal(DataFrame.CommandType.CmdZWaveGetVersion, received[0].Command);
            Assert.Equal(new byte[] { 0x41, 0x42 }, received[0].GetPayloadBuffer());
            Assert.Equal(FakeTransport.Ack, transport.WrittenSnapshot()[0]);

            byte[] bad = (byte[])good.Clone();
            // Spoiling the checksum byte makes the layer write a single 0x15 NAK and withhold the
            // frame from the callback.
            bad[bad.Length - 1] ^= 0xFF;
            transport.Feed(bad);
            WaitFor(() => transport.WrittenSnapshot().Length == 2);
            Assert.Equal(new byte[] { 0x15 }, transport.WrittenSnapshot()[1]);
            Assert.Single(received);

            FrameStatistics stats = frameLayer.GetStatistics();
            Assert.Equal(1, stats.receivedFrames);
            Assert.Equal(1, stats.transmittedAcks);
            Assert.Equal(1, stats.transmittedNaks);
        }

        [Fact]
        public void NakResendsUntilTheFrameIsDroppedAndAckEndsIt()
        {
            DataFrame frame = Request(0x15);
            Assert.True(frameLayer.Write(frame));
            for (int i = 0; i < 4; i++)
            {
                // The 50 ms pause lets each NAK be handled before the next arrives, so the resend
                // count is deterministic.
                transport.Feed(0x15);
                Thread.Sleep(50);
            }
            byte[][] written = transport.WrittenSnapshot();
            // Sent once, resent on the first three NAKs, then dropped: the fourth NAK resends nothing.
            Assert.Equal(4, written.Length);
            Assert.All(written, w => Assert.Equal(frame.GetFrameBuffer(), w));
            FrameStatistics stats = frameLayer.GetStatistics();
            Assert.Equal(4, stats.receivedNaks);
            Assert.Equal(3, stats.retransmittedFrames);
            Assert.Equal(1, stats.droppedFrames);

            Assert.True(frameLayer.Write(Request(0x07)));
            // The ACK ends the wait on this frame; the following byte must not change the ACK
            // count.
            transport.Feed(0x06);
            transport.Feed(0x18);
            WaitFor(() => frameLayer.GetStatistics().receivedAcks == 1);
            transport.Feed(FakeTransport.Frame(0x01, 0x07));
            WaitFor(() => received.Count == 1);
            // The ACKed frame is not resent when the next frame arrives.
            Assert.Equal(6, transport.WrittenSnapshot().Length);
            Assert.Equal(2, frameLayer.GetStatistics().droppedFrames);
        }

        [Fact]
        public void AResendThatCannotBeWrittenEndsQuietly()
        {
            frameLayer.Write(Request(0x15));
            transport.Broken = true;
            // The ACK wait runs out and the timer's resend fails; the process goes on.
            Thread.Sleep(2500);
            Assert.Equal(0, frameLayer.GetStatistics().retransmittedFrames);
        }

        [Fact]
        public void TracingWritesTheResourceTextToTheLog()
        {
            // With tracing on, each written frame is logged as "Transmitted: " and its hex text.
            // The log file is polled because it is written on another thread.
            frameLayer.EnableTracing(true);
            DataFrame frame = Request(0x20);
            frameLayer.Write(frame);
            frameLayer.EnableTracing(false);
            string expected = "Transmitted: " + frame.ToString();
            for (int i = 0; i < 200 && !(File.Exists("log.txt") && ReadShared("log.txt").Contains(expected)); i++)
                Thread.Sleep(10);
            Assert.Contains(expected, ReadShared("log.txt"));

            string folder = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"));
            // GetInstance returns the module already registered under this name; Backup copies
            // log.txt into the new folder.
            ZWaveLogging.GetInstance("FrameLayer", false).Backup(folder);
            Assert.Contains(expected, ReadShared(Path.Combine(folder, "log.txt")));
            Directory.Delete(folder, true);
        }

        /// <summary>
        /// Opens with ReadWrite and Delete sharing, so the read succeeds while the logger still has
        /// log.txt open for writing.
        /// </summary>
        internal static string ReadShared(string path)
        {
            using (FileStream fs = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete))
            using (StreamReader r = new StreamReader(fs))
                return r.ReadToEnd();
        }
    }

    public class SessionLayerTests : IDisposable
    {
        private FakeTransport transport = new FakeTransport();
        private SessionLayer session = new SessionLayer();
        private List<Tuple<DataFrame.CommandType, byte[]>> async = new List<Tuple<DataFrame.CommandType, byte[]>>();

        private class AsyncCollector : ISessionLayerAsyncCallback
        {
            public List<Tuple<DataFrame.CommandType, byte[]>> Packets;
            public void DataPacketReceived(DataFrame.CommandType cmd, DataPacket packet)
            {
                lock (Packets) Packets.Add(Tuple.Create(cmd, packet.GetPayload()));
            }
        }

        public SessionLayerTests()
        {
            session.SetCallbackHandler(new AsyncCollector { Packets = async });
            session.Open(new FrameLayer(), transport, "test");
        }

        public void Dispose() { session.Close(); }

        /// <summary>The funcID a sequenced host frame carries as its last payload byte.</summary>
        private static byte FuncId(byte[] hostFrame) { return hostFrame[hostFrame.Length - 2]; }

        [Fact]
        public void ResponseAndFuncIdCallbackAreMatchedToTheRequest()
        {
            // Scripted reply for a plain request: an ACK, then a Response frame with the same
            // command 0x15.
            transport.Replies = w => new[] { FakeTransport.Ack, FakeTransport.Frame(0x01, 0x15, 0x5A, 0x00) };
            DataPacket response;
            Assert.Equal(TXStatus.CompleteOk, session.RequestWithResponse(DataFrame.CommandType.CmdZWaveGetVersion, new DataPacket(), out response));
            Assert.Equal(new byte[] { 0x5A, 0x00 }, response.GetPayload());

            // SendData is answered by an immediate Response, then by a Request-type callback. The
            // callback echoes the funcID the session appended to the written frame.
            transport.Replies = w => new[] { FakeTransport.Ack, FakeTransport.Frame(0x01, 0x13, 0x01), FakeTransport.Frame(0x00, 0x13, FuncId(w), 0x00) };
            DataPacket request = new DataPacket(new byte[] { 0x02, 0x01, 0x00 });
            DataPacket[] responses = new DataPacket[2];
            Assert.Equal(TXStatus.CompleteOk, session.RequestWithMultipleResponses(DataFrame.CommandType.CmdZWaveSendData, request, ref responses, true));
            // The session numbers the request 1, sends it as the last payload byte (02 01 00 01 on
            // the wire), and gives the matched callback the same number.
            Assert.Equal(1, request.SequenceNumber);
            Assert.Equal(new byte[] { 0x01 }, responses[0].GetPayload());
            Assert.Equal(request.SequenceNumber, responses[1].SequenceNumber);
            Assert.Equal(new byte[] { 0x00 }, responses[1].GetPayload());
            byte[] sent = transport.WrittenSnapshot().First(w => w.Length > 1 && w[3] == 0x13);
            Assert.Equal(FakeTransport.Frame(0x00, 0x13, 0x02, 0x01, 0x00, 0x01), sent);
        }

        [Fact]
        public void AReplyAfterMoreThanASecondAndAResponseFrameToASequencedRequestAreTaken()
        {
            transport.Replies = w =>
            {
                // The reply comes 1.5 s after the write from a timer, and the session still
                // accepts it.
                new Timer(_ => transport.Feed(FakeTransport.Frame(0x01, 0x15, 0x5A)), null, 1500, Timeout.Infinite);
                return new[] { FakeTransport.Ack };
            };
            DataPacket response;
            Assert.Equal(TXStatus.CompleteOk, session.RequestWithResponse(DataFrame.CommandType.CmdZWaveGetVersion, new DataPacket(), out response));
            Assert.Equal(new byte[] { 0x5A }, response.GetPayload());

            transport.Replies = w => new[] { FakeTransport.Ack, FakeTransport.Frame(0x01, 0x12, 0x01) };
            // A sequenced request (last argument true) is also satisfied by a Response frame that
            // carries no funcID.
            Assert.Equal(TXStatus.CompleteOk, session.RequestWithResponse(DataFrame.CommandType.CmdZWaveSendNodeInformation, new DataPacket(), out response, true));
            Assert.Throws<ArgumentNullException>(() => session.RequestWithResponse(DataFrame.CommandType.CmdZWaveGetVersion, null, out response));
        }

        [Fact]
        public void WrongFuncIdGivesResMissingAndNoReplyGivesNoAcknowledge()
        {
            // A callback whose funcID is one higher than the request's is not matched, so the call
            // ends with ResMissing.
            transport.Replies = w => new[] { FakeTransport.Ack, FakeTransport.Frame(0x00, 0x08, (byte)(FuncId(w) + 1)) };
            DataPacket response;
            Assert.Equal(TXStatus.ResMissing, session.RequestWithResponse(DataFrame.CommandType.CmdSerialApiSoftReset, new DataPacket(), out response, true));

            transport.Replies = w => new[] { FakeTransport.Ack };
            // With only an ACK and the short wait given as the last argument, the call returns
            // NoAcknowledge and counts one receive timeout.
            Assert.Equal(TXStatus.NoAcknowledge, session.RequestWithResponse(DataFrame.CommandType.CmdZWaveGetVersion, new DataPacket(), out response, false, 100));
            Assert.Equal(1, session.GetStatistics().receiveTimeouts);
        }

        [Fact]
        public void OtherFramesGoToTheAsyncCallbackAndDuplicatesAreDropped()
        {
            byte[] report = FakeTransport.Frame(0x00, 0x04, 0x00, 0x02, 0x03, 0x20, 0x03, 0xFF);
            byte[] first = FakeTransport.Frame(0x01, 0x14, 0x01);
            // The application report (command 0x04) is not a reply, so it goes to the async
            // callback. The repeated first response is counted as a duplicate and dropped, and the
            // next 0x14 frame fills the second slot.
            transport.Replies = w => new[] { FakeTransport.Ack, report, first, first, FakeTransport.Frame(0x01, 0x14, 0x02) };
            DataPacket[] responses = new DataPacket[2];
            Assert.Equal(TXStatus.CompleteOk, session.RequestWithMultipleResponses(DataFrame.CommandType.CmdZWaveSendDataMulti, new DataPacket(), ref responses));
            Assert.Equal(new byte[] { 0x02 }, responses[1].GetPayload());

            SessionStatistics stats = session.GetStatistics();
            Assert.Equal(1, stats.duplicatePackets);
            Assert.Equal(1, stats.asyncPackets);
            Assert.Equal(DataFrame.CommandType.CmdApplicationCommandHandler, async[0].Item1);
            // The async callback gets the frame's payload without the frame header.
            Assert.Equal(new byte[] { 0x00, 0x02, 0x03, 0x20, 0x03, 0xFF }, async[0].Item2);
        }
    }

    public class ApplicationCallbackTests
    {
        [Fact]
        public void PacketsAreHandledOneAtATimeInTheirOrder()
        {
            ApplicationLayer app = new ApplicationLayer();
            List<byte> seen = new List<byte>();
            int inside = 0, overlaps = 0;
            // The handler counts concurrent entries in inside and records payload byte 1, the loop
            // index, so both ordering and overlap can be checked.
            app.ApplicationCommandEvent += (s, e) =>
            {
                if (Interlocked.Increment(ref inside) > 1) Interlocked.Increment(ref overlaps);
                Thread.Sleep(5);
                lock (seen) seen.Add(e.GetPacket.GetPayload()[1]);
                Interlocked.Decrement(ref inside);
            };
            for (int i = 0; i < 100; i++)
                app.DataPacketReceived(DataFrame.CommandType.CmdApplicationCommandHandler, new DataPacket(new byte[] { 0x00, (byte)i, 0x02, 0x20, 0x03 }));
            // Waits up to about 3 s, since handlers may still be running after DataPacketReceived
            // returns.
            for (int i = 0; i < 300 && seen.Count < 100; i++) Thread.Sleep(10);
            Assert.Equal(Enumerable.Range(0, 100).Select(i => (byte)i), seen);
            Assert.Equal(0, overlaps);
        }
    }

    public class ZWaveLoggingTests
    {
        [Fact]
        public void ModulesAreEnabledOneByOneByTheirNameInAnyCase()
        {
            ZWaveLogging one = ZWaveLogging.GetInstance("TestModuleOne", false);
            ZWaveLogging two = ZWaveLogging.GetInstance("TestModuleTwo", false);
            // Lookup by name ignores case and returns the same instance; the enable flag passed on
            // that later call leaves Enable false.
            Assert.Same(one, ZWaveLogging.GetInstance("testmoduleone", true));
            Assert.False(one.Enable);

            ZWaveLogging.EnableModule("TESTMODULEONE", true);
            Assert.True(one.Enable);
            Assert.False(two.Enable);
            ZWaveLogging.EnableModule("NoSuchModule", true);
        }

        [Fact]
        public void EveryModuleWritesTheFileAndTellsItsSubscribers()
        {
            ZWaveLogging log = ZWaveLogging.GetInstance("TestModuleThree", true);
            List<string> told = new List<string>();
            // LogEvent is raised during Write, so the list already holds exactly one line when
            // Write returns.
            log.LogEvent += line => told.Add(line);
            string text = "line " + Guid.NewGuid().ToString("N");
            log.Write(text);
            Assert.EndsWith(text, Assert.Single(told));
            string file = "";
            for (int i = 0; i < 200 && !file.Contains(text); i++)
            {
                Thread.Sleep(10);
                if (File.Exists("log.txt")) file = FrameLayerTests.ReadShared("log.txt");
            }
            // All modules share log.txt, and the GUID text must appear there on exactly one line.
            Assert.Single(file.Split('\n'), l => l.Contains(text));
        }
    }
}

/*
 * Tests each controller job of the application layer against the device the StandInStack base
 * wires behind it. Every test class gets its own `app` and `device` from that base, and WaitFor
 * holds the test until a condition turns true for results that come in after a call returns. Most
 * tests call a job on `app`, then check its return value, the tables `app` keeps, or the state on
 * `device` the job should have changed. Some checks depend on an earlier call in the same test,
 * such as reading capabilities or enumerating nodes first, so the order of calls matters.
 */
using System;
using System.Collections;
using System.Linq;
using System.Threading;
using Pridevex.ZWave.Communication;
using Pridevex.ZWave.Devices;
using Pridevex.ZWave.SerialPortTransport;
using Xunit;

namespace Pridevex.ZWave.Tests
{
    public class OpenCloseTests : StandInStack
    {
        [Fact]
        public void OpenedLayersCountWhatCrossedTheLine()
        {
            Assert.IsType<TransportLayer>(app.GetTransportLayer);
            // GetFrameLayer hands back the same instance on every call.
            Assert.Same(app.GetFrameLayer(), app.GetFrameLayer());
            // A single version exchange is the only traffic in this test, so each counter below
            // reflects exactly one request and its reply.
            app.ZWaveVersion();
            // The frame layer counts a received frame after handing it on.
            WaitFor(() => app.GetStatistics().receivedFrames == 1);
            ZWStatistics stats = app.GetStatistics();
            // Frames out and in and both ACK counters are each 1: one request went out and was
            // acknowledged, and one reply came in and was acknowledged.
            Assert.Equal(1, stats.transmittedFrames);
            Assert.Equal(1, stats.receivedFrames);
            Assert.Equal(1, stats.receivedAcks);
            Assert.Equal(1, stats.transmittedAcks);
            Assert.Equal(1, stats.transmittedPackets);
            // The 5-byte request and the ACK of the reply out; the ACK and the 18-byte reply in.
            Assert.Equal(6, stats.bytesTransmitted);
            Assert.Equal(19, stats.bytesReceived);
            Assert.Contains("frames tx 1 rx 1", stats.ToString());
        }
    }

    public class ControllerInformationTests : StandInStack
    {
        [Fact]
        public void VersionCapabilitiesAndIdsComeFromTheController()
        {
            app.ZWaveVersion();
            Assert.Equal(Library.ControllerLib, app.LibraryType);
            // The version string is compared exactly, leading space included.
            Assert.Equal(" 4.05", app.LibraryVersion);

            bool secondary;
            // The role flags checked next are read after this call; the out value reports whether
            // the controller is secondary, here false.
            app.ZWaveGetControllerCapabilities(out secondary);
            Assert.False(secondary);
            Assert.True(app.ControllerIsRealPrimary);
            Assert.False(app.ControllerIsSuc);

            app.ZWaveSerialApiGetCapabilities();
            // The role flags come from the controller capabilities alone.
            Assert.True(app.ControllerIsRealPrimary);
            // Supported commands are checked after ZWaveSerialApiGetCapabilities;
            // ZWaveSupportedSerialCmds gives the names as one string with a comma after each.
            Assert.True(app.IsSupportedSerialCmd(0x13));
            Assert.False(app.IsSupportedSerialCmd(0x11));
            Assert.Contains("CmdZWaveSendData,", app.ZWaveSupportedSerialCmds());

            // ChipType, ChipRev and SerialApiVersion are checked only after EnumerateNodes.
            app.EnumerateNodes();
            Assert.Equal(ChipType.ZW0501, app.ChipType());
            Assert.Equal(0, app.ChipRev());
            Assert.Equal(5, app.SerialApiVersion());

            int homeId;
            byte nodeId;
            app.ZWaveMemoryGetId(out homeId, out nodeId);
            // The home id comes back as a signed int, so the constant is cast with unchecked to
            // compare equal.
            Assert.Equal(unchecked((int)0xC0DE0001), homeId);
            Assert.Equal(1, nodeId);
            // The SUC id reads 0 here; RouteAndSucTests shows it changing once a SUC is set.
            Assert.Equal(0, app.ZWaveGetSucNodeId());

            // ZWaveSerialApiSetTimeout returns the previous pair: the first call sets 0x20, 0x10
            // and gets back 0x0F, 0x0A, and the second restores 0x0F, 0x0A and gets back the 0x20,
            // 0x10 it just replaced.
            Assert.Equal(new byte[] { 0x0F, 0x0A }, app.ZWaveSerialApiSetTimeout(0x20, 0x10));
            Assert.Equal(new byte[] { 0x20, 0x10 }, app.ZWaveSerialApiSetTimeout(0x0F, 0x0A));
            // The soft reset is only required not to throw.
            app.ZWaveSerialApiSoftReset();
        }
    }

    public class NodeTableTests : StandInStack
    {
        [Fact]
        public void EnumerateNodesFillsTheTable()
        {
            Node[] nodes = app.EnumerateNodes();
            // Ids are sorted before comparing, so the order EnumerateNodes returns them in does
            // not matter.
            Assert.Equal(new byte[] { 1, 2, 3 }, nodes.Select(n => n.Id).OrderBy(id => id));
            Assert.Equal(3, app.GetNodeCount);
            Assert.Equal(0x10, app.GetNode(2).Generic);
            // Node 2 is listening and node 3 is not, which matches node 3 giving no
            // acknowledgement in SendReceiveTests.
            Assert.True(app.GetNode(2).IsNodeListening());
            Assert.False(app.GetNode(3).IsNodeListening());
            // An id the table lacks gives null rather than an exception.
            Assert.Null(app.GetNode(9));
            Assert.True(app.IsNodePresent(3));

            // NodeRemove drops node 3 from the table `app` keeps; GetAllNodes and NodeList both
            // shrink to 2.
            app.NodeRemove(3);
            Assert.False(app.IsNodePresent(3));
            Assert.Equal(2, app.GetAllNodes().Length);
            Assert.Equal(2, app.NodeList.Length);

            // The controller still answers for node 3 with generic 0x20, so NodeRemove did not
            // reach the controller's table; unknown id 9 yields a node with generic 0 instead of
            // null.
            Node info = app.ZWaveGetNodeProtocolInfo(3);
            Assert.Equal(0x20, info.Generic);
            Assert.Equal(0, app.ZWaveGetNodeProtocolInfo(9).Generic);
        }
    }

    public class SendReceiveTests : StandInStack
    {
        private static readonly TXOption options = TXOption.TransmitOptionAcknowledge | TXOption.TransmitOptionAutoRoute;

        [Fact]
        public void ASetIsKeptAndAGetBringsTheReport()
        {
            byte[] report = null;
            // The handler runs when a report comes in after ZWaveSendData has returned, which is
            // why the test waits on `report` below.
            app.ApplicationCommandEvent += (s, e) => report = e.GetPacket.GetPayload();
            Assert.Equal(TXStatus.CompleteOk, app.ZWaveSendData(2, new byte[] { 0x25, 0x01, 0xFF }, options));
            // The Set's value 0xFF is now held by node 2 on the device.
            Assert.Equal(0xFF, device.Nodes[2].Value);
            Assert.Equal(TXStatus.CompleteOk, app.ZWaveSendData(2, new byte[] { 0x25, 0x02 }, options));
            WaitFor(() => report != null);
            // The payload ends with the report 0x25, 0x03, 0xFF, preceded by 2, the node the Get
            // went to, and 3, the count of those report bytes.
            Assert.Equal(new byte[] { 0x00, 0x02, 0x03, 0x25, 0x03, 0xFF }, report);
        }

        [Fact]
        public void AnAbsentOrSleepingNodeDoesNotAcknowledge()
        {
            Assert.Equal(TXStatus.CompleteNoAcknowledge, app.ZWaveSendData(9, new byte[] { 0x20, 0x02 }, options));
            // Node 9 is absent and node 3 is not listening, and both give CompleteNoAcknowledge.
            Assert.Equal(TXStatus.CompleteNoAcknowledge, app.ZWaveSendData(3, new byte[] { 0x20, 0x02 }, options));
        }

        [Fact]
        public void MultiMetaReplicationAbortAndRawCommand()
        {
            Assert.Equal(TXStatus.CompleteOk, app.ZWaveSendDataMulti(new ArrayList { (byte)2 }, new byte[] { 0x20, 0x01, 0x11 }, options));
            Assert.Equal(0x11, device.Nodes[2].Value);
            // One absent member, 9, in the multicast list makes the whole send report
            // CompleteNoAcknowledge.
            Assert.Equal(TXStatus.CompleteNoAcknowledge, app.ZWaveSendDataMulti(new ArrayList { (byte)2, (byte)9 }, new byte[] { 0x20, 0x01, 0x22 }, options));
            Assert.Equal(TXStatus.CompleteOk, app.ZWaveSendDataMeta(2, new byte[] { 0x20, 0x01, 0x33 }, options));
            Assert.Equal(0x33, device.Nodes[2].Value);
            Assert.Equal(TXStatus.CompleteOk, app.ZWaveReplicationSend(2, new byte[] { 0x01 }, options));
            // The abort is only required not to throw.
            app.ZWaveSendDataAbort();
            // This overload takes a command type instead of a node and returns the raw reply bytes
            // rather than a status; the test pins the length 13 and the last byte.
            byte[] version = app.ZWaveSendData(DataFrame.CommandType.CmdZWaveGetVersion, new byte[0], options);
            Assert.Equal(13, version.Length);
            Assert.Equal(0x02, version[12]);
        }
    }

    public class MemoryTests : StandInStack
    {
        [Fact]
        public void MemoryAndExternalMemoryReadBackWhatWasWritten()
        {
            Assert.Equal(TXStatus.CompleteOk, app.ZWaveMemoryPutByte(0x1234, 0x5A));
            Assert.Equal(0x5A, app.ZWaveMemoryGetByte(0x1234));
            // PutBuffer takes its length apart from the array; the 4 bytes read back from 0x0200
            // in the same order.
            app.ZWaveMemoryPutBuffer(0x0200, new byte[] { 1, 2, 3, 4 }, 4);
            Assert.Equal(new byte[] { 1, 2, 3, 4 }, app.ZWaveMemoryGetBuffer(0x0200, 4));

            // The external memory calls round-trip a byte and a buffer the same way as the memory
            // calls above.
            Assert.Equal(TXStatus.CompleteOk, app.NVM_ext_write_long_byte(0x0300, 0xA5));
            Assert.Equal(0xA5, app.NVM_ext_read_long_byte(0x0300));
            app.NVM_ext_write_long_buffer(0x0400, new byte[] { 9, 8, 7 }, 3);
            Assert.Equal(new byte[] { 9, 8, 7 }, app.NVM_ext_read_long_buffer(0x0400, 3));
            // An address never written reads 0.
            Assert.Equal(0, app.ZWaveMemoryGetByte(0x1235));
        }

        [Fact]
        public void NodeInfoAndHomeIdAreStored()
        {
            // ZWaveGetNodeProtocolInfo(5) then returns generic 0x11, the value passed as the Node
            // constructor's sixth argument.
            Assert.Equal(TXStatus.CompleteOk, app.ZWaveStoreNodeInfo(5, new Node(5, 0x80, 0x16, 0, 0x04, 0x11, 0x01)));
            Assert.Equal(0x11, app.ZWaveGetNodeProtocolInfo(5).Generic);
            // After storing, ZWaveMemoryGetId returns the same home id and node id 9.
            Assert.True(app.ZWaveStoreHomeId(0x0BADF00D, 9));
            int homeId;
            byte nodeId;
            app.ZWaveMemoryGetId(out homeId, out nodeId);
            Assert.Equal(0x0BADF00D, homeId);
            Assert.Equal(9, nodeId);
        }
    }

    public class SettingsTests : StandInStack
    {
        [Fact]
        public void ConfigurationReadsBackWhatWasSet()
        {
            byte[] key = Enumerable.Range(1, 16).Select(i => (byte)i).ToArray();
            // Each Set_Config_ call returns 1 here.
            Assert.Equal(1, app.Set_Config_PowerLevel(3));
            Assert.Equal(1, app.Set_Config_LedOnOff(false));
            Assert.Equal(1, app.Set_Config_Enable(true));
            Assert.Equal(1, app.Set_Config_SecurityKey(key));
            // Read_Config_All gives byte 0 as the power level 3, bytes 1 to 16 as zeros, bytes 17
            // to 32 as the key, and two last bytes reading 0 then 1 after LedOnOff(false) and
            // Enable(true).
            byte[] all = app.Read_Config_All();
            Assert.Equal(3, all[0]);
            Assert.Equal(new byte[16], all.Skip(1).Take(16));
            Assert.Equal(key, all.Skip(17).Take(16));
            Assert.Equal(new byte[] { 0, 1 }, all.Skip(33));

            // After Set_Config_Default, byte 0 reads 0 instead of 3.
            Assert.Equal(1, app.Set_Config_Default());
            Assert.Equal(0, app.Read_Config_All()[0]);
            Assert.Equal(6, app.Get_NVM_Manufacture().Length);
        }

        [Fact]
        public void RadioSettingsAndDefaults()
        {
            // ZWaveRFPowerLevelSet returns the level it was given.
            Assert.Equal(2, app.ZWaveRFPowerLevelSet(2));
            app.ZWaveSetRFReceiveMode(0);
            // The receive mode reaches the device after the call returns, hence the wait.
            WaitFor(() => device.RfReceiveMode == 0);
            Assert.Equal(0, device.RfReceiveMode);

            app.ZWaveVersion();
            // With the default base, promiscuous mode is refused and false comes back;
            // InstallerSettingsTests shows the other case.
            Assert.False(app.ZWaveSetPromiscuousMode(true));

            app.EnumerateNodes();
            int before, after;
            byte id;
            app.ZWaveMemoryGetId(out before, out id);
            // ZWaveSetDefault gives a new home id and leaves one node in the table, down from the
            // 3 enumerated.
            app.ZWaveSetDefault();
            app.ZWaveMemoryGetId(out after, out id);
            Assert.NotEqual(before, after);
            Assert.Equal(1, app.GetNodeCount);
        }
    }

    public class InstallerSettingsTests : StandInStack
    {
        /// <summary>
        /// With 0x05 passed to the base, ZWaveSetPromiscuousMode returns true after ZWaveVersion,
        /// where SettingsTests gets false.
        /// </summary>
        public InstallerSettingsTests() : base(0x05) { }

        [Fact]
        public void PromiscuousModeIsSentToAnInstallerLibrary()
        {
            app.ZWaveVersion();
            Assert.True(app.ZWaveSetPromiscuousMode(true));
            // The mode reaches the device after true comes back, hence the wait.
            WaitFor(() => device.Promiscuous);
            Assert.True(device.Promiscuous);
        }
    }

    public class ClockTests : StandInStack
    {
        [Fact]
        public void TheClockKeepsTheTimeItWasSet()
        {
            app.ClockSet(new Time(3, 14, 30));
            Time now = app.ClockGet();
            Assert.Equal(3, now.weekday);
            Assert.Equal(14, now.hour);
            Assert.Equal(30, now.minute);
            // ClockCompare returns false when the clock matches the given time and true when it
            // differs.
            Assert.False(app.ClockCompare(new Time(3, 14, 30)));
            Assert.True(app.ClockCompare(new Time(4, 0, 0)));
            // In the weekday scheme Sunday is +1, Wednesday 0 and Saturday -1.
            app.ClockSet(new Time(new DateTime(2026, 12, 13, 8, 5, 0)));
            // The clock set from a Sunday matches weekday 1.
            Assert.False(app.ClockCompare(new Time(1, 8, 5)));
            Time saturday = new Time(new DateTime(2025, 3, 8, 23, 59, 0));
            app.ClockSet(saturday);
            now = app.ClockGet();
            // Saturday's -1 reads back as 0xFF in a byte.
            Assert.Equal(new byte[] { 0xFF, 23, 59 }, new[] { now.weekday, now.hour, now.minute });
            Assert.False(app.ClockCompare(saturday));
            // The Time(DateTime) constructor applies the weekday scheme without going through the
            // clock.
            Assert.Equal(0, new Time(new DateTime(2026, 12, 16)).weekday);
            Assert.Equal(0xFF, new Time(new DateTime(2026, 12, 19)).weekday);
        }
    }

    public class CommandClassesInControllerMemoryTests : StandInStack
    {
        [Fact]
        public void StoredClassesAreLoadedBackFromTheController()
        {
            // The store reaches the controller only through a ZWaveManager whose ApplicationLayer
            // is `app`.
            ZWaveManager manager = new ZWaveManager();
            manager.ApplicationLayer = app;
            // The store is given 0x100, and its first class byte later turns up at
            // device.Memory[0x100].
            CommandClassesStore store = new CommandClassesStore(manager, false, 0x100, 8);
            store.Load();
            Assert.True(store.Store(2, 0x20));
            Assert.True(store.Store(2, 0x25));
            Assert.True(store.Store(8, 0x25));

            // A second store with the same arguments, loading afresh, gets the classes back, so
            // they were kept in the controller's memory and not only in the first object.
            CommandClassesStore loaded = new CommandClassesStore(manager, false, 0x100, 8);
            loaded.Load();
            Assert.Equal(new byte[] { 0x20, 0x25 }, loaded.CmdClasses(2));
            Assert.True(loaded.IsSupported(8, 0x25));
            Assert.Equal(0x20, device.Memory[0x100]);
        }
    }

    public class NoAnswerTests : StandInStack
    {
        [Fact]
        public void ARequestNobodyAnswersFails()
        {
            // Once the device stops answering, a send with a 500 timeout returns NoAcknowledge and
            // a request that expects a reply throws ApplicationLayerException.
            device.Stop();
            Assert.Equal(TXStatus.NoAcknowledge, app.ZWaveSendData(2, new byte[] { 0x20, 0x02 }, TXOption.TransmitOptionAcknowledge, 500));
            int homeId;
            byte id;
            Assert.Throws<ApplicationLayerException>(() => app.ZWaveMemoryGetId(out homeId, out id));
            // Both unanswered requests show in the receive timeout count, which is at least 2.
            Assert.True(app.GetStatistics().receiveTimeouts >= 2);
        }
    }
}

/*
 * Tests the network-building jobs of the application layer: inclusion and exclusion, controller
 * change, learn mode, node info, return routes and SUC, failed nodes, virtual nodes on a bridge
 * and the serial API test. Events subscribes to every event the tests check and keeps each kind in
 * its own list. Tests then WaitFor a list to reach a count, since these events arrive after the
 * call that starts a job has returned. Most constructors enumerate nodes first so that `app` holds
 * nodes 1, 2 and 3 before a job runs, and checks compare the table `app` keeps with device.Nodes.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using Pridevex.ZWave.Communication;
using Xunit;

namespace Pridevex.ZWave.Tests
{
    /// <summary>Collects the events an application layer raises.</summary>
    public class Events
    {
        public readonly List<AddNodeEventArgs> Added = new List<AddNodeEventArgs>();
        public readonly List<RemoveNodeEventArgs> Removed = new List<RemoveNodeEventArgs>();
        public readonly List<UpdateEventArgs> Updates = new List<UpdateEventArgs>();
        public readonly List<RequestNodeInfoEventArgs> NodeInfos = new List<RequestNodeInfoEventArgs>();
        public readonly List<NodeFailedEventArgs> Failed = new List<NodeFailedEventArgs>();
        public readonly List<SlaveEventArgs> Slaves = new List<SlaveEventArgs>();
        public readonly List<TestEventArgs> Tests = new List<TestEventArgs>();

        /// <summary>
        /// Each handler locks its own list while adding, so two raises of the same event cannot
        /// interleave their adds.
        /// </summary>
        public Events(ApplicationLayer app)
        {
            app.AddNodeEvent += (s, e) => { lock (Added) Added.Add(e); };
            app.RemoveNodeEvent += (s, e) => { lock (Removed) Removed.Add(e); };
            app.UpdateEvent += (s, e) => { lock (Updates) Updates.Add(e); };
            app.RequestNodeInfoEvent += (s, e) => { lock (NodeInfos) NodeInfos.Add(e); };
            app.NodeFailedEvent += (s, e) => { lock (Failed) Failed.Add(e); };
            app.SlaveEvent += (s, e) => { lock (Slaves) Slaves.Add(e); };
            app.TestEvent += (s, e) => { lock (Tests) Tests.Add(e); };
        }
    }

    public class AddRemoveNodeTests : StandInStack
    {
        private Events events;

        public AddRemoveNodeTests()
        {
            events = new Events(app);
            // Enumerating first fills the table with nodes 1 to 3, so the lowest free id is 4.
            app.EnumerateNodes();
        }

        [Fact]
        public void AnIncludedDeviceTakesTheLowestFreeId()
        {
            // The call returns LearnReady at once; the included node arrives through AddNodeEvent,
            // first as ProtocolDone with id 4 and its class list.
            Assert.Equal(NodeStatus.LearnReady, app.ZWaveAddNodeToNetwork(Mode.NodeAny));
            WaitFor(() => events.Added.Count == 1);
            Assert.Equal(NodeStatus.ProtocolDone, events.Added[0].NodeStatus);
            Assert.Equal(4, events.Added[0].Node.Id);
            Assert.Equal(new byte[] { 0x20, 0x25, 0x86 }, events.Added[0].Node.SupportedCmdClasses);

            // Stopping learn mode brings the second event, Done, with the node's generic type, and
            // the node is then in both `app`'s table and the device's.
            app.ZWaveStopLearnMode();
            WaitFor(() => events.Added.Count == 2);
            Assert.Equal(NodeStatus.Done, events.Added[1].NodeStatus);
            Assert.Equal(0x10, events.Added[1].Node.Generic);
            Assert.True(app.IsNodePresent(4));
            Assert.True(device.Nodes.ContainsKey(4));

            // Once the inclusion has ended, NodeStop returns Failed.
            Assert.Equal(NodeStatus.Failed, app.ZWaveAddNodeToNetwork(Mode.NodeStop));
        }

        [Fact]
        public void ANodeStopCallEndsTheInclusionWithDone()
        {
            app.ZWaveAddNodeToNetwork(Mode.NodeAny);
            WaitFor(() => events.Added.Count == 1);
            // Stopping while the inclusion is still at ProtocolDone returns Done, and node 4 stays
            // on the device.
            Assert.Equal(NodeStatus.Done, app.ZWaveAddNodeToNetwork(Mode.NodeStop));
            Assert.True(device.Nodes.ContainsKey(4));
        }

        [Fact]
        public void AnExcludedDeviceLeavesBothTables()
        {
            Assert.Equal(NodeStatus.LearnReady, app.ZWaveRemoveNodeFromNetwork(Mode.NodeAny));
            WaitFor(() => events.Removed.Count == 1);
            // The excluded node is 3, and it leaves both `app`'s table and the device.
            Assert.Equal(3, events.Removed[0].Node.Id);
            Assert.False(app.IsNodePresent(3));
            Assert.False(device.Nodes.ContainsKey(3));
            Assert.Equal(NodeStatus.Done, app.ZWaveRemoveNodeFromNetwork(Mode.NodeStop));
        }

        [Fact]
        public void ControllerChangeAndNewPrimaryRunTheirProgress()
        {
            Assert.Equal(NodeStatus.LearnReady, app.ZWaveControllerChange(ControllerChangeMode.Start));
            WaitFor(() => events.Added.Count == 1);
            // The event's Command tells which job raised it, since controller change and new
            // primary both report through AddNodeEvent.
            Assert.Equal(DataFrame.CommandType.CmdZWaveControllerChange, events.Added[0].Command);
            Assert.Equal(0x02, events.Added[0].Node.Generic);
            Assert.Equal(NodeStatus.Done, app.ZWaveControllerChange(ControllerChangeMode.Stop));

            Assert.Equal(NodeStatus.LearnReady, app.ZWaveCreateNewPrimaryCtrl(CreateNewPrimaryControllerMode.Start));
            WaitFor(() => events.Added.Count == 2);
            Assert.Equal(DataFrame.CommandType.CmdZWaveCreateNewPrimary, events.Added[1].Command);
            Assert.Equal(NodeStatus.Done, app.ZWaveCreateNewPrimaryCtrl(CreateNewPrimaryControllerMode.Stop));
            // Each of the two jobs added a node, so enumeration now finds 5.
            Assert.Equal(5, app.EnumerateNodes().Length);
        }

        [Fact]
        public void LearnModeEndsWithAnUpdateAndTheNodesReadAgain()
        {
            // Node 2 is removed only from `app`'s table; after the learn mode update, with status
            // 0x06 and id 1, node 2 is present again, so the nodes were read back from the
            // controller.
            app.NodeRemove(2);
            Assert.True(app.ZWaveSetLearnMode(true));
            WaitFor(() => events.Updates.Count == 1);
            Assert.Equal(0x06, events.Updates[0].Status);
            Assert.Equal(1, events.Updates[0].Id);
            Assert.True(app.IsNodePresent(2));
        }

        [Fact]
        public void NodeInfoIsAskedSetAndSent()
        {
            // The requested info arrives through RequestNodeInfoEvent and is also written into
            // node 2 in the table.
            Assert.Equal(TXStatus.CompleteOk, app.ZWaveRequestNodeInfo(2));
            WaitFor(() => events.NodeInfos.Count == 1);
            Assert.Equal(new byte[] { 0x20, 0x25, 0x86 }, events.NodeInfos[0].Node.SupportedCmdClasses);
            Assert.Equal(new byte[] { 0x20, 0x25, 0x86 }, app.GetNode(2).SupportedCmdClasses);

            // For absent node 9 the event still comes, with a null Node.
            app.ZWaveRequestNodeInfo(9);
            WaitFor(() => events.NodeInfos.Count == 2);
            Assert.Null(events.NodeInfos[1].Node);

            // A node the table does not hold yet is added with its info.
            app.NodeRemove(2);
            app.ZWaveRequestNodeInfo(2);
            WaitFor(() => events.NodeInfos.Count == 3);
            Assert.Equal(0x10, events.NodeInfos[2].Node.Generic);
            Assert.Equal(new byte[] { 0x20, 0x25, 0x86 }, app.GetNode(2).SupportedCmdClasses);

            // Sets the controller's own node info: a send to 0xFF is acknowledged, one to node 9
            // is not, and node 1 then reports specific 0x07 and holds classes 0x20, 0x72 on the
            // device.
            app.ZWaveSetNodeInformation(0x01, 0x02, 0x07, new byte[] { 0x20, 0x72 });
            Assert.Equal(TXStatus.CompleteOk, app.ZWaveSendNodeInformation(0xFF, TXOption.TransmitOptionNone));
            Assert.Equal(TXStatus.CompleteNoAcknowledge, app.ZWaveSendNodeInformation(9, TXOption.TransmitOptionNone));
            Assert.Equal(0x07, app.ZWaveGetNodeProtocolInfo(1).Specific);
            Assert.Equal(new byte[] { 0x20, 0x72 }, device.Nodes[1].Classes);
        }

        [Fact]
        public void ADeviceJoiningOnItsOwnIsAdded()
        {
            // The device joins with no call made on `app`, and `app` still raises AddNodeEvent
            // with Done and stores the node's classes.
            byte id = device.JoinDevice();
            WaitFor(() => events.Added.Count == 1);
            Assert.Equal(id, events.Added[0].Node.Id);
            Assert.Equal(NodeStatus.Done, events.Added[0].NodeStatus);
            Assert.Equal(new byte[] { 0x20, 0x25, 0x86 }, app.GetNode(id).SupportedCmdClasses);
        }
    }

    public class RouteAndSucTests : StandInStack
    {
        /// <summary>
        /// Enumerating first makes nodes 1 and 2 ones the controller holds, while 9 is not.
        /// </summary>
        public RouteAndSucTests() { app.EnumerateNodes(); }

        [Fact]
        public void ReturnRoutesNeedNodesTheControllerHolds()
        {
            // Each pair checks a held node against absent node 9: routes to 9 give
            // CompleteNoRoute, the neighbour update UpdateFailed and rediscovery LostFailed.
            Assert.Equal(TXStatus.CompleteOk, app.ZWaveAssignReturnRoute(2, 1));
            Assert.Equal(TXStatus.CompleteNoRoute, app.ZWaveAssignReturnRoute(2, 9));
            Assert.Equal(TXStatus.CompleteOk, app.ZWaveDeleteReturnRoute(2));
            Assert.Equal(TXStatus.CompleteNoRoute, app.ZWaveDeleteReturnRoute(9));
            // Before the controller is SUC, assigning an SUC return route fails; the next test
            // shows it succeeding after ZWaveSetSelfAsSuc.
            Assert.Equal(TXStatus.CompleteFail, app.ZWaveAssignSucReturnRoute(2));
            Assert.Equal(RequestNeighbor.UpdateDone, app.ZWaveRequestNodeNeighborUpdate(2));
            Assert.Equal(RequestNeighbor.UpdateFailed, app.ZWaveRequestNodeNeighborUpdate(9));
            Assert.Equal(ZWaveRediscoveryNeededReturnValue.Done, app.ZWaveRediscoveryNeeded(2));
            Assert.Equal(ZWaveRediscoveryNeededReturnValue.LostFailed, app.ZWaveRediscoveryNeeded(9));
            // Locking routes is only required not to throw.
            app.ZWaveLockRoutes(2);
        }

        [Fact]
        public void TheControllerBecomesSucAndServesItsRoutes()
        {
            // Before any SUC is set the network update is not acknowledged; the same call returns
            // CompleteOk at the end once the controller is SUC.
            Assert.Equal(TXStatus.CompleteNoAcknowledge, app.ZWaveRequestNetworkUpdate());
            byte suc;
            // The out value returns the SUC id, here the controller's own id 1.
            Assert.True(app.ZWaveSetSelfAsSuc(true, 0x01, out suc));
            Assert.Equal(1, suc);
            Assert.Equal(1, app.ZWaveGetSucNodeId());
            Assert.True(app.ZWaveEnableSuc(true, 0x01));
            bool secondary;
            // The capabilities are read again so that ControllerIsSuc and ControllerIsSis reflect
            // the SUC just enabled.
            app.ZWaveGetControllerCapabilities(out secondary);
            Assert.True(app.ControllerIsSuc);
            Assert.True(app.ControllerIsSis);

            Assert.Equal(TXStatus.CompleteOk, app.ZWaveAssignSucReturnRoute(2));
            Assert.Equal(TXStatus.CompleteOk, app.ZWaveDeleteSucReturnRoute(2));
            Assert.Equal(TXStatus.CompleteOk, app.ZWaveSendSucId(2, TXOption.TransmitOptionAcknowledge));
            Assert.Equal(TXStatus.CompleteOk, app.ZWaveRequestNetworkUpdate());
        }

        [Fact]
        public void AnotherNodeBecomesSucOnlyWhenItAnswers()
        {
            // Node 2 answers, so it becomes SUC; node 9 does not, so the call returns false and
            // the SUC id stays 2.
            Assert.True(app.ZWaveSetSucNodeId(2, true, TXOption.TransmitOptionAcknowledge, 0x00));
            Assert.Equal(2, app.ZWaveGetSucNodeId());
            Assert.False(app.ZWaveSetSucNodeId(9, true, TXOption.TransmitOptionAcknowledge, 0x00));
            Assert.Equal(2, app.ZWaveGetSucNodeId());
        }
    }

    public class FailedNodeTests : StandInStack
    {
        private Events events;

        public FailedNodeTests()
        {
            events = new Events(app);
            app.EnumerateNodes();
            // Marks node 3 failed on the device only; `app`'s table still holds it.
            device.Nodes[3].Failed = true;
        }

        [Fact]
        public void AFailedNodeIsRemovedFromBothTables()
        {
            Assert.True(app.ZWaveIsFailedNode(3));
            Assert.False(app.ZWaveIsFailedNode(2));

            // For node 2, which is not failed, the first packet's first payload byte is 0x08 and
            // the node stays; for node 3 two packets come back, 0x00 then 0x01, and the node
            // leaves both tables.
            DataPacket[] refused = app.ZWaveRemoveFailedNodeId(2);
            Assert.Equal(0x08, refused[0].GetPayload()[0]);
            Assert.True(app.IsNodePresent(2));

            DataPacket[] removed = app.ZWaveRemoveFailedNodeId(3);
            Assert.Equal(0x00, removed[0].GetPayload()[0]);
            Assert.Equal(0x01, removed[1].GetPayload()[0]);
            Assert.False(app.IsNodePresent(3));
            Assert.False(device.Nodes.ContainsKey(3));
        }

        [Fact]
        public void ReplacingEndsWithTheNodeFailedEvent()
        {
            // Replacing returns true at once; the outcome comes through NodeFailedEvent with
            // status 3 and ReturnValue false for node 3, which is no longer failed afterwards.
            Assert.True(app.ZWaveReplaceFailedNode(3));
            WaitFor(() => events.Failed.Count == 1);
            Assert.Equal(3, events.Failed[0].Status);
            Assert.False(events.Failed[0].ReturnValue);
            Assert.False(app.ZWaveIsFailedNode(3));

            // For node 2, which is not failed, the event carries status 2 and ReturnValue true.
            app.ZWaveReplaceFailedNode(2);
            WaitFor(() => events.Failed.Count == 2);
            Assert.Equal(2, events.Failed[1].Status);
            Assert.True(events.Failed[1].ReturnValue);
        }
    }

    public class BridgeTests : StandInStack
    {
        private Events events;

        /// <summary>
        /// With 0x07 passed to the base and ZWaveVersion called first, the bridge calls below go
        /// through; NoBridgeTests makes the same calls on the default base and they are refused.
        /// </summary>
        public BridgeTests() : base(0x07)
        {
            events = new Events(app);
            app.ZWaveVersion();
            app.EnumerateNodes();
        }

        [Fact]
        public void AVirtualNodeIsAddedUsedAndRemoved()
        {
            Assert.True(app.ZWaveSetSlaveLearnMode(0, (byte)SlaveLearnMode.VirtualSlaveLearnModeAdd));
            // The wait covers both the slave event and node 4 being in the table.
            WaitFor(() => events.Slaves.Count == 1 && app.IsNodePresent(4));
            // The new virtual node takes 4, the lowest free id after 1 to 3.
            Assert.Equal(4, events.Slaves[0].NewId);
            Assert.True(app.GetNode(4).IsVirtual);
            // ZWaveGetVirtualNodes answers per id through Get: 4 is virtual and 2 is not.
            Assert.True(app.ZWaveGetVirtualNodes().Get(4));
            Assert.False(app.ZWaveGetVirtualNodes().Get(2));
            Assert.True(app.ZWaveIsVirtualNode(4));

            // Sending with virtual node 4 as source succeeds, while real node 2 as source gives
            // CompleteFail.
            Assert.Equal(TXStatus.CompleteOk, app.ZWaveSendSlaveData(4, 2, new byte[] { 0x20, 0x03, 0xFF }, TXOption.TransmitOptionAcknowledge));
            Assert.Equal(TXStatus.CompleteFail, app.ZWaveSendSlaveData(2, 1, new byte[] { 0x20, 0x03, 0xFF }, TXOption.TransmitOptionAcknowledge));
            Assert.Equal(TXStatus.CompleteOk, app.ZWaveSendSlaveNodeInformation(4, 1, TXOption.TransmitOptionAcknowledge));
            // Setting slave node info on 4 changes the generic type the controller reports for it
            // to 0x11.
            app.ZWaveSetSlaveNodeInformation(4, 1, 0x11, 0x01, new byte[] { 0x20, 0x26 });
            Assert.Equal(0x11, app.ZWaveGetNodeProtocolInfo(4).Generic);

            // Removal is reported by a second slave event with NewId 0, after which node 4 is gone
            // from the table and no longer virtual.
            Assert.True(app.ZWaveSetSlaveLearnMode(4, (byte)SlaveLearnMode.VirtualSlaveLearnModeRemove));
            WaitFor(() => events.Slaves.Count == 2);
            Assert.Equal(0, events.Slaves[1].NewId);
            Assert.False(app.IsNodePresent(4));
            Assert.False(app.ZWaveIsVirtualNode(4));
        }
    }

    public class NoBridgeTests : StandInStack
    {
        [Fact]
        public void BridgeCallsSendNothingToAnotherLibrary()
        {
            app.ZWaveVersion();
            app.EnumerateNodes();
            // Every bridge call returns its failure value here, and the device keeps its 3 nodes.
            Assert.False(app.ZWaveSetSlaveLearnMode(0, (byte)SlaveLearnMode.VirtualSlaveLearnModeAdd));
            Assert.Equal(TXStatus.CompleteFail, app.ZWaveSendSlaveData(4, 2, new byte[] { 0x20 }, TXOption.TransmitOptionNone));
            Assert.False(app.ZWaveGetVirtualNodes().Get(4));
            Assert.False(app.ZWaveIsVirtualNode(2));
            Assert.Equal(3, device.Nodes.Count);
            // ZWaveVersion and the five requests of EnumerateNodes; the bridge calls sent none.
            Assert.Equal(6, app.GetStatistics().transmittedPackets);
        }
    }

    public class SerialApiTestTests : StandInStack
    {
        private Events events;

        /// <summary>
        /// No enumeration here; the test only watches TestEvent.
        /// </summary>
        public SerialApiTestTests() { events = new Events(app); }

        [Fact]
        public void EachRoundToEachNodeIsReportedThenTheEnd()
        {
            // Mask 0x06 has bits 1 and 2 set, and the reports come for nodes 2 and 3, so bit n
            // stands for node n + 1; with 2 as the fourth argument each node is reported twice,
            // plus one end report, 5 in all.
            byte[] mask = { 0x06 };
            Assert.Equal(1, app.ZWaveTest(1, 10, 4, 2, TXOption.TransmitOptionAcknowledge, 0, mask));
            WaitFor(() => events.Tests.Count == 5);
            // Sorted by node id: the end report (node 0) first, then each node's rounds.
            TestEventArgs[] reports = events.Tests.OrderBy(r => r.NodeId).ToArray();
            Assert.Equal(new byte[] { 0, 2, 2, 3, 3 }, reports.Select(r => r.NodeId));
            // Node 2 reports status 0 and node 3 status 1; the end report has status 0 and state
            // 1, and every report carries command 1.
            Assert.Equal(new byte[] { 0, 0, 0, 1, 1 }, reports.Select(r => r.Status));
            Assert.Equal(1, reports[0].GetState);
            Assert.All(reports, r => Assert.Equal(1, r.GetCommand));
        }

        [Fact]
        public void TestCommandZeroStopsTheTest()
        {
            // A test of 100 rounds to node 2 is started and left running until its first report.
            app.ZWaveTest(1, 10, 4, 100, TXOption.TransmitOptionAcknowledge, 0, new byte[] { 0x02 });
            WaitFor(() => events.Tests.Count >= 1);
            // ZWaveTest with command 0 returns 1 and stops the run: in the next half second at
            // most one more report arrives, and the total stays below 10.
            Assert.Equal(1, app.ZWaveTest(0, 0, 0, 0, TXOption.TransmitOptionNone, 0, new byte[0]));
            int count = events.Tests.Count;
            Thread.Sleep(500);
            Assert.InRange(events.Tests.Count, count, count + 1);
            Assert.True(events.Tests.Count < 10);
        }
    }
}

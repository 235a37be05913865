using System;
using System.Collections;
using System.Text;
using System.Reflection;
using System.Diagnostics;
using System.Threading;
using System.Threading.Tasks;

namespace Pridevex.ZWave.Communication
{
    /// <summary>
    /// The ApplicationLayer class implements all API calls provided by the Z-Wave API. 
    /// It's also responsible for opening the different communication layers (and connecting 
    /// them together).
    /// You need a reference to this object to be able to send commands and receive 
    /// event callbacks.
    /// </summary>
    public class ApplicationLayer :
    	IApplicationLayer, ISessionLayerAsyncCallback, IDisposable
    {
		#region EventHandlers

		public event EventHandler<ApplicationCommandEventArgs> ApplicationCommandEvent;

		public event EventHandler<ApplicationSlaveCommandEventArgs> ApplicationSlaveCommandEvent;

		public event EventHandler<UnknownCommandEventArgs> UnknownCommandEvent;

		public event EventHandler<AddNodeEventArgs> AddNodeEvent;

		public event EventHandler<RemoveNodeEventArgs> RemoveNodeEvent;

		public event EventHandler<RequestNodeInfoEventArgs> RequestNodeInfoEvent;

		public event EventHandler<UpdateEventArgs> UpdateEvent;

		public event EventHandler<NodeFailedEventArgs> NodeFailedEvent;

		public event EventHandler<SlaveEventArgs> SlaveEvent;

		public event EventHandler<TestEventArgs> TestEvent;

        private class cmdpacket
        {
            public DataFrame.CommandType cmd;

            public DataPacket packet;
        }

		#endregion

		#region ZWave Constants

		/// <summary>
        /// All requests will have at least 10 seconds before timing out. 
        /// </summary>
        /// 
		private const int DEFAULT_TIMEOUT = 10000;

        /// <summary>
        /// Timeout for operations that are expected to take almost 3 minutes.
        /// </summary>
        /// 
		private const int TIMEOUT = 180000;

        /// <summary>
        /// Controller can operate as a slave to another controller.
        /// Used in CMD_SERIAL_API_GET_INIT_DATA
        /// </summary>
        /// <remarks>Controller Capabilities - Serial API</remarks>
		private const byte GET_INIT_DATA_FLAG_SLAVE_API = 0x01;

        /// <summary>
        /// Used in CMD_SERIAL_API_GET_INIT_DATA
        /// </summary>
        /// <remarks>Controller Capabilities - Serial API</remarks>
        private const byte GET_INIT_DATA_FLAG_TIMER_SUPPORT = 0x02;

        /// <summary>
        /// Used in CMD_SERIAL_API_GET_INIT_DATA
        /// </summary>
		private const byte GET_INIT_DATA_FLAG_SECONDARY_CTRL = 0x04;

        /// <summary>
        /// Used in CMD_SERIAL_API_GET_INIT_DATA
        /// Used in CMD_ZWAVE_GET_CONTROLLER_CAPABILITIES
        /// </summary>
		private const byte GET_INIT_DATA_FLAG_IS_SUC = 0x08;

		#endregion

		#region Constants Undocumented in Host API

		/// <summary>
        /// Protection time. Its value and its variable unit is related to the system timer 
        /// functionality - see Serial API timer functionality sample code.
        /// </summary>
		private const int ZWavePROTECT_TIME = 30000;
		#endregion

		#region Variables
		/// <summary>
        /// Session layer.
        /// </summary>
		private ISessionLayer sessionLayer;

        /// <summary>
        /// Frame layer.
        /// </summary>
		private IFrameLayer frameLayer;

        /// <summary>
        /// Transport layer.
        /// </summary>
		private ITransportLayer transportLayer;

        /// <summary>
        /// Contains the removed node.
        /// </summary>
		private Node removedNode;

        /// <summary>
        /// Contains the added node.
        /// </summary>
		private Node addedNode;

        /// <summary>
        /// Disposed flag.
        /// </summary>
		private Boolean disposed = false;
		#endregion

		#region Private fields

		public Node[] NodeList 
		{
            get { return nodeTable.getList(); }
		}

		#endregion

		#region ZWaveController private variables
		private VersionInfoType libraryType = new VersionInfoType();

		private byte _controllerNodeId = 0;

		private int _controllerHomeId = 0;

		private bool _controllerChange = false;

		private bool _newPrimary = false;

		private bool _removeNode = false;

		private bool _addNode = false;

		private bool slaveApi = false;

		private bool slaveController = false;

		private NodeTable nodeTable = new NodeTable(100);

		private NodeBitmask serialCapabilityMask = new NodeBitmask();

		private byte[] ctrlCapabilities = null;

		private bool _requestNodeInfo = false;

		private byte chipType = 0;

		private byte chipRev = 0;

		private byte serialAPIver = 0;

		private Timer waitForNodeInfoTimer = null;

		private Task packetHandling = Task.CompletedTask;

        #endregion

		#region ctor/IDisposable implementation
        /// <summary>
        /// ApplicationLayer constructor.
        /// </summary>
        public ApplicationLayer()
        {
        }

        #region IDisposable implementation
        /// <summary>
        /// Frees any resources allocated by the ApplicationLayer instance.
        /// </summary>
        public void Dispose()
        {
            Dispose(true);
        }

        /// <summary>
        /// Frees any resources allocated by the ApplicationLayer instance.
        /// </summary>
        /// <param name="disposing">Flag to determine whether we should do explicit finalization.</param>
        protected virtual void Dispose(bool disposing)
        {
            if (!disposed)
            {
                // An open controller is closed, which ends its line and receive thread.
                Close();
                if (waitForNodeInfoTimer != null)
                    waitForNodeInfoTimer.Dispose();
                disposed = true;
                if (disposing)
                {
                    GC.SuppressFinalize(this);
                }
            }
        }
        #endregion
		#endregion

		#region Open/Close
        /// <summary>
        /// Load the UART transport layer, frame layer and session layer components and bind them together.
        /// </summary>
        /// <param name="transportLayerLibrary">Assembly name of the transport layer library.</param>
        /// <param name="connectionString"></param>
        public void Open(string transportLayerLibrary, string connectionString)
        {
            Assembly assembly = Assembly.Load(transportLayerLibrary);
            transportLayer = (ITransportLayer)FindInterface(assembly, "ITransportLayer");

            frameLayer = new FrameLayer();
            frameLayer.EnableTracing(false);

            sessionLayer = new SessionLayer();
            sessionLayer.SetCallbackHandler(this);

            sessionLayer.Open(frameLayer, transportLayer, connectionString);

        }

        /// <summary>
        /// Closes the connection, stops the readerthread, the transmitter and frees buffers and 
        /// handlers.
        /// </summary>
        public void Close()
        {
            if (sessionLayer != null)
                sessionLayer.Close();
        }
		#endregion

		#region GetLayer methods
        /// <summary>
        /// Returns an object that complies with the ISessionLayer interface.
        /// Returns a reference to the application layer.
        /// </summary>
        public ISessionLayer GetSessionLayer
        {
            get { return sessionLayer; }
        }

        /// <summary>
        /// Returns an object that complies with the IFrameLayer interface.
        /// </summary>
        /// <returns></returns>
        public IFrameLayer GetFrameLayer()
        {
            return frameLayer;
        }

        /// <summary>
        /// Returns a reference to the transport layer.
        /// </summary>
        public ITransportLayer GetTransportLayer
        {
            get { return transportLayer; }
        }
        #endregion

        /// <summary>
        /// The ZWaveGetStatistics function will return a structure with general statistics about the frame,
        /// session, and transport parts of the serial transport.
        /// </summary>
        /// <returns></returns>
        public ZWStatistics GetStatistics()
        {
            ZWStatistics stats = new ZWStatistics();

            TransportStatistics tlStats = transportLayer.GetStatistics();
            stats.bytesReceived = tlStats.ReceivedBytes;
            stats.bytesTransmitted = tlStats.TransmittedBytes;

            FrameStatistics flStats = frameLayer.GetStatistics();

            stats.receivedAcks = flStats.receivedAcks;
            stats.receivedNaks = flStats.receivedNaks;
            stats.transmittedAcks = flStats.transmittedAcks;
            stats.transmittedNaks = flStats.transmittedNaks;
            stats.droppedFrames = flStats.droppedFrames;
            stats.receivedFrames = flStats.receivedFrames;
            stats.transmittedFrames = flStats.transmittedFrames;
            stats.retransmittedFrames = flStats.retransmittedFrames;

            SessionStatistics slStats = sessionLayer.GetStatistics();
            stats.asyncPackets = slStats.asyncPackets;
            stats.duplicatePackets = slStats.duplicatePackets;
            stats.transmittedPackets = slStats.transmittedPackets;
            stats.receivedPackets = slStats.receivedPackets;
            stats.receiveTimeouts = slStats.receiveTimeouts;

            return stats;
        }

        private delegate void DataPacketReceivedDelegate(DataFrame.CommandType cmd, DataPacket packet);
        /// <summary>
        /// This method handles data passed from the Session layer.
        /// This method is the starting point for the callback events.
        /// </summary>
        /// <param name="cmd">The LSB of the first two bytes in the packet.</param>
        /// <param name="packet">The entire data packet with cmd and payload combined</param>
        public void DataPacketReceived(DataFrame.CommandType cmd, DataPacket packet)
        {
            cmdpacket cmdptr = new cmdpacket();
            cmdptr.cmd = cmd;
            cmdptr.packet = packet;

            // Events are raised on a thread-pool thread, so handlers run off the session layer's
            // receive thread. Each packet is handled after the one before it, so handlers run in
            // arrival order and never concurrently with each other.
            packetHandling = packetHandling.ContinueWith(t => DataPacketRX_CF(cmdptr), TaskScheduler.Default);
        }
		/// <summary>
		/// This is the Data Packet Received Call Function which should only be
		/// called within a thread from the Data Packet Received function above.
		/// </summary>
		/// <param name="commandpacket">This parameter should be the command packet cast as an object.</param>
        private void DataPacketRX_CF(object commandpacket)
        {
            cmdpacket cmptr = (cmdpacket)commandpacket;

            DataFrame.CommandType cmd = cmptr.cmd;
            DataPacket packet = cmptr.packet;

            // This throw happens on a pool thread, so no caller can catch it.
            if (packet == null)
                throw new ArgumentNullException("packet");

            byte[] payload = packet.GetPayload();

            switch (cmd)
            {
                case DataFrame.CommandType.CmdApplicationCommandHandler:
                    //Check if any registered delegate wants to invoke
                    ApplicationCommandEventArgs apcmdargs = new ApplicationCommandEventArgs(packet);

                    if (ApplicationCommandEvent != null)
                        ApplicationCommandEvent(this, apcmdargs);

                    break;

                case DataFrame.CommandType.CmdApplicationSlaveCommandHandler:
                    //Check if any registered delegate wants to invoke
                    ApplicationSlaveCommandEventArgs apslavecmdargs = new ApplicationSlaveCommandEventArgs(packet);

                    if (ApplicationSlaveCommandEvent != null)
                        ApplicationSlaveCommandEvent(this, apslavecmdargs);
                    break;

                case DataFrame.CommandType.CmdZWaveAddNodeToNetwork:
                case DataFrame.CommandType.CmdZWaveCreateNewPrimary:
                case DataFrame.CommandType.CmdZWaveControllerChange:
                    // The payload holds a callback id at [0], the status at [1] and the node id at
                    // [2]. A payload shorter than three bytes throws IndexOutOfRangeException
                    // here.
                    byte nodeId = payload[2];
                    NodeStatus status = (NodeStatus)payload[1];

                    switch (status)
                    {
                        case NodeStatus.AddingRemovingSlave:
                        case NodeStatus.AddingRemovingController:
                            //packet.length should always be > 3
                            if (payload.Length >= 4)
                            {
                                // When payload[3] is at least 3, payload[4..6] are read as the
                                // three node-info bytes and any bytes after index 6 are command
                                // classes. For example, a 10-byte payload gives 3 command classes
                                // from payload[7..9]. The length check above only ensures index 3
                                // exists, so a payload of 4 to 6 bytes with payload[3] >= 3 throws
                                // here.
                                if (payload[3] >= 0x03)
                                {
                                    addedNode = new Node(nodeId, 0, 0, 0, payload[4], payload[5], payload[6]);
                                    if (payload.Length - 7 > 0)
                                    {
                                        addedNode.SupportedCmdClasses = new Byte[payload.Length - 7];
                                        for (int i = 0; i < addedNode.SupportedCmdClasses.Length; i++)
                                            addedNode.SupportedCmdClasses[i] = payload[i + 7];
                                    }
                                    nodeTable.add(addedNode);
                                }
                            }
                            break;
                        
                        case NodeStatus.Done:
                            // On Done the node is re-read from the controller, which replaces
                            // whatever the AddingRemoving step stored. The command classes
                            // captured there are not carried onto this object.
                            addedNode = ZWaveGetNodeProtocolInfo(nodeId);

                            AddNodeEventArgs apaddnodeargs = new AddNodeEventArgs(addedNode, cmd, status);
                            if (AddNodeEvent != null)
                                AddNodeEvent(this, apaddnodeargs);
                            break;
                        
                        case NodeStatus.Failed:
                            nodeTable.remove(nodeId);
                            // addedNode may still hold the node from an earlier inclusion, or
                            // null, when the add fails.
                            AddNodeEventArgs apaddnodeargsfailed = new AddNodeEventArgs(addedNode, cmd, status);
                            if (AddNodeEvent != null) AddNodeEvent(this, apaddnodeargsfailed);
                            break;
                        
                        case NodeStatus.ProtocolDone:
                            AddNodeEventArgs apaddnodeargsdone = new AddNodeEventArgs(addedNode, cmd, status);
                            if (AddNodeEvent != null) AddNodeEvent(this, apaddnodeargsdone);
                            break;
                    }
                    break;

                case DataFrame.CommandType.CmdZWaveRemoveNodeFromNetwork:
                    status = (NodeStatus)payload[1];
                    switch (status)
                    {
                        case NodeStatus.LearnReady:
                        case NodeStatus.NodeFound:
                        case NodeStatus.AddingRemovingSlave:
                        case NodeStatus.AddingRemovingController:
                            //Currently undocumented what these statuses are for this function.
                            //possibile errors is that you included someone else's network (removed node form other network).
                            //or this node is not part of the networkds
                            break;

                        case NodeStatus.Done:
                            // The event carries null when the id is not in the table.
                            byte nid = payload[2];

                            removedNode = null;
                            if (nodeTable.contains(nid))
                            {
                                removedNode = nodeTable.get(nid);
                                nodeTable.remove(nid);
                            }

                            RemoveNodeEventArgs aprmnodeargsdone = new RemoveNodeEventArgs(removedNode, cmd);
                            if (RemoveNodeEvent != null)
                                RemoveNodeEvent(this, aprmnodeargsdone);
                            break;

                        case NodeStatus.Failed:
                            // On failure the event also carries whatever removedNode last held.
                            RemoveNodeEventArgs aprmnodeargsfail = new RemoveNodeEventArgs(removedNode, cmd);
                            if (RemoveNodeEvent != null)
                                RemoveNodeEvent(this, aprmnodeargsfail);
                            break;
                    }
                    break;

                case DataFrame.CommandType.CmdApplicationControllerUpdate:
                    // For controller updates the status is at [0] and the node id at [1], one byte
                    // earlier than in the add/remove callbacks.
                    nodeId = payload[1];
                    Node node;

                    switch ((AppCtrlUpdateStatus)payload[0])
                    {
                        case AppCtrlUpdateStatus.DELETE_DONE:
                            if (nodeTable.contains(nodeId))
                            {
                                node = nodeTable.get(nodeId);
                                nodeTable.remove(nodeId);
                                RemoveNodeEventArgs nodeRmArgs = new RemoveNodeEventArgs(node, cmd);
                                if ((RemoveNodeEvent) != null)
                                    RemoveNodeEvent(this, nodeRmArgs);
                            }
                            break;

                        case AppCtrlUpdateStatus.ADD_DONE:
                            // The virtual-node query is only made on a bridge library, because
                            // ZWaveIsVirtualNode returns false for any other library anyway.
                            if ((libraryType.lib == Library.ControllerBridgeLib))
                                node = ZWaveGetNodeProtocolInfo(nodeId, true);
                            else
                                node = ZWaveGetNodeProtocolInfo(nodeId, false);

                            // Command classes start at index 6 in this update, after status, node
                            // id, a length byte and three type bytes. A 9-byte payload gives 3
                            // classes.
                            if (payload.Length - 6 > 0)
                            {
                                node.SupportedCmdClasses = new Byte[payload.Length - 6];
                                for (int i = 0; i < node.SupportedCmdClasses.Length; i++)
                                    node.SupportedCmdClasses[i] = payload[i + 6];
                            }

                            nodeTable.add(node);
                            AddNodeEventArgs nodeAddArgs = new AddNodeEventArgs(node, cmd, NodeStatus.Done);
                            if (AddNodeEvent != null) 
                                AddNodeEvent(this, nodeAddArgs);
                            break;

                        case AppCtrlUpdateStatus.SUC_ID:
                            //In the sample code, the payload.lenght is also compared.
                            //It's <3 (1 for cmd, 1 for payload, 1 for capabilities)
                            //It doesn't seem to give any reason for doing this and 
                            //it doesn't work for my Mac OSX serial transport
                            UpdateEventArgs sucIdArgs = new UpdateEventArgs(payload[0],payload[1]);
                            if (UpdateEvent != null)
                                UpdateEvent(this, sucIdArgs);
                            break;

                        case AppCtrlUpdateStatus.NODE_INFO_REQ_FAILED:
                            //Informs the controller that a node did not respond to 
                            //SendData Dest
                            waitForNodeInfocallbackHandler(null);
                            break;

                        case AppCtrlUpdateStatus.NODE_INFO_REQ_DONE:
                            RequestNodeInfo(payload, nodeId);
                            break;

                        case AppCtrlUpdateStatus.NODE_INFO_RECEIVED:
                            // Node info that arrives unrequested is ignored unless
                            // ZWaveRequestNodeInfo armed the flag.
                            if (_requestNodeInfo)
                                RequestNodeInfo(payload, nodeId);

                            break;

                        case AppCtrlUpdateStatus.ROUTING_PENDING:
                            break;

                        default:
                            UnknownCommandEventArgs uCmdArgs1 = new UnknownCommandEventArgs(packet);
                            if (UnknownCommandEvent != null)
                                UnknownCommandEvent(this, uCmdArgs1);
                            break;
                    }
                    break;

                case DataFrame.CommandType.CmdZWaveRequestNodeInfo:
                    //No callbacks possible (response is the NOP frame)
                    break;

                case DataFrame.CommandType.CmdZWaveSetLearnMode:
                    nodeId = payload[2];
                    switch ((LearnMode)payload[1])
                    {
                        case LearnMode.Failed:
                            nodeTable.remove(nodeId);
                            break;

                        case LearnMode.Done:
                            //Refresh the nodeTable here. This is important to 
                            //automatically update node information after learn mode.
                            EnumerateNodes();
                            UpdateEventArgs assignIdArgs = new UpdateEventArgs(payload[1],payload[2]);
                            if (UpdateEvent != null)
                                UpdateEvent(this, assignIdArgs);
                            break;
                    }
                    break;

                case DataFrame.CommandType.CmdZWaveSetSlaveLearnMode:
                    // payload[2] holds the node id before the change and payload[3] the new one. A
                    // new id of 0 means the virtual node was removed.
                    byte bStatus = payload[1];
                    byte oldNodeId = payload[2];
                    byte newNodeId = payload[3];
                    if (newNodeId == 0)
                    {
                        NodeRemove(oldNodeId);
                    }
                    else
                    {
                        // The reply is treated as a virtual slave without asking the controller,
                        // so IsVirtual is set directly.
                        node = ZWaveGetNodeProtocolInfo(newNodeId, true);
                        node.IsVirtual = true;
                        if (payload.Length - 6 > 0)
                        {
                            node.SupportedCmdClasses = new Byte[payload.Length - 6];
                            for (int i = 0; i < node.SupportedCmdClasses.Length; i++)
                                node.SupportedCmdClasses[i] = payload[i + 6];
                        }
                        nodeTable.add(node);

                    }
                    SlaveEventArgs slaveEventArgs = new SlaveEventArgs(bStatus, oldNodeId, newNodeId);
                    if (SlaveEvent != null)
                        SlaveEvent(this, slaveEventArgs);
                    break;

                case DataFrame.CommandType.CmdZWaveReplaceFailedNode:
                    {
                        // A longer payload carries the node id at [1] and reports replacement
                        // success (false failure flag). A single-byte payload reports the failed
                        // case using [0].
                        if (payload.Length > 1)
                        {
                            byte nid = payload[1];
                            NodeFailedEventArgs nodeFailedArgs = new NodeFailedEventArgs(nid, false);
                            if (NodeFailedEvent != null)
                                NodeFailedEvent(this, nodeFailedArgs);
                        }
                        else
                        {
                            byte nid = payload[0];
                            NodeFailedEventArgs nodeFailedArgs = new NodeFailedEventArgs(nid, true);
                            if (NodeFailedEvent != null)
                                NodeFailedEvent(this, nodeFailedArgs);
                        }
                    }
                    break;

                case DataFrame.CommandType.CmdSerialApiTest:
                    if (TestEvent != null)
                    {
                        // Fewer than six bytes raises the event with null args, so handlers must
                        // check for null.
                        if (payload.Length >= 6)
                        {
                            TestEventArgs testEventArgs = new TestEventArgs(payload[1], payload[2], payload[3], payload[4], payload[5]);
                            TestEvent(this, testEventArgs);
                        }
                        else
                            TestEvent(this, null);
                    }
                    break;

                default:
                    bool ctrlCmdFound = false;
                    // Commands that are enum members but have no case above are silently dropped.
                    // Only values outside the enum reach UnknownCommandEvent.
                    foreach (DataFrame.CommandType ctr_reg in GetValues(typeof(DataFrame.CommandType)))
                    {
                        if (cmd == ctr_reg)
                        {
                            ctrlCmdFound = true;
                            break;
                        }
                    }
                    if (ctrlCmdFound == false)
                    {
                        //this shouldn't really happen anymore (but might possibly).
                        Debug.WriteLine("Unknown CMD: " + cmd + " Data: " + packet);
                        if (UnknownCommandEvent != null)
                        {
                            UnknownCommandEventArgs uCmdArgs = new UnknownCommandEventArgs(packet);
                            UnknownCommandEvent(this, uCmdArgs);
                        }
                    }
                    break;
            }
        }

        /// <summary>
        /// Updates the cached node from a node-info update (generic at [4], specific at [5],
        /// classes from [6]). It then cancels the wait and raises RequestNodeInfoEvent. A node not
        /// yet in the table is added, with the basic type at [3].
        /// </summary>
        private void RequestNodeInfo(byte[] payload, byte nid)
        {
            Node node = nodeTable.get(nid);
            if (node == null)
                node = new Node(nid, 0, 0, 0, payload[3], payload[4], payload[5]);
            node.Generic = payload[4];
            node.Specific = payload[5];
            if (payload.Length > 6)
            {
                node.SupportedCmdClasses = new byte[(payload.Length - 6)];
                for (int i = 0; i < node.SupportedCmdClasses.Length; i++)
                    node.SupportedCmdClasses[i] = payload[i + 6];
            }
            else
                node.SupportedCmdClasses = null;

            nodeTable.add(node);
            _requestNodeInfo = false;
            waitForNodeInfocallbackHandler(node);
        }
        /// <summary>
        /// Enumerates all nodes and adds them to the NodeTable stored on the PC.
        /// 
        /// This method should only be called once per network as the NodeTable,
        /// once updated, will remain the same until the next reboot.
        /// 
        /// Method is synchronized(locked) to ensure that it's only executed by
        /// one thread at the time. The reason is that the NodeTable is flushed
        /// in the start of this method before the real enumeration is activated.
        /// This is done to ensure that a remote NodeTable has been flushed before
        /// we start enumerating nodes.
        /// </summary>
        public Node[] EnumerateNodes()
        {
            // Locking on this also serializes with any other code that locks the same instance.
            lock (this)
            {
                DataPacket res;
                DataPacket req = new DataPacket();

                TXStatus status = sessionLayer.RequestWithResponse(DataFrame.CommandType.CmdSerialApiGetInitData, req, out res);
                if (status != TXStatus.CompleteOk)
                    throw new ApplicationLayerException("CMD_SERIAL_API_GET_INIT_DATA");

                byte[] payload = res.GetPayload();

                serialAPIver = payload[0];
                byte flags = payload[1];
                // payload[2] is the byte length of the node bitmap, which starts at payload[3].
                // The chip type and revision follow directly after it.
                byte len = payload[2];
                slaveController = ((flags & GET_INIT_DATA_FLAG_SECONDARY_CTRL) > 0);
                slaveApi = ((flags & GET_INIT_DATA_FLAG_SLAVE_API) == 0) ? false : true;

                // The chip fields are read only when both bytes after the bitmap are present, that
                // is, when the length is at least 5 + len.
                if (payload.Length > 4 + len)
                {
                    chipType = payload[3 + len];
                    chipRev = payload[4 + len];
                }

                // The table is cleared before the id and virtual-node queries. If one of them
                // throws, the cache is left empty.
                nodeTable.clear();
                
                ZWaveMemoryGetId(out _controllerHomeId, out _controllerNodeId);
                NodeMask virtualNodesMask = ZWaveGetVirtualNodes();

                // Node ids are 1-based. Bit i2 of byte i is node 8*i + i2 + 1, so bit 0 of the
                // first byte is node 1 and bit 2 of the second byte is node 11.
                byte id = 0;
                for (int i = 0; i < len; i++)
                {
                    byte b = payload[3 + i];

                    for (int i2 = 0; i2 < 8; i2++)
                    {
                        id++;
                        if ((b & (1 << i2)) > 0)
                        {
                            Node temp = ZWaveGetNodeProtocolInfo(id);
                            temp.IsVirtual = virtualNodesMask.Get(id);
                            nodeTable.add(temp);
                        }
                    }

                }
                return nodeTable.getList();
            }
        }

        public int GetNodeCount
        {
            get
            {
                return nodeTable.size();
            }
        }

        public void NodeRemove(byte id)
        {
            nodeTable.remove(id);
        }

        public bool IsNodePresent(byte id)
        {
            return nodeTable.contains(id);
        }

        public Node GetNode(byte nodeId)
        {   
            if(!nodeTable.contains(nodeId))
                return null;
            return nodeTable.get(nodeId);
        }

        public Node[] GetAllNodes()
        {
            return nodeTable.getList();
        }

		#region Functions and Methods

        /// <summary>
        /// Gets the controller capability.
        /// </summary>
        /// <param name="slaveController"></param>
        public byte[] ZWaveGetControllerCapabilities(out bool slaveController)
        {
            DataPacket res;
            DataPacket req = new DataPacket();

            TXStatus status = sessionLayer.RequestWithResponse(DataFrame.CommandType.CmdZWaveGetControllerCapabilities, req, out res);
            if (status != TXStatus.CompleteOk)
                throw new ApplicationLayerException("CMD_ZWaveGET_CONTROLLER_CAPABILITIES");

            byte[] payload = res.GetPayload();
            // The Controller* properties read byte 0 of this reply.
            ctrlCapabilities = payload;
            slaveController = ((payload[0] & (byte)CtrlCapabilities.IS_SECONDARY) == 0) ? false : true;

            return payload;
        }

        /// <summary>
        /// Returns the the serial capabilities of the controller.
        /// </summary>
        public byte[] ZWaveSerialApiGetCapabilities()
        {
            //Request + Response START
            DataPacket res;
            DataPacket req = new DataPacket();

            TXStatus status = sessionLayer.RequestWithResponse(DataFrame.CommandType.CmdSerialApiGetCapabilities, req, out res);
            if (status != TXStatus.CompleteOk)
                throw new ApplicationLayerException("CMD_SERIAL_API_GET_CAPABILITIES");

            byte[] payload = res.GetPayload();

            // The first 8 reply bytes are header fields. The remainder is a bitmap of supported
            // serial commands in which bit n-1 means command id n.
            if (payload.Length > 8)
            {
                serialCapabilityMask = new NodeBitmask();
                byte[] funcs = new byte[payload.Length - 8];

                for (int i = 0; i < funcs.Length; i++)
                    funcs[i] = payload[i + 8];

                serialCapabilityMask.Store(funcs);
            }
            return payload;
        }

        public bool IsSupportedSerialCmd(byte CommandId)
        {
            // Throws NullReferenceException if capabilities were never fetched, because the mask
            // starts without a backing array.
            return serialCapabilityMask.ZWaveNodeMaskNodeIn(CommandId);
        }

        public string ZWaveSupportedSerialCmds()
        {
            string strCmds = null;

            if (serialCapabilityMask != null)
            {
                // Starts at 1 because id 0 has no bit; the last bit is id Length*8.
                for (int i = 1; i <= serialCapabilityMask.Length * 8; i++)
                {
                    if (serialCapabilityMask.ZWaveNodeMaskNodeIn((Byte)i))
                    {
                        strCmds += ((DataFrame.CommandType)i).ToString() + ",";
                    }
                }
            }
            // Returns null when no command is supported, and otherwise leaves a trailing comma.
            return strCmds;
        }


        /// <summary>
        /// Sets the application command and response acknowledge timeouts.
        /// </summary>
        /// <param name="acknowledgeTimeout">The ZWave acknowledge time.</param>
        /// <param name="timeout">The total ZWave timeout.</param>
        /// <returns>The response payload.</returns>
        public byte[] ZWaveSerialApiSetTimeout(byte acknowledgeTimeout, byte timeout)
        {
            DataPacket res;
            DataPacket req = new DataPacket();
            req.AddPayload(acknowledgeTimeout);
            req.AddPayload(timeout);

            TXStatus status = sessionLayer.RequestWithResponse(DataFrame.CommandType.CmdSerialApiSetTimeouts, req, out res);
            if (status != TXStatus.CompleteOk)
                throw new ApplicationLayerException("CMD_SERIAL_API_SET_TIMEOUTS");

            byte[] payload = res.GetPayload();
            return payload;
        }

        /// <summary>
        /// Sends a request to soft-reset z-wave chip. 
        /// </summary>
        /// <remarks>
        /// The only function that does not require the library to 
        /// be ready to receive.
        /// </remarks>
        public void ZWaveSerialApiSoftReset()
        {
            DataPacket res;
            DataPacket req = new DataPacket();

            // The extra true argument is also passed for other calls that expect a callback or
            // must not wait for readiness.
            TXStatus status = sessionLayer.RequestWithResponse(DataFrame.CommandType.CmdSerialApiSoftReset, req, out res, true);
            if (status != TXStatus.CompleteOk)
                throw new ApplicationLayerException("CMD_SERIAL_API_SOFT_RESET");
        }

        /// <summary>
        /// Gets the version information.
        /// </summary>
        public VersionInfoType ZWaveVersion()
        {
            DataPacket res;
            DataPacket req = new DataPacket();

            TXStatus status = sessionLayer.RequestWithResponse(DataFrame.CommandType.CmdZWaveGetVersion, req, out res);
            if (status != TXStatus.CompleteOk)
                return libraryType;

            libraryType = new VersionInfoType();

            UTF7Encoding versionEncoding = new UTF7Encoding();
            byte[] payload = res.GetPayload();
            // The version string is the 6 bytes at offset 6, with one trailing NUL stripped. The
            // library type is the byte at index 12.
            libraryType.ver = versionEncoding.GetString(payload, 6, 6);
            if (libraryType.ver.EndsWith("\0"))
            {
                libraryType.ver = libraryType.ver.Remove(libraryType.ver.Length - 1, 1);
            }
            libraryType.lib = (Library)payload[12];
            return libraryType;
        }

        /// <summary>
        /// Sends a data frame to multiple destination nodes.
        /// 
        /// If at least one node is listed as slave node, then the entire
        /// command is sent with the channel destination (API 4.26+) bit set in the
        /// next command frame.
        /// </summary>
        /// + might need to do some extra payload calls if receiving the frame times out 
        /// after ZWAVE_ApplicationCommandHandler/API 5.0-5.7 can do too.
        /// 
        /// <param name="nodeIdList">List of node numbers and length. Max nodes 232</param>
        /// <param name="data">The Data packet.</param>
        /// <param name="txOptions">Additional options ([3] ACK|[5] AUTO_ROUTE|[7] EXPLORE).</param>
        public TXStatus ZWaveSendDataMulti(ArrayList nodeIdList, byte[] data, TXOption txOptions)
        {
            if (nodeIdList == null || data == null)
            {
                throw new ArgumentNullException("nodeIdList");
            }
            DataPacket[] res;
            DataPacket req = new DataPacket();

            // Layout: count, node ids, data length, data, tx options. Counts and lengths are cast
            // to byte, so values over 255 wrap.
            req.AddPayload((byte)(nodeIdList.Count));
            req.AddPayload((byte[])(nodeIdList.ToArray(typeof(byte))));
            req.AddPayload((byte)(data.Length));
            req.AddPayload(data);
            req.AddPayload((byte)txOptions);

            // res[0] is the immediate response and res[1] the callback that holds the transmit
            // status.
            res = new DataPacket[2];
            TXStatus status = sessionLayer.RequestWithMultipleResponses(DataFrame.CommandType.CmdZWaveSendDataMulti, req, ref res, true);
            if (status == TXStatus.CompleteOk)
            {
                return (TXStatus)res[1].GetPayload()[0];
            }
            else
                return status;

        }

        /// <summary>
        /// Sends a command frame to a remote node in the network.
        /// </summary>
        /// <param name="nodeId">The nodeId.</param>
        /// <param name="data">The payload.</param>
        /// <param name="txOptions">The transmit options.</param>
        public TXStatus ZWaveSendData(byte nodeId, byte[] data, TXOption txOptions)
        {
            if (data == null) throw new ArgumentNullException("data");
            return ZWaveSendData(nodeId, data, txOptions, TIMEOUT);
            
        }

        /// <summary>
        /// Send data used in Meta-data mode. 
        /// </summary>
        /// <param name="cmd"></param>
        /// <param name="data"></param>
        /// <param name="txOptions"></param>
        public byte[] ZWaveSendData(DataFrame.CommandType cmd, byte[] data, TXOption txOptions)
        {
            if (data == null) throw new ArgumentNullException("data");
            return ZWaveSendData(cmd, data, txOptions, TIMEOUT);
        }

        /// <summary>
        /// Request RSSI rediscovery path
        /// </summary>
        /// <param name="nodeId">Z-Wave Node ID of lost node</param>
        public ZWaveRediscoveryNeededReturnValue ZWaveRediscoveryNeeded(byte nodeId)
        {
            DataPacket[] res = new DataPacket[3];
            DataPacket req = new DataPacket();

            req.AddPayload(nodeId);

            // Up to three frames are gathered, and the byte array lists the accepted callback
            // status values. The 60-second limit is fixed here.
            TXStatus status = sessionLayer.RequestWithVariableResponses(DataFrame.CommandType.CmdZWaveRediscoveryNeeded, req, ref res, new byte[] { 0x01, 0x04 }, true, 60000);
            if (status == TXStatus.CompleteOk)
            {
                ZWaveRediscoveryNeededReturnValue rstatus = (ZWaveRediscoveryNeededReturnValue)res[1].GetPayload()[0];
                if (rstatus == ZWaveRediscoveryNeededReturnValue.LostAccepted)
                    return (ZWaveRediscoveryNeededReturnValue)res[2].GetPayload()[0];
                else
                    return rstatus;
            }
            return ZWaveRediscoveryNeededReturnValue.LostFailed;
        }


        /// <summary>
        /// Sends a command frame to a remote node in the network.
        /// </summary>
        /// <param name="nodeId">The nodeId.</param>
        /// <param name="data">The payload.</param>
        /// <param name="txOptions">The transmit options.</param>
        /// <param name="timeout">Timeout in milliseconds to wait for the package to be sent.</param>
        public TXStatus ZWaveSendData(byte nodeId, byte[] data, TXOption txOptions, int timeout)
        {
            if (data == null) throw new ArgumentNullException("data");
            DataPacket[] res = new DataPacket[2];
            DataPacket req = new DataPacket();

            req.AddPayload(nodeId);
            req.AddPayload((byte)(data.Length));
            req.AddPayload(data);
            req.AddPayload((byte)txOptions);

            TXStatus status = sessionLayer.RequestWithMultipleResponses(DataFrame.CommandType.CmdZWaveSendData, req, ref res, true, timeout);
            if (status == TXStatus.CompleteOk)
            {
                return (TXStatus)res[1].GetPayload()[0];
            }
            else
                return status;
        }

        /// <summary>
        /// Sends a command frame to a remote node in the network.
        /// </summary>
        /// <param name="cmd">The Command.</param>
        /// <param name="data">The payload.</param>
        /// <param name="txOptions">The transmit options.</param>
        /// <param name="timeout">Timeout in milliseconds to wait for the package to be sent.</param>
        public byte[] ZWaveSendData(DataFrame.CommandType cmd, byte[] data, TXOption txOptions, int timeout)
        {
            if (data == null) throw new ArgumentNullException("data");
            DataPacket[] res = new DataPacket[1];
            DataPacket req = new DataPacket();

            req.AddPayload(data);

            // Meta mode sends the raw bytes without node or length framing and waits for a single
            // response frame. Returns null on any failure.
            TXStatus status = sessionLayer.RequestWithMultipleResponses(cmd, req, ref res, false, timeout);
            if (status == TXStatus.CompleteOk)
            {
                return res[0].GetPayload();
            }
            else
                return null;
        }

        /// <summary>
        /// Sends a data frame to a destination node using meta-data mode.
        /// </summary>
        /// <param name="nodeId">Destination node.</param>
        /// <param name="data">The data.</param>
        /// <param name="txOptions">Transmit options.</param>
        public TXStatus ZWaveSendDataMeta(byte nodeId, byte[] data, TXOption txOptions)
        {
            return ZWaveSendDataMeta(nodeId, data, txOptions, TIMEOUT);
        }

        /// <summary>
        /// Sends a data frame to a destination node using meta-data mode.
        /// </summary>
        /// <param name="nodeId">Destination node.</param>
        /// <param name="data">The data.</param>
        /// <param name="txOptions">Transmit options.</param>
        /// <param name="timeout">Timeout in milliseconds to wait for the package to be sent.</param>
        public TXStatus ZWaveSendDataMeta(byte nodeId, byte[] data, TXOption txOptions, int timeout)
        {
            if (data == null) throw new ArgumentNullException("data");
            DataPacket[] res = new DataPacket[2];
            DataPacket req = new DataPacket();

            req.AddPayload(nodeId);
            req.AddPayload((byte)(data.Length));
            req.AddPayload(data);
            req.AddPayload((byte)txOptions);

            TXStatus status = sessionLayer.RequestWithMultipleResponses(DataFrame.CommandType.CmdZWaveSendDataMeta, req, ref res, true, timeout);
            if (status != TXStatus.CompleteOk)
                return status;

            return (TXStatus)(res[1].GetPayload()[0]);
        }

        /// <summary>
        /// Abort the sending of a command frame.
        /// </summary>
        public void ZWaveSendDataAbort()
        {
            DataPacket res;
            DataPacket req = new DataPacket();

            TXStatus status = sessionLayer.RequestWithResponse(DataFrame.CommandType.CmdZWaveSendDataAbort, req, out res, true);

            if (status != TXStatus.CompleteOk)
                throw new ApplicationLayerException("CMD_ZWaveSEND_DATA_ABORT");
        }

        /// <summary>
        /// Request neighbor update.
        /// 
        /// After a topology change in the network (nodes were removed/added or a SUC/SIS was added),
        /// the controller may request all nodes to "Request Neighbor Discovery" (NEIGHBOR_DISCOVERY),
        /// which will cause the node to discover the neighboring nodes again.
        /// </summary>
        /// <param name="nodeId">Z-Wave Node ID of node to request neighbor dovery.</param>
        /// <returns></returns>
        public RequestNeighbor ZWaveRequestNodeNeighborUpdate(byte nodeId)
        {
            DataPacket[] res = new DataPacket[2];
            DataPacket req = new DataPacket();

            req.AddPayload(nodeId);

            TXStatus status = sessionLayer.RequestWithMultipleResponses(DataFrame.CommandType.CmdZWaveRequestNodeNeighborUpdate, req, ref res, true);
            if (status == TXStatus.CompleteOk)
            {
                return (RequestNeighbor)res[1].GetPayload()[0];
            }
            return RequestNeighbor.UpdateFailed;
        }

        /// <summary>
        /// Signals a network update to the primary controller.
        /// </summary>
        /// <returns>ZW_TRANSMIT_COMPLETE_OK is returned upon success</returns>
        public TXStatus ZWaveRequestNetworkUpdate()
        {
            DataPacket[] res = new DataPacket[2];
            DataPacket req = new DataPacket();

            TXStatus status = sessionLayer.RequestWithMultipleResponses(DataFrame.CommandType.CmdZWaveRequestNetworkUpdate, req, ref res, true, TIMEOUT);
            if (status == TXStatus.CompleteOk)
            {
                return (TXStatus)res[1].GetPayload()[0];
            }
            else
                return status;
        }

        /// <summary>
        /// Requests a node to update its knowledge about nodes supported by the node.
        /// 
        /// Normally this command shouldn't be used. Most nodes receives are information via a broadcast
        /// from a controller. When a newly included node receives a "Node Information Frame (NIF)" from
        /// controller, it requests a "Node Information (NI)" from the controller. Normally the controller
        /// ignores the NI request, but when the variable controller change is set to true. The NI tells
        /// the node that new controller is present in the network. After the new controller change process
        /// has finished, the ZWAVE_ApplicationCommandHandler is called which calls the method and
        /// causes the nodes to ask for new NI. This is done to update id's of nodes to communicate
        /// with.
        /// </summary>
        public TXStatus ZWaveRequestNodeInfo(byte nodeId)
        {
            DataPacket res;
            DataPacket req = new DataPacket();
            req.AddPayload(nodeId);

            // The controller only answers with a NOP. The real node info comes later as a
            // controller update, so the flag and timer bridge the two.
            TXStatus status = sessionLayer.RequestWithResponse(DataFrame.CommandType.CmdZWaveRequestNodeInfo, req, out res, false);

            if (status == TXStatus.CompleteOk)
            {
                //Requesting node info returns a NOP callback, but should be used.
                _requestNodeInfo = true;
                TimerCallback timercallback = new TimerCallback(waitForNodeInfocallbackHandler);
                // A one-shot timer fires after TIMEOUT ms and raises RequestNodeInfoEvent with a
                // null node. Calling again replaces the earlier timer.
                if (waitForNodeInfoTimer != null)
                    waitForNodeInfoTimer.Dispose();
                waitForNodeInfoTimer = new Timer(timercallback, null, TIMEOUT, Timeout.Infinite);
            }
            return status;
        }

        /// <summary>
        /// Gets the node protocol information.
        /// Used for add/remove legacy extensions
        /// </summary>
        /// <param name="handler"></param>
        private void waitForNodeInfocallbackHandler(object handler)
        {

            // Runs from the timer, from a failed update or after a successful reply. The timer is
            // disposed in each case so it cannot fire again.
            if (waitForNodeInfoTimer != null)
                waitForNodeInfoTimer.Dispose();
            _requestNodeInfo = false;
            RequestNodeInfoEventArgs waitForNodeInfoEvent = new RequestNodeInfoEventArgs((Node)handler);
            if (RequestNodeInfoEvent != null)
                RequestNodeInfoEvent(this, waitForNodeInfoEvent);
        }

        /// <summary>
        /// Delete return routes from node indicated by sourceNodeId.
        /// 
        /// Call this method before trying to reduce the number of return routes of node.
        /// </summary>
        /// <param name="nodeId">Remove return route for this node.</param>
        /// <returns>ZW_TRANSMIT_COMPLETE_OK upon success, or another TXStatus value upon failure.</returns>
        public TXStatus ZWaveDeleteReturnRoute(byte sourceNodeId)
        {
            DataPacket[] res = new DataPacket[2];
            DataPacket req = new DataPacket();
            req.AddPayload(sourceNodeId);

            TXStatus status = sessionLayer.RequestWithMultipleResponses(DataFrame.CommandType.CmdZWaveDeleteReturnRoute, req, ref res, true);
            if (status == TXStatus.CompleteOk)
            {
                return (TXStatus)res[1].GetPayload()[0];
            }
            return status;
        }

		/// <summary>
        /// Assign two additional / different static routes to sourceNodeId (specified in Get Routes).
        /// </summary>
        /// <param name="sourceNodeId">Z-Wave Assign return route for this node</param>
        /// <param name="destinationNodeId">Z-Wave Node ID to assign return route for</param>
        /// <returns>ZW_TRANSMIT_COMPLETE_OK upon success, or another TXStatus value upon failure.</returns>
        public TXStatus ZWaveAssignSucReturnRoute(byte destinationNodeId)
        {
            DataPacket[] res = new DataPacket[2];
            DataPacket req = new DataPacket();
            req.AddPayload(destinationNodeId);
            // The trailing 0 is a fixed second parameter that the caller cannot choose.
            req.AddPayload((byte)0);

            TXStatus status = sessionLayer.RequestWithMultipleResponses(DataFrame.CommandType.CmdZWaveAssignSucReturnRoute, req, ref res, true);
            if (status == TXStatus.CompleteOk)
            {
                return (TXStatus)res[1].GetPayload()[0];
            }
            return status;
        }

		/// <summary>
        /// Assign two additional / different static routes to sourceNodeId (specified in Get Routes).
        /// </summary>
        /// <param name="sourceNodeId">Node ID to assign return route for</param>
        /// <param name="destinationNodeId">Node ID to assign return route to</param>
        /// <returns>ZW_TRANSMIT_COMPLETE_OK upon success, or another TXStatus value upon failure.</returns>
        public TXStatus ZWaveAssignReturnRoute(byte sourceNodeId, byte destinationNodeId)
        {
            DataPacket[] res = new DataPacket[2];
            DataPacket req = new DataPacket();
            req.AddPayload(sourceNodeId);
            req.AddPayload(destinationNodeId);

            TXStatus status = sessionLayer.RequestWithMultipleResponses(DataFrame.CommandType.CmdZWaveAssignReturnRoute, req, ref res, true);
            if (status == TXStatus.CompleteOk)
            {
                return (TXStatus)res[1].GetPayload()[0];
            }
            return status;
        }

        /// <summary>
        /// Sets a SUC node to forget all static return routes to all nodes in the network.
        /// 
        /// Call this function if you suspect that SUC has some lost or over weak return routes.
        /// </summary>
        /// <returns>ZW_TRANSMIT_COMPLETE_OK upon success, or another TXStatus value upon failure.</returns>
        public TXStatus ZWaveDeleteSucReturnRoute(byte sourceNodeId)
        {
			DataPacket[] res = new DataPacket[2];
            DataPacket req = new DataPacket();
            req.AddPayload(sourceNodeId);


            TXStatus status = sessionLayer.RequestWithMultipleResponses(DataFrame.CommandType.CmdZWaveDeleteSucReturnRoute, req, ref res, true);
            if (status == TXStatus.CompleteOk)
            {
                return (TXStatus)res[1].GetPayload()[0];
            }
            return status;
        }

        /// <summary>
        /// Instructs the controller to replicate from the calling node to other nodes in the network 
        /// identified by nodeIdList. This may be used to exclude faulty nodes from the network.
        /// </summary>
        /// <param name="nodeId"></param>
        /// <param name="data"></param>
        /// <param name="txOptions">Transmit options</param>
        /// <returns>ZW_TRANSMIT_COMPLETE_OK upon success, or another TXStatus value upon failure.</returns>
        public TXStatus ZWaveReplicationSend(byte nodeId, byte[] data, TXOption txOptions)
        {
            if (data == null) throw new ArgumentNullException("data");
            DataPacket[] res = new DataPacket[2];
            DataPacket req = new DataPacket();

            req.AddPayload(nodeId);
            req.AddPayload((byte)(data.Length));
            req.AddPayload(data);
            req.AddPayload((byte)txOptions);

            TXStatus status = sessionLayer.RequestWithMultipleResponses(DataFrame.CommandType.CmdZWaveReplicationSendData, req, ref res, true);
            if (status == TXStatus.CompleteOk)
            {
                return (TXStatus)res[1].GetPayload()[0];
            }
            else
                return status;
        }

        /// <summary>
        /// Sets this controller as a static update controller (SUC)
        /// </summary>
        /// <param name="sucState"></param>
        /// <param name="capabilities"></param>
        /// <param name="suc">out SUC value.</param>
        /// <returns></returns>
        public bool ZWaveSetSelfAsSuc(bool sucState, byte capabilities, out byte suc)
        {
            suc = 0;
            // SlaveController is only set by EnumerateNodes, so call that first.
            if (SlaveController)
                return false;
            ZWaveMemoryGetId(out _controllerHomeId, out _controllerNodeId);
            if (_controllerNodeId == 0)
                return false;

            if (ZWaveSetSucNodeId(_controllerNodeId, sucState, TXOption.TransmitOptionNone, capabilities))
            {
                suc = _controllerNodeId;
                return true;
            }

            return false;
        }

        public bool ZWaveEnableSuc(bool enable, byte capabilities)
        {
            DataPacket res;
            DataPacket req = new DataPacket();
            req.AddPayload(System.Convert.ToByte(enable));
            req.AddPayload(capabilities);

            TXStatus status = sessionLayer.RequestWithResponse(DataFrame.CommandType.CmdZWaveEnableSuc, req, out res);
            if (status == TXStatus.CompleteOk)
            {
                byte suc = res.GetPayload()[0];
                if (suc != 0)
                {
                    return true;
                }
            }
            return false;

        }

        private bool ThisSUCNodeId(byte nodeId, bool sucState, TXOption txOptions, byte capabilities)
        {
            DataPacket res;
            DataPacket req = AddPayloadToSUCNodeId(nodeId, sucState, txOptions, capabilities);

            TXStatus status = sessionLayer.RequestWithResponse(DataFrame.CommandType.CmdZWaveSetSucNodeId, req, out res);
            // The controller itself is accepted on CompleteOk alone. Otherwise the first reply
            // byte must equal 0x05.
            if ((status == TXStatus.CompleteOk) && ((nodeId == _controllerNodeId) || ((res.Length >= 1) && (res.GetPayload()[0] == 0x05))))
            {
                return true;
            }
            return false;

        }

        private bool OtherSUCNodeId(byte nodeId, bool sucState, TXOption txOptions, byte capabilities)
        {
            DataPacket[] res = new DataPacket[2];
            DataPacket req = AddPayloadToSUCNodeId(nodeId, sucState, txOptions, capabilities);

            TXStatus status = sessionLayer.RequestWithMultipleResponses(DataFrame.CommandType.CmdZWaveSetSucNodeId, req, ref res, true);
            if (status == TXStatus.CompleteOk)
            {
                if ((res[1].Length >= 1) && (res[1].GetPayload()[0] == 0x05))
                {
                    return true;
                }
            }
            return false;
        }

        private DataPacket AddPayloadToSUCNodeId(byte nodeId, bool sucState, TXOption txOptions, byte capabilities)
        {
            DataPacket req = new DataPacket();
            req.AddPayload(nodeId);
            req.AddPayload(System.Convert.ToByte(sucState));
            req.AddPayload((byte)txOptions);
            req.AddPayload(capabilities);
            return req;
        }
        /// <summary>
        /// controllerId assigns a SUC to a node or disables SUC feature in controllerId.
        /// </summary>
        /// <param name="nodeId">The node receiving the message.</param>
        /// <param name="sucState">If the nodeId should work as a suc node or not.</param>
        /// <param name="txOptions">Tramsition options. Only use if this is another SUC node.</param>
        /// <param name="capabilities"> </param>
        /// <returns></returns>
        public bool ZWaveSetSucNodeId(byte nodeId, bool sucState, TXOption txOptions, byte capabilities)
        {
            // Setting SUC on the local controller needs one response. A remote node waits for a
            // callback that must report 0x05.
            if (nodeId == _controllerNodeId)
            {
                return ThisSUCNodeId(nodeId, sucState, txOptions, capabilities);
            }
            return OtherSUCNodeId(nodeId, sucState, txOptions, capabilities);
        }

        /// <summary>
        /// Sends a NEW_ID_ASSIGNED message to all nodes in the network.
        /// It forces all nodes to update their Node ID in the event of non-volatile memory being lost.
        /// Only performed by a Central Controller.
        /// Callback and return types send the Transmit Complete value accordingly.
        /// </summary>
        /// <param name="nodeId">Z-Wave Node ID to receive transmission</param>
        /// <param name="txOptions">Zero are more transmit options ORed together</param>
		/// <remarks>Not functional in API 4.53. Provided only for backward compatibility with earlier versions of the API.</remarks>
        /// <returns></returns>
        public TXStatus ZWaveSendSucId(byte nodeId, TXOption txOptions)
        {
            DataPacket[] res = new DataPacket[2];
            DataPacket req = new DataPacket();
            req.AddPayload(nodeId);
            req.AddPayload((byte)txOptions);

            TXStatus status = sessionLayer.RequestWithMultipleResponses(DataFrame.CommandType.CmdZWaveSendSucId, req, ref res, true, DEFAULT_TIMEOUT);
            // The callback status is used only when the callback frame is exactly one byte.
            // Otherwise the session status is returned.
            if ((status == TXStatus.CompleteOk) && (res[1].Length == 1))
            {
                return (TXStatus)res[1].GetPayload()[0];
            }
            return status;
        }

        /// <summary>
        /// Removes the Z-Wave node from the network.
        /// </summary>
        /// <returns>ADDING_REMOVING_CONTROLLER or ADDING_REMOVING_SLAVE is returned depending
        /// of function of node</returns>
        public NodeStatus ZWaveRemoveNodeFromNetwork(Mode mode)
        {
            DataPacket res = new DataPacket();
            DataPacket req = new DataPacket();

            req.AddPayload((byte)mode);

            NodeStatus status;
            status = NodeStatus.Done;

            // Stopping gets no response, so only the send result counts and Done is returned when
            // the send succeeds.
            if (mode == Mode.NodeStop)
            {
                bool requestStatus = sessionLayer.RequestWithNoResponse(DataFrame.CommandType.CmdZWaveRemoveNodeFromNetwork, req);
                
                if (requestStatus == false)
                {
                    status = NodeStatus.Failed;
                }
            }
            else
            {
                TXStatus txStatus = sessionLayer.RequestWithResponse(DataFrame.CommandType.CmdZWaveRemoveNodeFromNetwork, req, out res, true);

                if (txStatus != TXStatus.CompleteOk)
                {
                    throw new ApplicationLayerException("CMD_ZWaveREMOVE_NODE_FROM_NETWORK");
                }
                status = (NodeStatus)res.GetPayload()[0];
            }
            return status;
        }

		/// <summary>
        /// Gets the home id.
        /// </summary>
        /// <param name="homeId">
        /// The controllers home id. Out parameter to save space in PC -> Controller transmissions.
        /// </param>
        /// <param name="controllerNode">The controller node.</param>
        /// <remarks>
        /// The Memory_GetId can be used to get both homeId and the controllerNodeId in one command. Out parameters are utilized to conserve space sent between PC and controller.
        /// </remarks>
        public TXStatus ZWaveMemoryGetId(out int homeId, out byte controllerNode)
        {
            DataPacket res;
            DataPacket req = new DataPacket();

            TXStatus status = sessionLayer.RequestWithResponse(DataFrame.CommandType.CmdMemoryGetId, req, out res);
            if (status != TXStatus.CompleteOk)
                throw new ApplicationLayerException("CMD_MEMORY_GET_ID");

            byte[] payload = res.GetPayload();

            // The home id is big-endian in bytes 0–3, e.g. 01 02 03 04 gives 0x01020304. A top bit
            // set gives a negative int.
            homeId = (payload[0] << 24) | (payload[1] << 16) | (payload[2] << 8) | payload[3];
            controllerNode = payload[4];

            return status;
        }

        /// <summary>
        /// Sets internal memory offset address of controller.
        /// </summary>
        /// <param name="offset">Start address to store buffer</param>
        /// <param name="buffer">Buffer to be put on stream</param>
        /// <param name="length">The max buffer length is 66,
        /// greater lengths are limited to 66.
        /// </param>
        /// <example>ZWaveMemoryPutByte(0000,pb,4) results in [0x00][0x00][0x00][0x04][pb0][pb1][pb2][pb3].</example> 
        public void ZWaveMemoryPutBuffer(uint offset, byte[] buffer, uint length)
        {
            // The length is clamped to 66, and to the buffer; only that many bytes are sent.
            if (length > 66)
                length = 66;
            if (length > buffer.Length)
                length = (uint)buffer.Length;

            DataPacket[] res = new DataPacket[2];
            DataPacket req = new DataPacket();

            // The offset goes as two big-endian bytes, so bits above 16 are dropped. For example,
            // 0x1234 is sent as 12 34.
            req.AddPayload((byte)(offset >> 8));
            req.AddPayload((byte)(offset & 0xFF));
            req.AddPayload((byte)(length >> 8));
            req.AddPayload((byte)(length & 0xFF));
            req.AddPayload(new ArraySegment<byte>(buffer, 0, (int)length).ToArray());

            TXStatus status = sessionLayer.RequestWithMultipleResponses(DataFrame.CommandType.CmdMemoryPutBuffer, req, ref res, true);
            if (status != TXStatus.CompleteOk)
                throw new ApplicationLayerException("CMD_MEMORY_PUT_BUFFER");
        }
        /// <summary>
        /// Reads a portion of NVM.
        /// </summary>
        /// <param name="offset"> Offset to be used into NVM data.</param>
        /// <param name="len">Number of bytes to fetch from NVM 0..65.</param>
        /// <returns>A length where the first byte indicates the number of payload bytes that follows, 
        /// and then the content of the NVM.</returns>
        public byte[] ZWaveMemoryGetBuffer(uint offset, byte len)
        {

            DataPacket res;
            DataPacket req = new DataPacket();

            req.AddPayload((byte)(offset >> 8));
            req.AddPayload((byte)(offset & 0xFF));
            req.AddPayload(len);

            TXStatus status = sessionLayer.RequestWithResponse(DataFrame.CommandType.CmdMemoryGetBuffer, req, out res);
            if (status != TXStatus.CompleteOk)
                throw new ApplicationLayerException("CMD_MEMORY_GET_BUFFER");

            return res.GetPayload();
        }

        /// <summary>
        /// Reads one byte from NVM.
        /// Gets the byte at the indexed offset.
        /// </summary>
        /// <param name="offset">This is data offset into the NVM.</param>
        public byte ZWaveMemoryGetByte(uint offset)
        {
            DataPacket res;
            DataPacket req = new DataPacket();

            req.AddPayload((byte)(offset >> 8));
            req.AddPayload((byte)(offset & 0xFF));

            TXStatus status = sessionLayer.RequestWithResponse(DataFrame.CommandType.CmdMemoryGetByte, req, out res);
            if (status != TXStatus.CompleteOk)
                throw new ApplicationLayerException("CMD_MEMORY_GET_BYTE");

            return res.GetPayload()[0];
        }

	    /// <summary>
	    /// Writes one byte to NVM.
	    /// Sets the byte at the indexed offset.
	    /// </summary>
        /// <param name="offset">This is data offset into the NVM for the byte to write</param>
	    /// <param name="value">The byte value to write to offset content in the NVM</param>
        /// <example>ZWaveMemoryPutByte(23,23) sets content of offset 23 to 0x17</example> 
	    public TXStatus ZWaveMemoryPutByte(uint offset, byte value)
        {
            DataPacket res;
            DataPacket req = new DataPacket();

            req.AddPayload((byte)(offset >> 8));
            req.AddPayload((byte)(offset & 0xFF));
            req.AddPayload(value);

            TXStatus status = sessionLayer.RequestWithResponse(DataFrame.CommandType.CmdMemoryPutByte, req, out res);
            return status;
        }

        /// <summary>
        /// Writes NVM long byte data
        /// </summary>
        /// <param name="offset">This is data offset into the NVM for the byte to write</param>
        /// <param name="value">The byte value to write to offset content in the NVM</param>
        public TXStatus NVM_ext_write_long_byte(ushort offset, byte value)
        {
            DataPacket res;
            DataPacket req = new DataPacket();

            // Shifting a ushort by 16 always gives 0, so the high address byte is always zero.
            req.AddPayload((byte)(offset >> 16));
            req.AddPayload((byte)(offset >> 8));
            req.AddPayload((byte)(offset & 0xFF));
            req.AddPayload(value);

            TXStatus status = sessionLayer.RequestWithResponse(DataFrame.CommandType.CmdZWaveNVM_ext_write_long_byte, req, out res);
            return status;
        }

        /// <summary>
        /// Reads NVM long byte data
        /// </summary>
        /// <param name="offset">This is data offset into the NVM for the byte to read</param>
        public byte NVM_ext_read_long_byte(ushort offset)
        {
            DataPacket res;
            DataPacket req = new DataPacket();

            req.AddPayload((byte)(offset >> 16));
            req.AddPayload((byte)(offset >> 8));
            req.AddPayload((byte)(offset & 0xFF));

            TXStatus status = sessionLayer.RequestWithResponse(DataFrame.CommandType.CmdZWaveNVM_ext_read_long_byte, req, out res);
            if (status != TXStatus.CompleteOk)
                throw new ApplicationLayerException("CmdZWaveNVM_ext_read_long_byte");

            return res.GetPayload()[0];
        }

        /// <summary>
        /// Reads NVM long buffer data
        /// </summary>
        /// <param name="offset">This is data offset into the NVM for the byte to read</param>
        /// <param name="length">Number of bytes to read.</param>
        public byte[] NVM_ext_read_long_buffer(ushort offset, ushort length)
        {
            DataPacket res;
            DataPacket req = new DataPacket();

            req.AddPayload((byte)(offset >> 16));
            req.AddPayload((byte)(offset >> 8));
            req.AddPayload((byte)(offset & 0xFF));
            req.AddPayload((byte)(length >> 8));
            req.AddPayload((byte)(length & 0xFF));

            TXStatus status = sessionLayer.RequestWithResponse(DataFrame.CommandType.CmdZWaveNVM_ext_read_long_buffer, req, out res);
            if (status != TXStatus.CompleteOk)
                throw new ApplicationLayerException("CmdZWaveNVM_ext_read_long_byte");

            return res.GetPayload();
        }

        /// <summary>
        /// Writes NVM long byte data
        /// </summary>
        /// <param name="offset">This is data offset into the NVM for the byte to write</param>
        /// <param name="buffer">Buffer to be put on stream</param>
        /// <param name="length">Length of Buffer</param>
        public void NVM_ext_write_long_buffer(ushort offset, byte[] buffer, ushort length)
        {
            if (length > 66)
                length = 66;

            DataPacket res;
            DataPacket req = new DataPacket();

            req.AddPayload((byte)(offset >> 16));
            req.AddPayload((byte)(offset >> 8));
            req.AddPayload((byte)(offset & 0xFF));
            req.AddPayload((byte)(length >> 8));
            req.AddPayload((byte)(length & 0xFF));
            req.AddPayload(buffer);

            TXStatus status = sessionLayer.RequestWithResponse(DataFrame.CommandType.CmdZWaveNVM_ext_write_long_buffer, req, out res);
            if (status != TXStatus.CompleteOk)
                throw new ApplicationLayerException("CmdZWaveNVM_ext_write_long_buffer");
        }

        /// <summary>
        /// This function optimizes the RF settings 
        /// </summary>
        public byte Set_Config_Enable(bool en)
        {
            DataPacket res;
            DataPacket req = new DataPacket();

            // Set_Config frames are parameter id, value length, value. The same ids appear in
            // Read_Config_All.
            req.AddPayload((byte)0xFC);
            req.AddPayload((byte)0x01);
            req.AddPayload(System.Convert.ToByte(en));

            TXStatus status = sessionLayer.RequestWithResponse(DataFrame.CommandType.CmdZWaveSet_Config, req, out res);
            if (status != TXStatus.CompleteOk)
                throw new ApplicationLayerException("CmdSet_Config_Enable");

            return res.GetPayload()[0];
        }


        /// <summary>
        /// This function sets the Led functionality on or off.
        /// </summary>
        public byte Set_Config_LedOnOff(bool en)
        {
            DataPacket res;
            DataPacket req = new DataPacket();

            req.AddPayload((byte)0x51);
            req.AddPayload((byte)0x01);
            req.AddPayload(System.Convert.ToByte(en));

            TXStatus status = sessionLayer.RequestWithResponse(DataFrame.CommandType.CmdZWaveSet_Config, req, out res);
            if (status != TXStatus.CompleteOk)
                throw new ApplicationLayerException("CmdSet_Config_LedOnOff");

            return res.GetPayload()[0];
        }


        /// <summary>
        /// This function sets the RF power level.
        /// </summary>
        public byte Set_Config_PowerLevel(byte level)
        {
            DataPacket res;
            DataPacket req = new DataPacket();

            req.AddPayload((byte)0xDC);
            req.AddPayload((byte)0x01);
            req.AddPayload(level);

            TXStatus status = sessionLayer.RequestWithResponse(DataFrame.CommandType.CmdZWaveSet_Config, req, out res);
            if (status != TXStatus.CompleteOk)
                throw new ApplicationLayerException("CmdSet_Config_PowerLevel");

            return res.GetPayload()[0];
        }

        /// <summary>
        /// This function sets the controller to default AppFrame settings.
        /// </summary>
        public byte Set_Config_Default()
        {
            DataPacket res;
            DataPacket req = new DataPacket();

            req.AddPayload((byte)0xFF);
            req.AddPayload((byte)0x81);
            req.AddPayload((byte)0x00);

            TXStatus status = sessionLayer.RequestWithResponse(DataFrame.CommandType.CmdZWaveSet_Config, req, out res);
            if (status != TXStatus.CompleteOk)
                throw new ApplicationLayerException("CmdSet_Config_Default");

            return res.GetPayload()[0];
        }

        /// <summary>
        /// This function sets the controller security network key.
        /// </summary>
        public byte Set_Config_SecurityKey(byte[] NetKey)
        {
            DataPacket res;
            DataPacket req = new DataPacket();

            req.AddPayload((byte)0xF3);
            req.AddPayload((byte)0x10);
            req.AddPayload(NetKey);

            TXStatus status = sessionLayer.RequestWithResponse(DataFrame.CommandType.CmdZWaveSet_Config, req, out res);
            if (status != TXStatus.CompleteOk)
                throw new ApplicationLayerException("CmdZWaveNVM_ext_write_long_buffer");

            return res.GetPayload()[0];
        }

        /// <summary>
        /// Reads the NVM manufacture data.
        /// </summary>
        public byte[] Get_NVM_Manufacture()
        {
            DataPacket res;
            DataPacket req = new DataPacket();

            TXStatus status = sessionLayer.RequestWithResponse(DataFrame.CommandType.CmdZWaveNVM_GetManufacture, req, out res);
            if (status != TXStatus.CompleteOk)
                throw new ApplicationLayerException("CmdZWaveNVM_ext_read_long_byte");

            return res.GetPayload();
        }

        /// <summary>
        /// Reads configuration parameters
        /// </summary>
        public byte[] Read_Config_All()
        {
            DataPacket res;
            DataPacket req = new DataPacket();

            //RF Power level
            req.AddPayload((byte)0xDC);
            //Network key (AES key)
            req.AddPayload((byte)0xF2);
            //HOST ID(Enhanced security)
            req.AddPayload((byte)0xF3);
            //Led on/off
            req.AddPayload((byte)0x51);
            //RF Enable
            req.AddPayload((byte)0xFC);

            TXStatus status = sessionLayer.RequestWithResponse(DataFrame.CommandType.CmdZWaveGet_Config, req, out res);
            if (status != TXStatus.CompleteOk)
                throw new ApplicationLayerException("CmdRead_Config_All");

            return res.GetPayload();
        }

		/// <summary>
        /// Set the Z-Wave chip back to default.
        /// </summary>
        public void ZWaveSetDefault()
        {
            DataPacket res;
            DataPacket req = new DataPacket();
            TXStatus status = sessionLayer.RequestWithResponse(DataFrame.CommandType.CmdZWaveSetDefault, req, out res, true);

            if (status != TXStatus.CompleteOk)
                throw new ApplicationLayerException("CMD_ZWaveSET_DEFAULT");

            //The library should be in sync, so we should be able to 
            //reenumerate nodes with full node information.
            EnumerateNodes();
        }

        /// <summary>
        /// Set the internal Z-Wave Off Power Down mode.
        /// </summary>
        /// <param name="mode">RF mode to be entered</param>
        public void ZWaveSetRFReceiveMode(byte mode)
        {
            DataPacket req = new DataPacket();
            req.AddPayload(mode);
            bool status = sessionLayer.RequestWithNoResponse(DataFrame.CommandType.CmdZWaveSetRFReceiveMode, req);
            if (status != true)
                throw new ApplicationLayerException("CMD_ZWaveSET_RF_RECEIVE_MODE");
        }

        /// <summary>
        /// Sets the RF Output Power used for Zwave TX. 
        /// </summary>
        /// <param name="powerLevel">  
        /// 00 = normalPower 
        /// 01 = minus1dBm 
        /// 02 = minus2dBM
        /// 03 = minus3dBM 
        /// 04 = minus4dBm
        /// 05 = minus5dBm
        /// 06 = minus6dBm
        /// 07 = minus7dBm
        /// 08 = minus8dBm 
        /// 09 = minus9dBm
        ///</param>
        /// <returns>the current RF Output Power used for Zwave TX</returns>
        public byte ZWaveRFPowerLevelSet(byte powerLevel)
        {
            DataPacket res;
            DataPacket req = new DataPacket();
            req.AddPayload(powerLevel);

            TXStatus status = sessionLayer.RequestWithResponse(DataFrame.CommandType.CmdZWaveRFPowerLevelSet, req, out res);
            if (status != TXStatus.CompleteOk)
            {
                throw new ApplicationLayerException("CMD_ZWaveRF_POWER_LEVEL_SET");
            }
            return res.GetPayload()[0];
        }

        /// <summary>
        /// The idle mode after reset is to operate the Z-Wave RF in Listing mode. It is possible to run the RF
        /// in power-down mode. <para/>
        /// This function can lock the Z-Wave RF in listing mode preventing entering power-down mode. To
        /// lock the route special parameter(s) must be enabled with ZWaveSetRFReceiveMode() before transition
        ///to power-down mode.
        ///If the power-down mode is not prepared the controller will exit power-down mode ref. explanation.
        ///The normal API host requires no inbound throughput and can therefore go into power-down mode. <para/>
        /// It is possible to lock routes only for a special application definable Node ID – in this case other Z-Wave Node
        /// ID requests are ignored when sent to the Node ID controller. <para/>
        /// If found "Node ID exclude" will still respond to requests and if found "Node ID present" will repeat any
        /// request explorer frame. <para/>
        /// The request from the "Route locked" Node ID controller is powered up and will respond to all frames
        /// with matching Home ID – the special parameter(s) will only affect the respond to other controller Node ID request.<para/>
        /// Please observe that using the "Lock Route Response” mechanism does not ensure that a Z-Wave 
        /// node/controller receive the locked Node ID, which would have been part of the first defined mechanism in stand alone systems. <para/>
        /// Using this functionality in a NIF systems requires custom software – Z-Wave provides examples on how to build these applications
        /// just as the standard Z-Wave application software is open for custom applications.
        /// </summary>
        /// <param name="nodeId">Z-Wave Node that we should respond to -> all other nodes are ignored.
        /// 0 for all nodes</param>
        public void ZWaveLockRoutes(byte nodeId)
        {
            DataPacket req = new DataPacket();
            req.AddPayload(nodeId);

            bool status = sessionLayer.RequestWithNoResponse(DataFrame.CommandType.CmdLockRouteResponse, req);
            if (status != true)
                throw new ApplicationLayerException("CMD_LOCK_ROUTE_RESPONSE");
        }

        /// <summary>
        /// Instructs the Primary Controller about terminating a replication process.
        /// Issuing this command when not in replication mode disables further reception of replication requests. 
        /// </summary>
        public void ZWaveReplicationReceiveComplete()
        {
            DataPacket req = new DataPacket();

            bool status = sessionLayer.RequestWithNoResponse(DataFrame.CommandType.CmdZWaveReplicationCommandComplete, req);
            if (status != true)
                throw new ApplicationLayerException("CMD_ZWaveREPLICATION_COMMAND_COMPLETE");
        }

        /// <summary>
        /// This function returns the PC controllers view of the SUC ID
        /// </summary>
        /// <returns>Current SUC node ID</returns>
        public byte ZWaveGetSucNodeId()
        {
            DataPacket res;
            DataPacket req = new DataPacket();
            TXStatus status = sessionLayer.RequestWithResponse(DataFrame.CommandType.CmdZWaveGetSucNodeId, req, out res);
            if (status != TXStatus.CompleteOk)
                throw new ApplicationLayerException("CMD_ZWaveGET_SUC_NODE_ID");

            return res.GetPayload()[0];
        }

		/// <summary>
        /// Add a Z-Wave node to the Z-Wave network.
        /// </summary>
        /// <param name="mode">SmartStart, NodeAny, NodeControll, NodeSlave, NodeExistingNetwork, NodeStop or NodeStopFailed</param>
        /// <returns>AddNodeStatus that can be: ADDING_REMOVING_CONTROLLER Learn Mode started</returns>
        public NodeStatus ZWaveAddNodeToNetwork(Mode mode)
        {
            DataPacket res;
            DataPacket req = new DataPacket();

            req.AddPayload((byte)mode);

            TXStatus status = sessionLayer.RequestWithResponse(DataFrame.CommandType.CmdZWaveAddNodeToNetwork, req, out res, true);
            if (status != TXStatus.CompleteOk)
                throw new ApplicationLayerException("CMD_ZWaveADD_NODE_TO_NETWORK:" + mode);

            return (NodeStatus)res.GetPayload()[0];
        }

        /// <summary>
        /// Stop Add/Remove Node Mode.
        /// 
        /// Signals the API in the controller to abort learning.
        /// Use ZWaveAddNodeToNetwork(false) after this.
        /// </summary>
        public void ZWaveStopLearnMode()
        {
            DataPacket req = new DataPacket();
            // The stop mode for add-node, with no response expected.
            req.AddPayload((byte)Mode.NodeStop);
            bool status = sessionLayer.RequestWithNoResponse(DataFrame.CommandType.CmdZWaveAddNodeToNetwork, req);
            if (status != true)
                throw new ApplicationLayerException("CMD_ZWaveADD_NODE_TO_NETWORK");
        }

        /// <summary>
        /// Sets the nodeId of the primary controller for the Z-Wave network.
        /// 
        /// Used to demote the primary controller. The former primary controller will
        /// then receive the role as inclusion controller.
        /// </summary>
        /// <param name="mode">ControllerChangeMode to use during start of learn mode.</param>
        /// <returns>NodeStatus that can be: ADDING_REMOVING_CONTROLLER Learn Mode started</returns>
        public NodeStatus ZWaveControllerChange(ControllerChangeMode mode)
        {
            DataPacket res;
            DataPacket req = new DataPacket();

            req.AddPayload((byte)mode);

            TXStatus status = sessionLayer.RequestWithResponse(DataFrame.CommandType.CmdZWaveControllerChange, req, out res, true);

            if (status != TXStatus.CompleteOk)
                throw new ApplicationLayerException("CMD_ZWaveCONTROLLER_CHANGE");

            NodeStatus nodeStatus = (NodeStatus)res.GetPayload()[0];

            return nodeStatus;
        }

        /// <summary>
        /// Promote controller to primary.
        /// </summary>
        /// <param name="mode">CreateNewPrimaryControllerMode to use during start of learn mode.</param>
        /// <returns>NodeStatus that can be: ADDING_REMOVING_CONTROLLER Learn Mode started</returns>
        public NodeStatus ZWaveCreateNewPrimaryCtrl(CreateNewPrimaryControllerMode mode)
        {
            DataPacket res;
            DataPacket req = new DataPacket();

            req.AddPayload((byte)mode);

            TXStatus status = sessionLayer.RequestWithResponse(DataFrame.CommandType.CmdZWaveCreateNewPrimary, req, out res, true);

            if (status != TXStatus.CompleteOk)
                throw new ApplicationLayerException("CMD_ZWaveCREATE_NEW_PRIMARY");

            NodeStatus nodeStatus = (NodeStatus)res.GetPayload()[0];

            return nodeStatus;
        }

		/// <summary>
        /// Enables learnMode.
        /// </summary>
        /// <param name="learnMode">The mode. If this bool is set to true the LearnNode is activated.</param>
        /// <returns>A ReturnValue</returns>
        public bool ZWaveSetLearnMode(bool learnMode)
        {
            DataPacket req = new DataPacket();

            req.AddPayload(System.Convert.ToByte(learnMode));

            bool status = sessionLayer.RequestWithNoResponse(DataFrame.CommandType.CmdZWaveSetLearnMode, req);
            if (status != true)
                throw new ApplicationLayerException("CMD_ZWaveSET_LEARN_MODE");

            return status;
        }

        /// <summary>
        /// Set the Z-Wave module node information for inclusion
        /// </summary>
        /// <param name="listening">Listening node = TRUE, not listening = FALSE</param>
        /// <param name="generic">Generic value</param>
        /// <param name="specific">Service specific value</param>
        /// <param name="nodeParameter">List of Z-Wave command classes</param>
        public void ZWaveSetNodeInformation
            (
            byte listening,
            byte generic,
            byte specific,
            byte[] nodeParameter
            )
        {
            if (nodeParameter == null)
            {
                throw new ArgumentNullException("nodeParm");
            }

            DataPacket req = new DataPacket();

            req.AddPayload(listening);
            req.AddPayload(generic);
            req.AddPayload(specific);
            req.AddPayload((byte)(nodeParameter.Length));
            req.AddPayload(nodeParameter);

            bool status = sessionLayer.RequestWithNoResponse(DataFrame.CommandType.CmdSerialApiApplNodeInformation, req);
            if (status != true)
                throw new ApplicationLayerException("CMD_SERIAL_API_APPL_NODE_INFORMATION");
        }

        /// <summary>
        /// Send the node information broadcast frame node.
        /// 
        /// Uses ZWaveSendData to broadcast the node information with the application command classes.
        /// </summary>
        /// <param name="destination">The Node id which should recieve the info. This should be 0xFF (all).</param>
        /// <param name="txOptions">This is transmit options. Should normally be ACK or AUTO_ROUTE.</param>
        /// <returns>Returns true if successfull.</returns>
        public TXStatus ZWaveSendNodeInformation(byte destination, TXOption txOptions)
        {
            DataPacket res;
            DataPacket req = new DataPacket();

            req.AddPayload(destination);
            req.AddPayload((byte)txOptions);

            TXStatus status = sessionLayer.RequestWithResponse(DataFrame.CommandType.CmdZWaveSendNodeInformation, req, out res, true);
            // The callback's transmit status once the exchange succeeded, else the session's.
            if (status == TXStatus.CompleteOk)
            {
                return (TXStatus)res.GetPayload()[0];
            }
            return status;
        }

		/// <summary>
        /// Asks for unknown node from the Z-Wave module.
        /// </summary>
        /// <param name="nodeId">The Z-Wave node id.</param>
        /// <returns>A Node.</returns>
        public Node ZWaveGetNodeProtocolInfo(byte nodeId)
        {
            return ZWaveGetNodeProtocolInfo(nodeId, false);
        }

        /// <summary>
        /// Asks for unknown node from the Z-Wave module.
        /// </summary>
        /// <param name="nodeId">The Z-Wave node id.</param>
        /// <param name="checkIfVirtual">Should include check if node is virtual</param>
        /// <returns>A Node.</returns>
        public Node ZWaveGetNodeProtocolInfo(byte nodeId, bool checkIfVirtual)
        {
            DataPacket res;
            DataPacket req = new DataPacket();

            req.AddPayload(nodeId);
            TXStatus stat = sessionLayer.RequestWithResponse(DataFrame.CommandType.CmdZWaveGetNodeProtocolInfo, req, out res);

            // One retry is made before failing, and the same request packet is reused.
            if (stat != TXStatus.CompleteOk)
            {
                // Retry once
                stat = sessionLayer.RequestWithResponse(DataFrame.CommandType.CmdZWaveGetNodeProtocolInfo, req, out res);
                if (stat != TXStatus.CompleteOk)
                {
                    throw new ApplicationLayerException("CMD_ZWaveGET_NODE_PROTOCOL_INFO");
                }
            }

            byte[] nodeProtocolInfo = res.GetPayload();
            bool isVirtual = false;
            if (checkIfVirtual)
            {
                isVirtual = ZWaveIsVirtualNode(nodeId);
            }
            // Reply bytes 0–5 go to the six Node fields in order. Command classes are left null.
            return new Node(nodeId, nodeProtocolInfo[0], nodeProtocolInfo[1], 
                nodeProtocolInfo[2], nodeProtocolInfo[3], 
                nodeProtocolInfo[4], nodeProtocolInfo[5],
                null, isVirtual);
        }

        /// <summary>
        /// Remove a failed Z-Wave node from Node List.
        /// 
        /// This will remove the failed node (nodeId) from the controllers routing table, The node will be removed permanently no matter what the actual state of the node. Use ZWaveIsFailedNode prior to this function to check that a node really has been removed for the network. 
        /// </summary>
        /// <param name="nodeId">The Node ID
        /// 0x01-0xE8 - Z-Wave Node ID</param>
        public DataPacket[] ZWaveRemoveFailedNodeId(byte nodeId)
        {
            DataPacket[] res = new DataPacket[2];
            DataPacket req = new DataPacket();

            req.AddPayload(nodeId);

            TXStatus status = sessionLayer.RequestWithVariableReturnsAndResponses(DataFrame.CommandType.CmdZWaveRemoveFailedNodeId, req, ref res, new byte[] { 0x01, 0x02, 0x04, 0x05, 0x08, 0x10 }, true, TIMEOUT);
            // A break value ends the exchange with CompleteFail; no answer, or a stale one, fails.
            if (status == TXStatus.NoAcknowledge || status == TXStatus.ResMissing)
                throw new ApplicationLayerException("CMD_ZWaveREMOVE_FAILED_NODE_ID");

            // res[0] byte 0 of zero means the removal started. Callback byte 1 then drops the node
            // from the cache.
            if (res[0].GetPayload()[0] == 0)
            {
                try
                {
                    if (res[1].GetPayload()[0] == 1)
                        if (nodeTable.contains(nodeId)) nodeTable.remove(nodeId);
                }
                catch (NullReferenceException)
                {
                    return res;
                }
            }
            return res;
        }

		/// <summary>
        /// 
        /// </summary>
        /// <param name="nodeId">Z-Wave Node ID - range 0x01-0xE8</param>
        /// <returns>bool* true - Node have failed false - Node is responding</returns>
        public bool ZWaveIsFailedNode(byte nodeId)
        {
            DataPacket res;
            DataPacket req = new DataPacket();

            req.AddPayload(nodeId);

            TXStatus status = sessionLayer.RequestWithResponse(DataFrame.CommandType.CmdZWaveIsFailedNode, req, out res);
            if (status != TXStatus.CompleteOk)
                throw new ApplicationLayerException("CMD_ZWaveIS_FAILED_NODE");

            return Convert.ToBoolean(res.GetPayload()[0]);
        }

        /// <summary>
        /// Replaces a failed node identified by nodeId
        /// </summary>
        /// <param name="nodeId">Z-Wave node id</param>
        /// <returns>true if node was succesfully replaced</returns>
        /// <example>
        /// To call ZWaveReplaceFailedNode, you first need to use ZWaveIsFailedNode (and receive a true result)
        /// and then ZWaveRemoveFailedNodeId (just to be save).
        /// 
        /// The <see cref="NodeFailedEvent"/> will be sent depending on the result.
        /// On success, you have to add the node again and go through the node discovery process.
        /// 
        /// Note that the "Replace Failed Node" functionality is just what the name says, so it
        /// should be the replacement device that is set into learn mode.
        /// </example>
        public bool ZWaveReplaceFailedNode(byte nodeId)
        {
            DataPacket req = new DataPacket();
            req.AddPayload(nodeId);
            bool status = sessionLayer.RequestWithNoResponse(DataFrame.CommandType.CmdZWaveReplaceFailedNode, req);
            if (status != true)
                throw new ApplicationLayerException("CMD_ZWaveReplaceFailedNode");

            return status;
        }

        /// <summary>
        /// Sets the clock.
        /// </summary>
        /// <param name="time">See <see cref="Time"/></param>
        public void ClockSet(Time time)
        {
            if (time == null)
            {
                throw new ArgumentNullException("time");
            }

            DataPacket res;
            DataPacket req = new DataPacket();

            req.AddPayload(time.weekday);
            req.AddPayload(time.hour);
            req.AddPayload(time.minute);

            TXStatus status = sessionLayer.RequestWithResponse(DataFrame.CommandType.CmdClockSet, req, out res);
            if(status != TXStatus.CompleteOk)
                throw new ApplicationLayerException("CMD_CLOCK_SET");
        }

        /// <summary>
        /// Gets the clock time.
        /// </summary>
        /// <returns></returns>
        public Time ClockGet()
        {
            DataPacket res;
            DataPacket req = new DataPacket();

            TXStatus status = sessionLayer.RequestWithResponse(DataFrame.CommandType.CmdClockGet, req, out res);
            if(status != TXStatus.CompleteOk)
                throw new ApplicationLayerException("CMD_CLOCK_GET");

            byte[] payload = res.GetPayload();
            return new Time(payload[0], payload[1], payload[2]);
        }

        /// <summary>
        /// Compares the stored clock with <paramref name="time"/>.
        /// </summary>
        /// <remarks>
        /// Note that this only compares minute, hour and weekday of the clocks.
        /// </remarks>
        /// <param name="time"></param>
        /// <returns></returns>
        public bool ClockCompare(Time time)
        {
            if (time == null)
            {
                throw new ArgumentNullException("time");
            }

            DataPacket res;
            DataPacket req = new DataPacket();

            req.AddPayload(time.weekday);
            req.AddPayload(time.hour);
            req.AddPayload(time.minute);

            TXStatus status= sessionLayer.RequestWithResponse(DataFrame.CommandType.CmdClockCompare, req, out res);
            if (status != TXStatus.CompleteOk)
                throw new ApplicationLayerException("CMD_CLOCK_CMP");

            byte[] payload = res.GetPayload();
            return Convert.ToBoolean(payload[0]);
        }

        public ChipType ChipType()
        {
            return (ChipType)chipType;
        }

        public byte ChipRev()
        {
            return chipRev;
        }

        public byte SerialApiVersion()
        {
            return serialAPIver;
        }

        /// <summary>
        /// Store the home id and the node id to the internal flash of the Z-Wave chip.
        /// </summary>
        /// <param name="homeId"></param>
        /// <param name="nodeId"></param>
        public bool ZWaveStoreHomeId(int homeId, byte nodeId)
        {
            DataPacket req = new DataPacket();
            // Home id most significant byte first, as ZWaveMemoryGetId reads it, then the node id.
            req.AddPayload(new byte[] { (byte)(homeId >> 24), (byte)(homeId >> 16), (byte)(homeId >> 8), (byte)homeId, nodeId });
            bool status = sessionLayer.RequestWithNoResponse(DataFrame.CommandType.CmdStoreHomeId, req);

            return status;
        }

        /// <summary>
        /// Store node information in slave node's PRAM.
        /// 
        /// Sets the node information for another node.
        /// 
        /// Used for legacy inclusion/exclusion - may be necessary when adding to networks running
        /// an API older than 4.53.
        /// </summary>
        /// <param name="nodeId">The node which will receive the information.</param>
        /// <param name="nodeInfo">The actual node information.</param>
        /// <returns>True if a request was set.</returns>
        public TXStatus ZWaveStoreNodeInfo(byte nodeId, Node nodeInfo)
        {
            if (nodeInfo == null)
            {
                throw new ArgumentNullException("nodeInfo");
            }

            DataPacket[] res = new DataPacket[2];
            DataPacket req = new DataPacket();

            req.AddPayload(nodeId);
            req.AddPayload(nodeInfo.Capability);
            req.AddPayload(nodeInfo.Security);
            req.AddPayload(nodeInfo.Reserved);
            req.AddPayload(nodeInfo.Basic);
            req.AddPayload(nodeInfo.Generic);
            req.AddPayload(nodeInfo.Specific);

            TXStatus status = sessionLayer.RequestWithMultipleResponses(DataFrame.CommandType.CmdStoreNodeInfo, req, ref res);
            if (status == TXStatus.CompleteOk)
            {
                return (TXStatus)res[1].GetPayload()[0];
            }
            return status;
        }

		/// <summary>
        /// Send the node information for a slave node using the source node id.
        /// Slave sleeping/node-type etc. is indicated by APPLICATION_SLAVE_COMMAND_HANDLER_BRIDGE
        /// </summary>
        /// <param name="sourceId">The nodeId of the Virtual Slave node transmitting the Node Information.</param>
        /// <param name="destinationId">The nodeId of the node who should receive the Node Information</param>
        /// <param name="txOptions">Transmit Options</param>
        /// <returns>
        /// Result for transmission to 0xFC Slave and 0xFD Controller dependent on Virtual Slave Learn Mode and destination node id
        /// </returns>
        public TXStatus ZWaveSendSlaveNodeInformation(byte sourceId, byte destinationId, TXOption txOptions)
        {
            return ZWaveSendSlaveNodeInformation(sourceId, destinationId, txOptions, DEFAULT_TIMEOUT);
        }

        /// <summary>
        /// Used by a bridge controller to send data between a Slave and Inclusion Controller.
        /// </summary>
        /// <param name="sourceId">The source id transmitting the data. Should only be =0xFC or =0xFD</param>
        /// <param name="destinationId">Destination of the data. If 0xFC it goes to Slave else if 0xFD it goes to Controller depending of source id. Other values are meaningless.</param>
        /// <param name="data">The number of bytes cannot exceed 54 bytes.</param>
        /// <param name="txOptions">Transmit Options</param>
        /// <returns>
        /// Result for transmission to 0xFC Slave and 0xFD Controller dependent on Virtual Slave Learn Mode and destination node id
        /// 
        /// If the send data operation failed due to the Direction of lack of frames in the transmit queue the command returns :
        /// TRANSMIT_COMPLETE_NO_ACK.
        /// </returns>
        public TXStatus ZWaveSendSlaveData(byte sourceId, byte destinationId, byte[] data, TXOption txOptions)
        {
            return ZWaveSendSlaveData(sourceId, destinationId, data, txOptions, TIMEOUT);
        }

        /// <summary>
        /// Used by a bridge controller to send data between a Slave and Inclusion Controller.
        /// </summary>
        /// <param name="sourceId">The source id transmitting the data. Should only be =0xFC or =0xFD</param>
        /// <param name="destinationId">Destination of the data. If 0xFC it goes to Slave else if 0xFD it goes to Controller depending of source id. Other values are meaningless.</param>
        /// <param name="data">The number of bytes cannot exceed 54 bytes.</param>
        /// <param name="txOptions">Transmit Options</param>
        /// <param name="timeout">Timeout for controller/slave to call us back.</param>
        /// <returns>
        /// Result for transmission to 0xFC Slave and 0xFD Controller dependent on Virtual Slave Learn Mode and destination node id
        /// 
        /// If the send data operation failed due to the Direction of lack of frames in the transmit queue the command returns :
        /// TRANSMIT_COMPLETE_NO_ACK.
        /// </returns>
        public TXStatus ZWaveSendSlaveData(byte sourceId, byte destinationId, byte[] data, TXOption txOptions, int timeout)
        {
            if (data == null)
            {
                throw new ArgumentNullException("data");
            }

            TXStatus status;
            // On a non-bridge library nothing is sent and CompleteFail is returned.
            if (libraryType.lib == Library.ControllerBridgeLib)
            {
                DataPacket[] res = new DataPacket[2];
                DataPacket req = new DataPacket();

                req.AddPayload(sourceId);
                req.AddPayload(destinationId);
                req.AddPayload((byte)data.Length);
                req.AddPayload(data);
                req.AddPayload((byte)txOptions);

                status = sessionLayer.RequestWithMultipleResponses(DataFrame.CommandType.CmdZWaveSendSlaveData, req, ref res, true, timeout);
                if (status == TXStatus.CompleteOk)
                {
                    return (TXStatus)res[1].GetPayload()[0];
                }
            }
            else
                status = TXStatus.CompleteFail;
            return status;
        }

        /// <summary>
        /// Used by a bridge controller to send a node information frame between a Slave and Inclusion 
        /// Controller.
        /// </summary>
        /// <param name="sourceId">The source id transmitting the data. Should only be =0xFC or =0xFD</param>
        /// <param name="destinationId">Destination of the data. If 0xFC it goes to Slave else if 0xFD it goes to Controller depending of source id. Other values are meaningless.</param>
        /// <param name="txOptions">Transmit Options</param>
        /// <param name="timeout">Timeout for controller/slave to call us back.</param>
        /// <returns>
        /// Result for transmission to 0xFC Slave and 0xFD Controller dependent on Virtual Slave Learn Mode and destination node id
        /// 
        /// If the send data operation failed due to the Direction of lack of frames in the transmit queue the command returns :
        /// TRANSMIT_COMPLETE_NO_ACK.
        /// </returns>
        public TXStatus ZWaveSendSlaveNodeInformation(byte sourceId, byte destinationId, TXOption txOptions, int timeout)
        {
            TXStatus status;
            if (libraryType.lib == Library.ControllerBridgeLib)
            {
                DataPacket[] res = new DataPacket[2];
                DataPacket req = new DataPacket();

                req.AddPayload(sourceId);
                req.AddPayload(destinationId);
                req.AddPayload((byte)txOptions);

                status = sessionLayer.RequestWithMultipleResponses(DataFrame.CommandType.CmdZWaveSendSlaveNodeInfo, req, ref res, true, timeout);
                if (status == TXStatus.CompleteOk)
                {
                    return (TXStatus)res[1].GetPayload()[0];
                }
            }
            else
                status = TXStatus.CompleteFail;
            return status;
        }

        /// <summary>
        /// Used by a Virtual Slave node, both directions is done with the same function.
        /// If a Command Class frame inside a single cast frame destination bit fields the
        /// node to be a Virtual Slave.
        /// 
        /// When direction (node) is 0 then it states that the frame is to be sent TO 
        /// the Inclusion Controller. When direction is 0xFC it states that the frame 
        /// is destined TO the slave and is to be forwarded using the Node Information 
        /// frame.
        /// 
        /// As a virtual slave cannot exclude other nodes, the RemoveNode status when 
        /// direction is 0xFC, means that another primary controller has excluded the 
        /// bridge controller from the virtual network.
        /// 
        /// The learn-mode must be enabled and disabled on the bridge controller 
        /// application level, by sending a Single Cast frame with name 
        /// COMMAND_CLASS_NO_OPERATION with "destination bit" field set. This 
        /// ensures that a primary controller will report this device as a sub 
        /// controller (secondary controller).
        /// </summary>
        /// <param name="nodeId"></param>
        /// <param name="mode"></param>
        public bool ZWaveSetSlaveLearnMode(byte node, byte mode)
        {
            if (libraryType.lib == Library.ControllerBridgeLib)
            {
                DataPacket res;
                DataPacket req = new DataPacket();

                req.AddPayload(node);
                req.AddPayload(mode);

                TXStatus status = sessionLayer.RequestWithResponse(DataFrame.CommandType.CmdZWaveSetSlaveLearnMode, req, out res, true);
                if (status == TXStatus.CompleteOk)
                {
                    return (res.GetPayload()[0] != 0);
                }
            }
            return false;
        }
        /// <summary>
        /// 
        /// </summary>
        /// <param name="nodeId">The node the information is meant for.</param>
        /// <param name="listening"></param>
        /// <param name="generic"></param>
        /// <param name="specific"></param>
        /// <param name="nodeParameter"></param>
        public void ZWaveSetSlaveNodeInformation(byte nodeId, byte listening, byte generic, byte specific, byte[] nodeParameter)
        {
            if (nodeParameter == null)
            {
                throw new ArgumentNullException("nodeParameter");
            }

            if (libraryType.lib == Library.ControllerBridgeLib)
            {
                DataPacket req = new DataPacket();

                req.AddPayload(nodeId);
                req.AddPayload(listening);
                req.AddPayload(generic);
                req.AddPayload(specific);
                req.AddPayload((byte)(nodeParameter.Length));
                req.AddPayload(nodeParameter);

                bool status = sessionLayer.RequestWithNoResponse(DataFrame.CommandType.CmdSerialApiSlaveNodeInfo, req);
                if (status != true)
                    throw new ApplicationLayerException("CMD_SERIAL_API_APPL_SLAVE_NODE_INFO");
            }
        }

		/// <summary>
        /// Get all virual nodes
        /// </summary>
        /// <returns>Mask of all virual nodes</returns>
        public NodeMask ZWaveGetVirtualNodes()
        {
            if (libraryType.lib == Library.ControllerBridgeLib)
            {
                DataPacket res;
                DataPacket req = new DataPacket();

                TXStatus status = sessionLayer.RequestWithResponse(DataFrame.CommandType.CmdZWaveGetVirtualNodes, req, out res);
                if (status != TXStatus.CompleteOk)
                    throw new ApplicationLayerException("CMD_ZWaveGET_VIRTUAL_NODES");

                return new NodeMask(res.GetPayload());
            }

            return new NodeMask();
        }

        /// <summary>
        /// Ask if Node is virual
        /// </summary>
        /// <param name="nodeId">The Z-Wave node id to be asked</param>
        /// <returns>True if virual, False if it´s not virual</returns>
        public bool ZWaveIsVirtualNode(byte nodeId)
        {
            if (libraryType.lib == Library.ControllerBridgeLib)
            {                
                DataPacket res;
                DataPacket req = new DataPacket();

                req.AddPayload(nodeId);

                TXStatus status = sessionLayer.RequestWithResponse(DataFrame.CommandType.CmdZWaveIsVirtualNode, req, out res);
                if (status != TXStatus.CompleteOk)
                    throw new ApplicationLayerException("CMD_ZWaveIS_VIRTUAL_NODE");

                byte[] payload = res.GetPayload();
                return (payload[0] != 0);
            }
            else
                return false;
        }

        /// <summary>
        /// Set or reset the node in Promiscous mode.
        /// While the device is in promiscuous mode the function ApplicationCommand() will be called for
        /// all frames that can be heard.
        /// The call do not implement a true go-In Promiscuous mode - the command object present must
        /// ignore the frames as if a node-mask in the data frame indicates that the wanted device are not
        /// present in the nodemask found in frame.
        /// The function ApplicationCommand is called once for every device present in nodemask of the data
        /// frame.
        /// </summary>
        /// <param name="enable">True if you want to enable promiscous mode, false if you want to disable</param>
        public bool ZWaveSetPromiscuousMode(bool enable)
        {
            // Only the installer library accepts this. Other libraries return false without
            // sending.
            if (libraryType.lib == Library.InstallerLib)
            {
                DataPacket req = new DataPacket();
                if (enable)
                {
                    req.AddPayload((byte)0xFF);
                }
                else
                {
                    req.AddPayload((byte)0x00);
                }

                bool status = sessionLayer.RequestWithNoResponse(DataFrame.CommandType.CmdZWaveSetPromiscuousMode, req);
                if (status != true)
                    throw new ApplicationLayerException("CMD_ZWAVE_SET_PROMISCUOUS_MODE");

                return true;
            }
            else
            {
                return false;
            }
        }

        /// <summary>
        /// Starts or stops the serial API test.
        /// </summary>
        public byte ZWaveTest(byte testCmd, ushort testDelay, byte testPayloadLength, int testCount, TXOption testTXOptions, byte maxLength, byte[] testNodeMask)
        {
            if (testNodeMask == null)
            {
                throw new ArgumentNullException("testNodeMask");
            }

            DataPacket res;
            DataPacket req = new DataPacket();

            req.AddPayload(testCmd);

            // A test command of 0 sends only the command byte, for example to stop a running test.
            // Delay and count are sent big-endian with the count truncated to 16 bits.
            if (testCmd > 0)
            {
                req.AddPayload((byte)((testDelay >> 8) & 0xFF));
                req.AddPayload((byte)(testDelay & 0xFF));
                req.AddPayload((byte)(testPayloadLength));
                req.AddPayload((byte)((testCount >> 8) & 0xFF));
                req.AddPayload((byte)(testCount & 0xFF));
                req.AddPayload((byte)(testTXOptions));
                req.AddPayload((byte)(testNodeMask.Length));
                req.AddPayload(testNodeMask);
            }

            TXStatus status = sessionLayer.RequestWithResponse(DataFrame.CommandType.CmdSerialApiTest, req, out res, true);
            if (status != TXStatus.CompleteOk)
            {
                // 2 stands for a session failure and is not a value from the device.
                return (2);
            }

            return res.GetPayload()[0];
        }

		#endregion

		#region Properties

        public Boolean SlaveApi
        {
            get { return slaveApi; }
        }

        public Boolean SlaveController
        {
            get { return slaveController; }
        }

        public Boolean ControllerChange
        {
            get { return _controllerChange; }
            set
            {
                _controllerChange = value;
                // The four mode flags are mutually exclusive: setting one true clears the others,
                // while setting false leaves them alone.
                if (value)
                {
                    _addNode = _removeNode = _newPrimary = false;
                }
            }
        }

        public Boolean NewPrimary
        {
            get { return _newPrimary; }
            set
            {
                _newPrimary = value;
                if (value)
                {
                    _addNode = _removeNode = _controllerChange = false;
                }
            }
        }

        public Boolean RemoveNode
        {
            get { return _removeNode; }
            set
            {
                _removeNode = value;
                if (value)
                {
                    _addNode = _controllerChange = _newPrimary = false;
                }
            }
        }

        public Boolean AddNode
        {
            get { return _addNode; }
            set
            {
                _addNode = value;
                if (value)
                {
                    _controllerChange = _removeNode = _newPrimary = false;
                }
            }
        }

        public Boolean NodeIdServerPresent
        {
            get
            {
                if(ctrlCapabilities != null)
                    return ((ctrlCapabilities[0] & (byte)CtrlCapabilities.NODEID_SERVER_PRESENT) == 0) ? false : true;
                else return false;
            }
        }

        public Boolean ControllerIsRealPrimary
        {
            get
            {
                if(ctrlCapabilities != null)
                    return ((ctrlCapabilities[0] & (byte)CtrlCapabilities.IS_REAL_PRIMARY) == 0) ? false : true;
                else return false;
            }
        }

        public Boolean ControllerIsSis
        {
            get
            {
                // SIS means SUC plus the node-id server bit, both read from the last capability
                // reply.
                if (ControllerIsSuc && NodeIdServerPresent)
                    return true;
                return false;
            }
        }

        public Boolean ControllerOnOtherNetwork
        {
            get
            {
                if(ctrlCapabilities != null)
                    return ((ctrlCapabilities[0] & (byte)CtrlCapabilities.ON_OTHER_NETWORK) == 0) ? false : true;
                else return false;
            }
        }

        public Boolean ControllerIsSuc
        {
            get
            {
                if(ctrlCapabilities != null)
                    return ((ctrlCapabilities[0] & (byte)CtrlCapabilities.IS_SUC) == 0) ? false : true;
                else return false;
            }
        }

        public Boolean IsRealTimeSystem
        {
            get
            {
                return sessionLayer.IsReady;
            }
        }

        public Library LibraryType
        {
            get { return libraryType.lib; }
        }

        public String LibraryVersion
        {
            get { return libraryType.ver; }
        }

        #endregion

        #region Helper functions / methods

        private static object FindInterface(Assembly assembly, String interfaceName)
        {
            foreach (Type type in assembly.GetTypes())
            {
                // The first type implementing an interface with this simple name is instantiated
                // through its parameterless constructor. Returns null if none is found.
                for (int i = 0; i < type.GetInterfaces().Length; i++)
                {
                    if (type.GetInterfaces()[i].Name.Equals(interfaceName))
                        return assembly.CreateInstance(type.FullName);
                }
            }

            return null;
        }

        private static Enum[] GetValues(Type enumType)
        {
            if (enumType.BaseType == typeof(Enum))
            {
                FieldInfo[] fields = enumType.GetFields(BindingFlags.Static | BindingFlags.Public);
                Enum[] values = new Enum[fields.Length];

                for (int i = 0; i < fields.Length; i++)
                {
                    values[i] = (Enum)fields[i].GetValue(null);
                }
                return values;
            }
            else
            {
                throw new ArgumentException("enumType parameter is not a System.Enum");
            }
        }

        #endregion

        #region Helper Classes

        private class NodeTable
        {
            private Hashtable nodeTable = null;

            public NodeTable(int initialSize)
            {
                nodeTable = new Hashtable(initialSize);
            }

            public void clear()
            { nodeTable.Clear(); }

            public Node get(int nid)
            { return (Node)nodeTable[nid]; }

            public void remove(int nid)
            {
                nodeTable.Remove(nid);
            }

            /// <summary>
            /// Adding replaces any existing entry with the same id. Null is ignored.
            /// </summary>
            public void add(Node node)
            {
                if (node == null) return;
                if (nodeTable.Contains((int)node.Id))
                    nodeTable.Remove((int)node.Id);
                
                nodeTable.Add((int)node.Id, node);
            }

            public bool contains(int nid)
            {
                return nodeTable.Contains(nid);
            }

            public int size()
            {
                return nodeTable.Count;
            }

            public Node[] getList()
            {
                Node[] nodes = new Node[nodeTable.Count];
                nodeTable.Values.CopyTo(nodes, 0);
                return nodes;
            }
        }

        public class NodeBitmask
        {
            private byte[] mask = null;

            public NodeBitmask()
            { mask = null; }

            public NodeBitmask(byte length)
            {
                if (length > 0)
                {
                    mask = new Byte[length];
                }
            }

            public int Length
            {
                get
                {
                    if (mask != null)
                        return mask.Length;
                    else
                        return 0;
                }
            }

            public byte[] Get()
            { return mask; }

            /// <summary>
            /// Returns the whole byte holding the node's bit; ids are 1-based as in SetBit.
            /// </summary>
            public byte Get(byte nodeId)
            { return mask[((nodeId - 1) >> 3)]; }

            public void Store(byte[] array)
            {
                if (array == null)
                {
                    throw new ArgumentNullException("array");
                }

                // The array is allocated only once. Later, shorter inputs throw and longer ones
                // are truncated.
                if (mask == null)
                {
                    mask = new Byte[array.Length];
                }

                for (int i = 0; i < mask.Length; i++)
                {
                    mask[i] = array[i];
                }
            }

            /// <summary>
            /// Ids are 1-based. Node 9 sets bit 0 of mask[1], and 0 is ignored.
            /// </summary>
            public void ZWaveNodeMaskSetBit(byte nodeId)
            {
                if (nodeId < 1) return;
                nodeId -= 1;

                mask[nodeId >> 3] |= (byte)(1 << (nodeId & 0x07));
            }

            public void ZWaveNodeMaskClearBit(byte nodeId)
            {
                if (nodeId < 1) return;
                nodeId -= 1;

                mask[nodeId >> 3] &= (byte)(~(1 << (nodeId & 0x07)));
            }

            public bool ZWaveNodeMaskNodeIn(byte nodeId)
            {
                if (nodeId < 1) return false;
                nodeId -= 1;

                if (((byte)(mask[(nodeId >> 3)] >> (byte)(nodeId & 0x07)) & 0x1) != 0)
                {
                    return true;
                }
                return false;
            }

            public bool ZWaveNodeMaskBitsIn()
            {
                if (mask != null)
                {
                    for (int i = 0; i < mask.Length; i++)
                    {
                        if (mask[i] != 0)
                        {
                            return true;
                        }
                    }
                }
                return false;
            }

            public void ZWaveNodeMaskClear()
            {
                if (mask != null)
                {
                    for (int i = 0; i < mask.Length; i++)
                    {
                        mask[i] = 0x00;
                    }
                }
            }
        }

        /// <summary>
        /// Node mask for enabling virtual nodes.
        /// </summary>
        public class NodeMask
        {
            private Byte[] nodeMask;

            public NodeMask()
            {
                // 29 bytes × 8 bits = 232 node ids.
                nodeMask = new Byte[29]; // MASK_SIZE
            }

            public NodeMask(Byte[] _nodeMask)
            {
                if (_nodeMask == null)
                {
                    throw new ArgumentNullException("_nodeMask");
                }

                // Always true in a constructor. A source whose length is not 29 leaves the mask
                // all zero.
                if (nodeMask == null)
                {
                    nodeMask = new Byte[29]; // MASK_SIZE
                }
                if (_nodeMask.Length == 29)  // MASK_SIZE
                {
                    for (int i = 0; i < 29; i++)
                    {
                        nodeMask[i] = _nodeMask[i];
                    }
                }

            }

            public void Clear()
            {
                for (int i = 0; i < 29; i++)
                {
                    nodeMask[i] = 0x00;
                }
            }

            public bool Get(int nodeId)
            {
                if (nodeId > 0 && nodeId <= 232) // MAX_NODES
                {
                    return ((nodeMask[(nodeId - 1) >> 3] & (1 << ((nodeId - 1) & 7))) == 0 ? false : true);
                }

                return false;
            }

            public bool Set(int nodeId, bool value)
            {
                if (nodeId > 0 && nodeId <= 232) // MAX_NODES
                {
                    if (value)
                    {
                        nodeMask[(nodeId - 1) >> 3] |= (byte)(1 << ((nodeId - 1) & 7));
                    }
                    else
                    {
                        nodeMask[(nodeId - 1) >> 3] &= (byte)(~(1 << ((nodeId - 1) & 7)));
                    }

                    return true;
                }

                return false;
            }
        }

        private enum AppCtrlUpdateStatus : byte
        {
            SUC_ID = 0x10,
            DELETE_DONE = 0x20,
            ADD_DONE = 0x40,
            ROUTING_PENDING = 0x80,
            NODE_INFO_REQ_FAILED = 0x81,
            NODE_INFO_REQ_DONE = 0x82,
            NODE_INFO_RECEIVED = 0x84
        }

        private enum CtrlCapabilities : byte
        {
            IS_SECONDARY = 0x01,
            ON_OTHER_NETWORK = 0x02,
            NODEID_SERVER_PRESENT = 0x04,
            IS_REAL_PRIMARY = 0x08,
            IS_SUC = 0x10
        }

        #endregion

    }
}

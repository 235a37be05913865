using System;

namespace Pridevex.ZWave.Communication
{
    #region Enums
    /// <summary>
    /// Single, Broad and Multi share the bits in Mask, so compare them as status &amp; Mask; bits 0
    /// and 1 are independent flags.
    /// </summary>
    public enum ReceiveStatus
    {
        RoutedBusy = 0x01,
        LowPower = 0x02,
        Mask = 0xC,
        Single = 0x00,
        Broad = 0x04,
        Multi = 0x08,
    }

    public enum TXStatus
    {
        /// <summary>
        /// Values follow the controller's codes, so 3 is left out; ResMissing is kept apart from
        /// the wire values.
        /// </summary>
        CompleteOk = 0,
        CompleteNoAcknowledge = 1,
        CompleteFail = 2,
        CompleteNoRoute = 4,
        NoAcknowledge = 5,
        ResMissing = 6,
    }

    /// <summary>
    /// Flags, so combine with bitwise OR; declared out of bit order, with LowPower as bit 1 and
    /// AutoRoute as bit 2.
    /// </summary>
    public enum TXOption
    {
        TransmitOptionNone = 0,
        TransmitOptionAcknowledge = 1 << 0,
        TransmitOptionAutoRoute = 1 << 2,
        TransmitOptionLowPower = 1 << 1,
        TransmitOptionNoRoute = 1 << 4,
		TransmitOptionNoRetransmit = 1 << 6,
    }

    public enum Suc
    {
        UpdateDone = 0,
        UpdateAbort = 1,
        UpdateWait = 2,
        UpdateDisabled = 3,
        UpdateOverflow = 4,
    }

    /// <summary>
    /// Numbers are sent to the controller, so keep them; the change enums below reuse them.
    /// </summary>
    public enum Mode
    {
        None = 0,
        NodeAny = 1,
        NodeController = 2,
        NodeSlave = 3,
        NodeExisting = 4,
        NodeStop = 5,
        NodeStopFailed = 6,
    }

    /// <summary>
    /// Progress codes from add or remove callbacks, ending in Done or Failed.
    /// </summary>
    public enum NodeStatus
    {
        Unknown = 0,
        LearnReady = 1,
        NodeFound = 2,
        AddingRemovingSlave = 3,
        AddingRemovingController = 4,
        ProtocolDone = 5,
        Done = 6,
        Failed = 7,
    }


    /// <summary>
    /// Enums used for ZW Action callback
    /// </summary>
    public enum LearnMode
    {
        /// <summary>
        /// Undefined
        /// </summary>
        Unknown = 0x00,
        /// <summary>
        /// Started
        /// </summary>
        Started = 0x01,
        /// <summary>
        /// Done
        /// </summary>
        Done = 0x06,
        /// <summary>
        /// Fqailed
        /// </summary>
        Failed = 0x07,

        /// <summary>
        /// node was deleted
        /// </summary>
        Deleted = 0x80
    }

    public enum NodeFailedStatus
    {
        NodeOk = 0,
        NodeRemoved = 1,
        NodeNotRemoved = 2,
        NodeReplace = 3,
        NodeReplaceDone = 4,
        NodeReplaceFailed = 5,
    }

    /// <summary>
    /// Values 1 to 4 are not defined here, so casting other bytes gives unnamed values.
    /// </summary>
    public enum SetSucReturnValue
    {
        SucUndefined = 0,
        SucSetSucceeded = 5,
        SucSetFailed = 6,
    }

    /// <summary>
    /// Bit flags except the started code 0, so several may be set at once.
    /// </summary>
    public enum NodeFailedReturnValue
    {
        FailedNodeRemoveStarted = 0,
        NotPrimaryController = 0x02,
        NoCallbackFunction = 0x04,
        FailedNodeNotFound = 0x08,
        FailedNodeRemoveProcessBusy = 0x10,
        FailedNodeRemoveFail = 0x20,
    }
    /// <summary>
    /// Node destination info
    /// </summary>
    public enum RequestNeighbor
    {
        /// <summary>
        /// No operation information avilable
        /// </summary>
        None = 0x00,
        /// <summary>
        /// The update process has been started
        /// </summary>
        UpdateStarted = 0x21,
        /// <summary>
        /// The update process is completed
        /// </summary>
        UpdateDone = 0x22,
        /// <summary>
        /// The update process failed
        /// </summary>
        UpdateFailed = 0x23,
    }

    /// <summary>
    /// Shares numbers with Mode, so the same wire value serves both operations.
    /// </summary>
    public enum ControllerChangeMode
    {
        /// <summary>
        /// Start the controller change
        /// </summary>
        Start = (int)Mode.NodeController,
        /// <summary>
        /// Stop the controller change
        /// </summary>
        Stop = (int)Mode.NodeStop,
        /// <summary>
        /// Stop controller change because a delete or a add process is
        /// already in progres
        /// </summary>
        StopFailed = (int)Mode.NodeStopFailed,
    }
    public enum CreateNewPrimaryControllerMode
    {
        /// <summary>
        /// Start the operation of creating a new controller
        /// </summary>
        Start = (int)Mode.NodeController,
        /// <summary>
        /// Stop the operation of creating a new controller
        /// </summary>
        Stop = (int)Mode.NodeStop,
        /// <summary>
        /// Sent when a delete or add process already running stops the operation.
        /// </summary>
        StopFailed = (int)Mode.NodeStopFailed,

    }

    /// <summary>
    /// BasicVersion and BasicSet share 0x01, and so do BasicOff and zero, so converting a value
    /// back to a name cannot tell them apart.
    /// </summary>
    public enum CmdBasic
    {
        BasicVersion = 0x01,
        BasicSet = 0x01,
        BasicGet = 0x02,
        BasicReport = 0x03,
        BasicOn = 0xFF,
        BasicOff = 0x00,
    }

    public enum EnableSUCCapabilities
    {
        /// <summary>
        /// SucFuncBasicSuc is zero, so test for NodeIdServer with that bit rather than with HasFlag
        /// on the basic value.
        /// </summary>
        SucFuncBasicSuc = 0x00,
        SucFuncNodeIdServer = 0x01,
    }

    public enum SlaveLearnMode
    {
        VirtualSlaveLearnModeDisable = 0x00,

        VirtualSlaveLearnModeEnable = 0x01,

        VirtualSlaveLearnModeAdd = 0x02,

        VirtualSlaveLearnModeRemove = 0x03,
    }

    public enum SlaveLearnStatus
    {
        AssignComplete = 0x00,

        AssignNodeIdDone = 0x01,

        AssignRangeInfoUpdate = 0x02,
    }

    /// <summary>
    /// Return values for ZW_RediscoveryNeeded()
    /// </summary>
    public enum ZWaveRediscoveryNeededReturnValue
    {
        /// <summary>
        /// The rediscovery has been sucessfully completed.
        /// </summary>
        Done = 0,
        /// <summary>
        /// 	The rediscovery process was canceled. For example, because there is no answer from the destination
        /// node, because the node was marked as routing pending in the controller in advance.
        /// </summary>
        Abort = 1,
        /// <summary>
        /// The node could not be rediscovered. The node ID might be marked as a failed nodeID because the
        /// node is no longer part of the network
        /// </summary>
        LostFailed = 4,
        /// <summary>
        /// The node ID could not be rediscovered. The reason being that a search is already underway. The 	
        /// LostAccepted value returned is an indication that the suggested Z-Wave node from the API code
        /// running in the controller has been accepted.
        /// </summary>
        LostAccepted = 5,
    }


    public enum ChipType
    {
        /// <summary>Unknown chip type</summary>
        Unknown		= 0x00,
        /// <summary>Chip type ZW0102</summary>
        ZW0102		= 0x01,
        /// <summary>Chip type ZW0201</summary>
        ZW0201		= 0x02,
        /// <summary>Chip type ZW0301</summary>
        ZW0301		= 0x03,
        /// <summary>Chip type ZW0401</summary>
        ZW0401		= 0x04,

				ZW0501		= 0x05,
    }

    /// <summary>
    /// Marked serializable so library type values can be stored; renumbering would break stored
    /// data.
    /// </summary>
    [Serializable]
    public enum Library
    {
        /// <summary>Not an library</summary>
        NoLib				= 0x00,
        /// <summary>Controller Static library</summary>
        ControllerStaticLib = 0x01,
        /// <summary>Controller library</summary>
        ControllerLib		= 0x02,
        /// <summary>Slave Enhanced library</summary>
        SlaveEnhancedLib	= 0x03,
        /// <summary>Slave library</summary>
        SlaveLib			= 0x04,
        /// <summary>Installer libarary</summary>
        InstallerLib		= 0x05,
        /// <summary>Slave Routing-Enhanced library</summary>
        SlaveRoutingLib		= 0x06,
        /// <summary>Bridge library</summary>
        ControllerBridgeLib	= 0x07,

    }
    #endregion
}

using System;
using System.Collections.Generic;
using System.Threading;
using System.ComponentModel;
using System.Diagnostics;

using Pridevex.ZWave.Enums;
using CommandTypes = Pridevex.ZWave.Communication.DataFrame.CommandType;
using TransmitStatuses = Pridevex.ZWave.Communication.TXStatus;
using NodeStatuses = Pridevex.ZWave.Communication.NodeStatus;
using Pridevex.ZWave.Devices;
using Pridevex.ZWave.Exceptions;

namespace Pridevex.ZWave.Events
{
    /// <summary>
    /// This event class will supply the data about the normal test
    /// </summary>
    public class SerialApiTestEventArgs : EventArgs
    {
        /// <summary>
        /// Create a defalut test report event for event based update in case of normal test
        /// </summary>
        /// <param name="testCommand">The test command where it is receive in case of normal test </param>
        /// <param name="testState">the test state where it is TEST_DONE for the normal test (0x01)</param>
        /// <param name="testNodeId">the test node id where it is the destination ID of the test</param>
        /// <param name="txStatus">the transmit status of the test where it is FAILD OR SUCCESS</param>
        /// <param name="testCount">the test count of the normal test</param>
        public SerialApiTestEventArgs(byte testCommand, byte testState, byte testNodeId, TransmitStatuses txStatus, byte testCount)
        {
            // IsRoundReport stays false and RoundFailedNodes stays null for a normal test report.
            TestCommand = testCommand;
            TestState = testState;
            TestNodeId = testNodeId;
            TxStatus = txStatus;
            // The byte count widens to the int property shared with RF round numbers.
            TestCount = testCount;
        }
        /// <summary>
        /// Create a defalut test report event for event based update in case of RF TEST
        /// </summary>
        /// <param name="testCommand">The test command where it is not receive and it is 0 in case of rf test </param>
        /// <param name="testState">the test state where it is STARTED for the RF test (0x00)</param>
        /// <param name="testCount">the test round number of the rf test</param>
        /// <param name="failedNodes">the failed node list in case of background RF test</param>
        public SerialApiTestEventArgs(byte testCommand, byte testState, int testCount, byte[] failedNodes)
        {
            // Marks a background RF round report; TestNodeId and TxStatus are not set here and
            // keep their default values.
            IsRoundReport = true;
            TestCommand = testCommand;
            TestState = testState;
            RoundFailedNodes = failedNodes;
            TestCount = testCount;
        }
        /// <summary>
        /// set to true if the test is RF otherwise normal test where it is false
        /// </summary>
        public bool IsRoundReport { get; private set; }
        /// <summary>
        /// Test Command received from the serialAPI
        /// </summary>
        public byte TestCommand { get; set; }
        /// <summary>
        /// The current test state TEST_DONE ot STARTED 
        /// </summary>
        public byte TestState { get; set; }
        /// <summary>
        /// the destination ID of the test
        /// </summary>
        public byte TestNodeId { get; set; }
        /// <summary>
        /// The test Transmit status value for every transmit in the test
        /// </summary>
        public TransmitStatuses TxStatus { get; set; }
        /// <summary>
        /// The test count of the node test or RF test
        /// </summary>
        public int TestCount { get; set; }
        /// <summary>
        /// Background RF TEST round report. It gives the failed node List.
        /// </summary>
        public byte[] RoundFailedNodes { get; set; }
    }
}
namespace Pridevex.ZWave.Devices
{
    /// <summary>
    /// Bitmap of node ids 1..232 packed into 29 bytes (29 * 8 = 232 bits). Node id n uses bit (n -
    /// 1) &amp; 7 of byte (n - 1) &gt;&gt; 3, so the lowest id is bit 0 of byte 0.
    /// </summary>
    public class NodeMask
    {
        /// <summary>
        /// One node map for all node mask bytes
        /// </summary>
        private byte[] nodeMask;
        /// <summary>
        /// create the defalut NodeMask object.
        /// </summary>
        public NodeMask()
        {
            nodeMask = new byte[29];
        }
        /// <summary>
        /// Creates the custom NodeMask object.
        /// </summary>
        /// <param name="_nodeMask">the node mask instance to set to this object</param>
        public NodeMask(byte[] _nodeMask)
        {
            // A null array is rejected, whereas a wrong-length one is accepted as an empty mask.
            if (_nodeMask == null) throw new ArgumentNullException("_nodeMask");
            if (nodeMask == null)
            {
                nodeMask = new byte[29];
            }
            // An array of any length other than 29 is not copied, leaving every node clear without
            // an error. A 29-byte array is copied element by element, so later changes to the
            // caller's array do not reach this mask.
            if (_nodeMask.Length == 29)
            {
                for (int i = 0; i < 29; i++)
                    nodeMask[i] = _nodeMask[i];
            }
        }
        /// <summary>
        /// Clear the all the nodes bit in the NodeMask object
        /// </summary>
        public void Clear()
        {
            // Zeroes all 29 bytes, so Get then returns false for every id.
            for (int i = 0; i < 29; i++)
                nodeMask[i] = 0;
        }
        /// <summary>
        /// Determine whether the nodeId is part of this nodemask
        /// </summary>
        /// <param name="nodeId">Id corresponding to the node</param>
        /// <returns>Returns true if nodeId is part of this Nodemask object, else returns false.</returns>
        public bool Get(int nodeId)
        {
            // Ids outside 1..232, including 0 and negatives, are reported as absent instead of
            // throwing.
            if (nodeId > 0 && nodeId <= 232)
            {
                // Example: node 10 gives index 9, so byte 9 >> 3 = 1 and mask 1 << (9 & 7) = 0x02.
                // Node 232 gives byte 28, mask 0x80, the last bit of the mask.
                return ((nodeMask[(nodeId - 1) >> 3] & (1 << ((nodeId - 1) & 0x7))) != 0);
            }
            return false;
        }
        /// <summary>
        /// Need to set if the nodeId related bit is part of the nodemask or not
        /// </summary>
        /// <param name="nodeId">Id corresponding to the node</param>
        /// <param name="value">true if the nodeMask needs to be added with this nodeId, otherwise false when the nodeid is need to be clear</param>
        /// <returns>Returns true if the nodeId is in the valid range, else returns false.</returns>
        public bool Set(int nodeId, bool value)
        {
            // Out-of-range ids leave the mask untouched and return false so callers can detect the
            // rejection.
            if (nodeId > 0 && nodeId <= 232)
            {
                if (value)
                {
                    nodeMask[(nodeId - 1) >> 3] |= (byte)(1 << ((nodeId - 1) & 0x7));
                }
                else
                {
                    // Clears only this node's bit; the other seven nodes sharing the byte keep
                    // their state.
                    nodeMask[(nodeId - 1) >> 3] &= (byte)~(1 << ((nodeId - 1) & 0x7));
                }
                return true;
            }
            return false;
        }
    }
}
namespace Pridevex.ZWave.Logging
{
    /// <summary>
    /// Thread-Aware BindingList.
    /// </summary>
    public class ThreadedBindingList<T> : BindingList<T>
    {
        public bool IsAsyncModel
        {
            get { return mIsAsyncModel; }
            set
            {
                mIsAsyncModel = value;
            }
        }

        public bool IsQueuedModel
        {
            get { return mIsQueuedModel; }
            set
            {
                mIsQueuedModel = value;
                if (mIsQueuedModel)
                {
                    // Each time this is set to true a new worker is created and replaces the
                    // previous one; setting false keeps the worker, but SyncSend then stops using
                    // it.
                    bgWorker = new BackgroundWorker();
                    bgWorker.WorkerSupportsCancellation = true;
                    bgWorker.DoWork += new DoWorkEventHandler(bgWorker_DoWork);
                    bgWorker.RunWorkerCompleted += new RunWorkerCompletedEventHandler(bgWorker_RunWorkerCompleted);
                }
            }
        }

        private void bgWorker_RunWorkerCompleted(object sender, RunWorkerCompletedEventArgs e)
        {
            // An item enqueued after the worker's loop found the queue empty, while IsBusy was
            // still true, is applied by a new run.
            lock (lockObject)
            {
                if (innerQueue.Count > 0 && !bgWorker.IsBusy)
                    bgWorker.RunWorkerAsync();
            }
        }

        private void bgWorker_DoWork(object sender, DoWorkEventArgs e)
        {
            // Runs on the worker thread; each Send blocks until the context has applied that
            // transaction, so queued operations reach the list one at a time in FIFO order.
            while (true)
            {
                DataTransaction dataTransaction;
                lock (lockObject)
                {
                    if (innerQueue.Count == 0)
                        break;
                    dataTransaction = innerQueue.Dequeue();
                }
                mSyncContext.Send(mUpdateCallback, dataTransaction);
            }
        }
        /// <summary>
        /// Managed UI synchronization context.
        /// </summary>
        public SynchronizationContext Ctx
        {
            set { Initialize(value); }
        }

        /// <summary>
        /// Initialize variables.
        /// </summary>
        /// <param name="synchronizationContext">System.Threading.SynchronizationContext instance.</param>
        private void Initialize(SynchronizationContext synchronizationContext)
        {
            mSyncContext = synchronizationContext;
            mUpdateCallback = new SendOrPostCallback(UpdateBindingList);
            // Setting the context also turns both queued and async modes off, so set Ctx first and
            // choose a mode after it; the other order silently drops the mode.
            IsQueuedModel = false;
            IsAsyncModel = false;
        }

        /// <summary>
        /// A thread-aware version of the BindingList.Count.
        /// </summary>
        public new int Count
        {
            get
            {
                // if we don't have a synchronization context, just return the list count
                if (mSyncContext == null)
                {
                    return base.Count;
                }
                else
                {
                    // -1 marks an operation that takes no index; the same value is used for Add,
                    // Clear and AddNewItem.
                    DataTransaction dataTransaction = new DataTransaction(DataOperationKind.GetCount, null, -1);
                    SyncSend(dataTransaction);
                    return (int)dataTransaction.TransactionResult;
                }
            }
        }

        /// <summary>
        /// Adds an object to the end of the thread-aware binding list.
        /// </summary>
        /// <param name="item">T object to add to the list.</param>
        public new void Add(T item)
        {
            // if we don't have a synchronization context, just execute the list method
            if (mSyncContext == null)
            {
                base.Add(item);
            }
            else
            {
                // In async mode Post returns before the item is in the list, so a Count taken
                // straight afterwards may not include it yet.
                if (mIsAsyncModel)
                { 
                    // call method asynchronously
                    mSyncContext.Post(mUpdateCallback, new DataTransaction(DataOperationKind.Add, item, -1));
                }
                else
                {
                    SyncSend(new DataTransaction(DataOperationKind.Add, item, -1));
                }
            }
        }

        /// <summary>
        /// Performing Synchonous sending operation. If in the mode of Queued model, it will add dataTransaction item to the queue to send one by one without overwrite.
        /// </summary>
        /// <param name="dataTransaction">The transaction to execute on the synchronization context.</param>
        private void SyncSend(DataTransaction dataTransaction)
        {
            // Count, AddNew and their results are never queued: the caller reads
            // TransactionResult straight after this returns, so they run through a blocking Send.
            if (IsQueuedModel && dataTransaction.DataOperationKind != DataOperationKind.GetCount
                && dataTransaction.DataOperationKind != DataOperationKind.AddNewItem)
            {
                lock (lockObject)
                {
                    // A queued Clear would discard everything still waiting anyway, so pending
                    // transactions are dropped before it is enqueued.
                    if (dataTransaction.DataOperationKind == DataOperationKind.Clear)
                    {
                        innerQueue.Clear();
                    }

                    innerQueue.Enqueue(dataTransaction);
                    // If the worker is already running, its DoWork loop keeps dequeuing until the
                    // queue is empty, or its completion starts it again, so the new item is still
                    // applied, in order, behind the earlier ones.
                    if (!bgWorker.IsBusy)
                    {
                        bgWorker.RunWorkerAsync();
                    }
                    else
                    {
                        Debug.WriteLine("isBusy=true");
                    }
                }
            }
            else
            {
                mSyncContext.Send(mUpdateCallback, dataTransaction);
            }
        }

        /// <summary>
        /// Adds a new item to the thread-aware BindingList.
        /// </summary>
        /// <returns>A new object added to the list.</returns>
        protected override object AddNewCore()
        {
            // if we don't have a synchronization context, just execute the list method
            if (mSyncContext == null)
            {
                return base.AddNewCore();
            }
            else
            {
                DataTransaction dataTransaction = new DataTransaction(DataOperationKind.AddNewItem, null, -1);
                SyncSend(dataTransaction);
                return dataTransaction.TransactionResult;
            }
        }
        /// <summary>
        /// Clears the items from this thread-aware BindingList.
        /// </summary>
        protected override void ClearItems()
        {
            // if we don't have a synchronization context, just execute the list method
            if (mSyncContext == null)
            {
                base.ClearItems();
            }
            else
            {
                if (mIsAsyncModel)
                {
                    // call method asynchronously
                    mSyncContext.Post(mUpdateCallback, new DataTransaction(DataOperationKind.Clear, null, -1));
                }
                else
                {
                    SyncSend(new DataTransaction(DataOperationKind.Clear, null, -1));
                }
            }
        }
        /// <summary>
        /// Insert an item into this thread-aware BindingList.
        /// </summary>
        /// <param name="index">The integer index of where to insert item, as a zero-based index.</param>
        /// <param name="item">The T item to insert.</param>
        protected override void InsertItem(int index, T item)
        {
            // if we don't have a synchronization context, just execute the list method
            if (mSyncContext == null)
            {
                base.InsertItem(index, item);
            }
            else
            {
                DataTransaction dataTransaction = new DataTransaction(DataOperationKind.InsertItem, item, index);
                if (mIsAsyncModel)
                {
                    // call method asynchronously                
                    mSyncContext.Post(mUpdateCallback, dataTransaction);
                }
                else
                {
                    SyncSend(dataTransaction);
                }
            }
        }
        /// <summary>
        /// Removes an item from the specified index on this thread-aware BindingList.
        /// </summary>
        /// <param name="index">The zero-based index of the item to remove.</param>
        protected override void RemoveItem(int index)
        {
            // if we don't have a synchronization context, just execute the list method
            if (mSyncContext == null)
            {
                base.RemoveItem(index);
            }
            else
            {
                if (mIsAsyncModel)
                {
                    // call method asynchronously
                    mSyncContext.Post(mUpdateCallback, new DataTransaction(DataOperationKind.RemoveItem, null, index));
                }
                else
                {
                    SyncSend(new DataTransaction(DataOperationKind.RemoveItem, null, index));
                }
            }
        }

        /// <summary>
        /// Sets an item to the specified index on this thread-aware BindingList.
        /// </summary>
        /// <param name="index">The zero-based index of the item to set.</param>
        /// <param name="item">The item value of the specified index to set.</param>
        protected override void SetItem(int index, T item)
        {
            // if we don't have a synchronization context, just execute the list method
            if (mSyncContext == null)
            {
                base.SetItem(index, item);
            }
            else
            {
                if (mIsAsyncModel)
                {
                    // call method asynchronously
                    mSyncContext.Post(mUpdateCallback, new DataTransaction(DataOperationKind.SetItem, item, index));
                }
                else
                {
                    SyncSend(new DataTransaction(DataOperationKind.SetItem, item, index));
                }
            }
        }
        public override void CancelNew(int itemIndex)
        {
            // if we don't have a synchronization context, just execute the list method
            if (mSyncContext == null)
            {
                base.CancelNew(itemIndex);
            }
            else
            {
                if (mIsAsyncModel)
                {
                    // call method asynchronously                
                    mSyncContext.Post(mUpdateCallback, new DataTransaction(DataOperationKind.CancelNew, null, itemIndex));
                }
                else
                {
                    SyncSend(new DataTransaction(DataOperationKind.CancelNew, null, itemIndex));
                }
            }
        }
        public override void EndNew(int itemIndex)
        {
            // if we don't have a synchronization context, just execute the list method
            if (mSyncContext == null)
            {
                base.EndNew(itemIndex);
            }
            else
            {
                if (mIsAsyncModel)
                {
                    // call method asynchronously                
                    mSyncContext.Post(mUpdateCallback, new DataTransaction(DataOperationKind.EndNew, null, itemIndex));
                }
                else
                {
                    SyncSend(new DataTransaction(DataOperationKind.EndNew, null, itemIndex));
                }
            }
        }
        /// <summary>
        /// Sorting is not performed: applying or removing a sort leaves the items in their current
        /// order.
        /// </summary>
        protected override void ApplySortCore(PropertyDescriptor prop, ListSortDirection direction)
        {
        }
        protected override void RemoveSortCore()
        {
        }

        /// <summary>
        /// Every search reports not found, whatever the property or key.
        /// </summary>
        protected override int FindCore(PropertyDescriptor prop, object key)
        {
            return -1;
        }

        /// <summary>
        /// Executes the specified method as a SendOrPostCallback delegate on this ThreadedBindingList's synchronization context.
        /// </summary>
        /// <param name="arg">A DataTransaction container object.</param>
        private void UpdateBindingList(Object arg)
        {
            // Anything posted that is not a DataTransaction is ignored.
            DataTransaction dataTransaction = arg as DataTransaction;
            if (dataTransaction == null)
            {
                return;                
            }
            ExecuteTransaction(dataTransaction);
        }

        /// <summary>
        /// Executes a transaction from the DataTransaction object on this thread-aware BindingList.
        /// </summary>
        /// <param name="transaction">A DataTransaction object that contains the data and method specification to update the BindingList object.</param>
        private void ExecuteTransaction(DataTransaction transaction)
        {
            // Runs on the synchronization context's thread. Clear, Insert, Remove, Set and Add call
            // the BindingList implementations directly rather than this class's overrides, so they
            // are applied instead of being marshalled again.
            switch (transaction.DataOperationKind)
            {
                case DataOperationKind.Clear:
                    base.ClearItems();
                    break;
                case DataOperationKind.InsertItem:
                    base.InsertItem(transaction.Index, (T)transaction.DataObject);
                    break;
                case DataOperationKind.RemoveItem:
                    base.RemoveItem(transaction.Index);
                    break;
                case DataOperationKind.SetItem:
                    base.SetItem(transaction.Index, (T)transaction.DataObject);
                    break;
                case DataOperationKind.AddNewItem:
                    object newObject = base.AddNewCore();
                    // Written on the context thread; the caller only reads it after a blocking
                    // Send has returned.
                    transaction.TransactionResult = newObject;
                    break;
                case DataOperationKind.Add:
                    base.InsertItem(base.Count, (T)transaction.DataObject);
                    break;
                case DataOperationKind.EndNew:
                    base.EndNew(transaction.Index);
                    break;
                case DataOperationKind.CancelNew:
                    base.CancelNew(transaction.Index);
                    break;
                case DataOperationKind.GetCount:    // Need to consider that Get kind should not be in the queue.
                    transaction.TransactionResult = base.Count;
                    break;
            }
        }

        // private enum with different list data update operations.
        private enum DataOperationKind
        {
            Clear,
            InsertItem,
            RemoveItem,
            SetItem,
            AddNewItem,
            Add,
            EndNew,
            CancelNew,
            GetCount,
            ApplySort,
            RemoveSort,
            Find
        }
        /// <summary>
        /// A container describing a particular operation to execute on this thread-aware BindingList.
        /// </summary>
        private class DataTransaction
        {
            /// <summary>
            /// Obj is null for operations that carry no item, and index is -1 for those that take
            /// no position.
            /// </summary>
            public DataTransaction(DataOperationKind kind, Object obj, int index)
            {
                this.kind = kind;
                this.obj = obj;
                this.index = index;
            }

            public DataOperationKind DataOperationKind
            {
                get { return kind; }
            }

            public Object DataObject
            {
                get { return obj; }
            }

            public int Index
            {
                get { return index; }
            }

            public Object TransactionResult
            {
                get { return result; }
                set { result = value; }
            }

            private DataOperationKind kind;
            private Object obj;
            private Object result;
            private int index;
        }
        private object lockObject = new object();
        // A stored reference to the managed UI context
        private SynchronizationContext mSyncContext = null;
        // A stored reference to a SendOrPostCallback delegate that updates this list object
        private SendOrPostCallback mUpdateCallback = null;

        private Queue<DataTransaction> innerQueue = new Queue<DataTransaction>();
        private BackgroundWorker bgWorker = new BackgroundWorker();
        private bool mIsAsyncModel = false;
        private bool mIsQueuedModel = false;
    }
}
namespace Pridevex.ZWave.Events
{
    /// <summary>
    /// The representation of status change event for various scenario of the zwave device
    /// </summary>
    public class StatusChangedArgs
    {
        /// <summary>
        /// Create a new status change argument.
        /// </summary>
        /// <param name="prevValue">The previous value of the status tag</param>
        /// <param name="newValue">The new value of the status tag</param>
        public StatusChangedArgs(int prevValue, int newValue)
        {
            mPrevStatusValue = prevValue;
            mNewStatusValue = newValue;
        }

        private int mPrevStatusValue;
        /// <summary>
        /// The previous value of the status tag
        /// </summary>
        public int PrevStatusValue
        {
            get { return mPrevStatusValue; }
            set { mPrevStatusValue = value; }
        }

        private int mNewStatusValue;
        /// <summary>
        /// The new value of the status tag
        /// </summary>
        public int NewStatusValue
        {
            get { return mNewStatusValue; }
            set { mNewStatusValue = value; }
        }
    }
    /// <summary>
    /// Host Application can do nothing but print the error.
    /// </summary>
    public class ExceptionReceivedEventArgs : EventArgs
    {
        /// <summary>
        /// Public fields rather than properties; handlers can overwrite them.
        /// </summary>
        public byte[] Data;
        public Exception InnerException;
        /// <summary>
        /// Constructor
        /// </summary>
        /// <param name="data">The data related to the error.</param>
        /// <param name="innerException">The exception that occurred.</param>
        public ExceptionReceivedEventArgs(byte[] data, Exception innerException)
        {
            Data = data;
            InnerException = innerException;
        }
    }
    /// <summary>
    /// Parameter of the ProgressChangedEventHandler
    /// </summary>
    public class ProgressChangedEventArgs
    {
        /// <summary>
        /// Constructor of the ProgressChangedEventArgs
        /// </summary>
        /// <param name="status">The progress status.</param>
        /// <param name="current">The current repetition.</param>
        /// <param name="total">The total repetitions.</param>
        public ProgressChangedEventArgs(ProgressStatuses status, int current, int total)
        {
            ProgressStatus = status;
            Current = current;
            Total = total;
        }

        private ProgressStatuses mProgressStatus;
        /// <summary>
        /// ProcessStatus
        /// </summary>
        public ProgressStatuses ProgressStatus
        {
            get { return mProgressStatus; }
            set { mProgressStatus = value; }
        }

        private int mCurrent;
        /// <summary>
        /// Current repetition times 
        /// </summary>
        public int Current
        {
            get { return mCurrent; }
            set { mCurrent = value; }
        }

        private int mTotal;
        /// <summary>
        /// Total times of the process
        /// </summary>
        public int Total
        {
            get { return mTotal; }
            set { mTotal = value; }
        }

    }
    public class DataReceivedEventArgs : EventArgs
    {
        /// <summary>
        /// Holds the caller's array itself, not a copy; changing it after raising the event changes
        /// what handlers see.
        /// </summary>
        public byte[] Data;
        public DataReceivedEventArgs(byte[] data)
        {
            Data = data;
        }
    }

    public class NodeStatusChangedEventArgs : EventArgs
    {
        /// <summary>
        /// The array passed in is stored as is; handlers share it with the sender.
        /// </summary>
        public IDeviceInfo DeviceInfo;
        public byte[] Data;
        public byte SourceNodeId;
        public CommandTypes CommandType;
        public NodeStatuses Status;

        public NodeStatusChangedEventArgs(byte[] data, byte sourceNodeId, CommandTypes commandType, NodeStatuses status, IDeviceInfo deviceInfo)
        {
            Data = data;
            SourceNodeId = sourceNodeId;
            CommandType = commandType;
            Status = status;
            DeviceInfo = deviceInfo;
        }
    }
}
namespace Pridevex.ZWave.Exceptions
{
    /// <summary>
    /// An exception indicating that there was a problem with the serial port and not Serial API itself
    /// </summary>
    public class TransportLayerException : Exception
    {
        /// <summary>
        /// Default constructor do nothing
        /// </summary>
        public TransportLayerException()
        {
        }
        /// <summary>
        /// This constructor will be called when there are inner exceptions.
        /// </summary>
        /// <param name="describe">The error description.</param>
        /// <param name="innerException">The inner exception.</param>
        public TransportLayerException(string describe, Exception innerException)
            : base(describe, innerException)
        {
        }
        /// <summary>
        /// This constructor will be called when there are not inner exceptions.
        /// </summary>
        /// <param name="describe">The error description.</param>
        public TransportLayerException(string describe)
            : base(describe)
        {
        }
    }
    /// <summary>
    /// An exception indicating that there was a problem with Serial API
    /// </summary>
    public class ApplicationLayerException : Exception
    {
        public ApplicationLayerException()
        {
        }
        public ApplicationLayerException(String describe)
            : base(describe)
        {
        }
        public ApplicationLayerException(String describe, Exception innerException)
            : base(describe, innerException)
        {
        }
    }
    /// <summary>
    /// Derives from ApplicationLayerException, so handlers catching that type also receive this
    /// one.
    /// </summary>
    public class InvalidResponseSerialApiException : ApplicationLayerException
    {
        /// <summary>
        /// Only a parameterless constructor, so the exception carries the default message and no
        /// inner exception.
        /// </summary>
        public InvalidResponseSerialApiException() : base() { }
    }
}

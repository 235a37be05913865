/*
 * Unit tests for per-node command-class storage, loading protocol layers by type name, a 232-node
 * bit mask, a list that applies its changes through a synchronization context, and the text built
 * from Serial API payloads. In each command-class test, every store reads and writes one shared
 * byte array through its external-storage events, so a store made later reads back what an earlier
 * one wrote. The list tests run on a context that owns a single worker thread, and they record
 * which thread raised each change event. The parser tests compare exact strings, so spacing and
 * trailing separators matter.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using Pridevex.ZWave.Communication;
using Pridevex.ZWave.Devices;
using Pridevex.ZWave.Logging;
using Pridevex.ZWave.Runtime;
using Xunit;
using CommandTypes = Pridevex.ZWave.Communication.DataFrame.CommandType;

namespace Pridevex.ZWave.Tests
{
    public class CommandClassesStoreTests
    {
        /// <summary>
        /// Acts as the external storage; xUnit makes a new class instance for each test, so every
        /// test starts with this array all zeros.
        /// </summary>
        private byte[] storage = new byte[1024];

        /// <summary>
        /// Hooks the store's read and write events to the storage array before calling Load, so a
        /// store made later over the same array reads back what earlier stores wrote.
        /// </summary>
        private CommandClassesStore NewStore(uint maxClasses)
        {
            CommandClassesStore store = new CommandClassesStore(null, true, 0x10, maxClasses);
            store.GetExternalStorageBuffer += (offset, length) =>
            {
                byte[] buffer = new byte[length];
                Array.Copy(storage, offset, buffer, 0, length);
                return buffer;
            };
            store.PutExternalStorageBuffer += (offset, buffer, length) => Array.Copy(buffer, 0, storage, offset, length);
            store.Load();
            return store;
        }

        [Fact]
        public void StoredClassesAreLoadedBackByANewStore()
        {
            CommandClassesStore store = NewStore(4);
            Assert.True(store.Store(3, 0x20));
            Assert.True(store.Store(8, 0x20));
            // Node 8 gets a second class, and the loaded store lists both in the order they were
            // stored.
            Assert.True(store.Store(8, 0x25));

            CommandClassesStore loaded = NewStore(4);
            Assert.Equal(new byte[] { 0x20 }, loaded.CmdClasses(3));
            Assert.Equal(new byte[] { 0x20, 0x25 }, loaded.CmdClasses(8));
            Assert.True(loaded.IsSupported(8, 0x25));
            // 0x25 is in the table but was stored only for node 8, so node 3 does not support it.
            Assert.False(loaded.IsSupported(3, 0x25));
            Assert.False(loaded.IsSupported(3, 0x86));
            Assert.Empty(loaded.CmdClasses(4));
        }

        [Fact]
        public void AFullTableRefusesANewClassAndClearEmptiesIt()
        {
            CommandClassesStore store = NewStore(2);
            Assert.True(store.Store(2, 0x20));
            Assert.True(store.Store(2, 0x25));
            // With room for two classes, a third distinct class is refused.
            Assert.False(store.Store(2, 0x26));
            // 0x25 is already in the table, so another node can still take it without needing a
            // new entry.
            Assert.True(store.Store(5, 0x25));

            store.ClearEEPROMData();
            Assert.Empty(store.CmdClasses(2));
            Assert.Empty(NewStore(2).CmdClasses(5));
            // Clearing writes zeros over every byte of the backing array, and a new store loaded
            // from it finds nothing.
            Assert.All(storage, b => Assert.Equal(0, b));
            // The cleared store no longer holds the class, so storing it writes the table again.
            Assert.True(store.Store(16, 0x25));
            Assert.Equal(new byte[] { 0x25 }, NewStore(2).CmdClasses(16));
        }
    }

    public class RuntimeManagerTests
    {
        [Fact]
        public void LoadAssemblyCreatesTheNamedLayer()
        {
            ZWaveManager manager = new ZWaveManager();
            string dll = Path.Combine(AppContext.BaseDirectory, "Pridevex.ZWave.Communication.dll");
            // Each call names a layer slot, the assembly file and a type name, and the created
            // object lands in that slot of the manager.
            RuntimeManager.LoadAssembly(manager, RuntimeManager.Layers.FrameLayer, dll, "Pridevex.ZWave.Communication.FrameLayer");
            RuntimeManager.LoadAssembly(manager, RuntimeManager.Layers.SessionLayer, dll, "Pridevex.ZWave.Communication.SessionLayer");
            RuntimeManager.LoadAssembly(manager, RuntimeManager.Layers.ApplicationLayer, dll, "Pridevex.ZWave.Communication.ApplicationLayer");
            Assert.IsType<FrameLayer>(manager.FrameLayer);
            Assert.IsType<SessionLayer>(manager.SessionLayer);
            Assert.IsType<ApplicationLayer>(manager.ApplicationLayer);
            Assert.Null(manager.TransportLayer);
            // The created type must fit the slot, so naming a frame layer for the transport slot
            // fails with InvalidCastException, while the transport slot, never loaded, stays null.
            Assert.Throws<InvalidCastException>(() => RuntimeManager.LoadAssembly(manager, RuntimeManager.Layers.TransportLayer, dll, "Pridevex.ZWave.Communication.FrameLayer"));
        }
    }

    public class NodeMaskTests
    {
        [Fact]
        public void NodesAreOneBasedBitsOfTwentyNineBytes()
        {
            NodeMask mask = new NodeMask();
            // Nodes 1 to 232 map to bit (n-1)%8 of byte (n-1)/8, so node 10 is bit 1 of byte 1 and
            // node 232 is bit 7 of byte 28; 0 and 233 fall outside and Set returns false.
            Assert.True(mask.Set(1, true));
            Assert.True(mask.Set(10, true));
            Assert.True(mask.Set(232, true));
            Assert.False(mask.Set(0, true));
            Assert.False(mask.Set(233, true));
            Assert.True(mask.Get(10) && mask.Get(232) && mask.Get(1));
            Assert.False(mask.Get(9) || mask.Get(0) || mask.Get(233));
            mask.Set(10, false);
            Assert.False(mask.Get(10));
            Assert.True(mask.Get(1));

            byte[] bytes = new byte[29];
            // 0x02 in byte 1 is bit 1, which is node 10 by the same mapping.
            bytes[1] = 0x02;
            Assert.True(new NodeMask(bytes).Get(10));
            Assert.False(new NodeMask(new byte[] { 0xFF }).Get(1));
            mask.Clear();
            Assert.False(mask.Get(1));
        }
    }

    public class ThreadedBindingListTests
    {
        /// <summary>Runs posted work on one thread of its own, like a UI thread (Send on it runs at once).</summary>
        private class ThreadContext : SynchronizationContext
        {
            /// <summary>
            /// Work queue that the single worker thread drains first in, first out.
            /// </summary>
            private BlockingCollection<Action> work = new BlockingCollection<Action>();
            /// <summary>
            /// Exposed so the tests can compare each event's ManagedThreadId against this thread.
            /// </summary>
            public Thread Thread;
            public ThreadContext()
            {
                // GetConsumingEnumerable blocks until work arrives, so the loop never ends; as a
                // background thread it does not keep the test process alive.
                Thread = new Thread(() => { foreach (Action a in work.GetConsumingEnumerable()) a(); });
                Thread.IsBackground = true;
                Thread.Start();
            }
            public override void Post(SendOrPostCallback d, object state) { work.Add(() => d(state)); }
            public override void Send(SendOrPostCallback d, object state)
            {
                // A Send made from the worker itself runs inline, because queueing it and then
                // waiting would block the only thread that could run it.
                if (Thread.CurrentThread == Thread)
                {
                    d(state);
                    return;
                }
                using (ManualResetEventSlim done = new ManualResetEventSlim())
                {
                    // The caller blocks until the worker has run the callback and set the event,
                    // which makes Send synchronous.
                    work.Add(() => { d(state); done.Set(); });
                    done.Wait();
                }
            }
        }

        private ThreadContext context = new ThreadContext();
        private ThreadedBindingList<int> list = new ThreadedBindingList<int>();
        private List<int> changedOn = new List<int>();

        public ThreadedBindingListTests()
        {
            list.Ctx = context;
            // Records the thread on which each ListChanged event runs; the lock guards the shared
            // list against concurrent handlers.
            list.ListChanged += (s, e) => { lock (changedOn) changedOn.Add(Thread.CurrentThread.ManagedThreadId); };
        }

        private void WaitForCount(int count)
        {
            // Polls up to 200 times with 10 ms sleeps, about two seconds, then asserts, so a
            // timeout shows as a count mismatch.
            for (int i = 0; i < 200 && list.Count != count; i++) Thread.Sleep(10);
            Assert.Equal(count, list.Count);
        }

        [Fact]
        public void DirectModeAppliesChangesOnTheContextThread()
        {
            // Traced: [1], then [1,2], Insert gives [3,1,2], the setter gives [3,4,2] and
            // RemoveAt(2) leaves [3,4]; in this mode the count is right at once, with no waiting.
            list.Add(1);
            list.Add(2);
            list.Insert(0, 3);
            list[1] = 4;
            list.RemoveAt(2);
            Assert.Equal(2, list.Count);
            Assert.Equal(new[] { 3, 4 }, new[] { list[0], list[1] });
            Assert.NotEmpty(changedOn);
            Assert.All(changedOn, id => Assert.Equal(context.Thread.ManagedThreadId, id));
            list.Clear();
            Assert.Equal(0, list.Count);
        }

        [Fact]
        public void AsyncModePostsTheChanges()
        {
            // Posted changes run later on the worker, so the test waits for the count; the order
            // holds because the worker runs posts first in, first out.
            list.IsAsyncModel = true;
            list.Add(1);
            list.Add(2);
            list.Insert(0, 3);
            WaitForCount(3);
            Assert.Equal(new[] { 3, 1, 2 }, new List<int>(list));
            Assert.All(changedOn, id => Assert.Equal(context.Thread.ManagedThreadId, id));
        }

        [Fact]
        public void QueuedModeAppliesTheChangesInOrder()
        {
            list.IsQueuedModel = true;
            for (int i = 0; i < 5; i++) list.Add(i);
            WaitForCount(5);
            Assert.Equal(new[] { 0, 1, 2, 3, 4 }, new List<int>(list));
            // Clear is queued behind the adds, so the count is awaited again.
            list.Clear();
            WaitForCount(0);
            Assert.All(changedOn, id => Assert.Equal(context.Thread.ManagedThreadId, id));
            // AddNew hands back the item it made, though the insert itself is queued.
            Assert.Equal(0, list.AddNew());
            WaitForCount(1);
        }
    }

    public class SerialApiParserTests
    {
        [Fact]
        public void SendDataAndGetRandomAreReadInBothDirections()
        {
            // In the first payload 0x03 is the data length: it is not printed itself but makes
            // pData take the next three bytes, with txOptions and funcID after them.
            Assert.Equal("nodeID=02; pData=20 01 FF ; txOptions=05; funcID=0A; ",
                SerialApiParser.GetParameterString(0x13, new byte[] { 0x02, 0x03, 0x20, 0x01, 0xFF, 0x05, 0x0A }, true, true));
            // With the flags set differently, the same function reads a one-byte return value or
            // funcID and txStatus, so the flags choose which layout is parsed.
            Assert.Equal("RetVal=01; ", SerialApiParser.GetParameterString(0x13, new byte[] { 0x01 }, false, false));
            Assert.Equal("funcID=0A; txStatus=00; ", SerialApiParser.GetParameterString(0x13, new byte[] { 0x0A, 0x00 }, false, true));
            Assert.Equal("noRandomBytes=03; ", SerialApiParser.GetParameterString(0x1C, new byte[] { 0x03 }, true, true));
            Assert.Equal("randomGenerationSuccess=01; noRandomGenerated=A1 B2 C3 ; ",
                SerialApiParser.GetParameterString(0x1C, new byte[] { 0x01, 0x03, 0xA1, 0xB2, 0xC3 }, false, false));
            // 0x14 starts with a node count, here 2, and prints the nodes 2 and 9 as three-digit
            // decimals before the same data layout as 0x13.
            Assert.Equal("pNodeIDList=002 009 ; pData=20 01 FF ; txOptions=05; funcID=0A; ",
                SerialApiParser.GetParameterString(0x14, new byte[] { 0x02, 0x02, 0x09, 0x03, 0x20, 0x01, 0xFF, 0x05, 0x0A }, true, true));
        }

        [Fact]
        public void InitDataListsTheNodesOfItsMask()
        {
            // Traced: ver 05, capabilities 08, then 02 mask bytes, 05 and 80; 05 sets bits 0 and
            // 2, which are nodes 1 and 3, and 80 sets bit 7 of the second byte, which is node 16.
            // The trailing 03 01 are left unchecked by StartsWith.
            string text = SerialApiParser.GetParameterString(0x02, new byte[] { 0x05, 0x08, 0x02, 0x05, 0x80, 0x03, 0x01 }, false, false);
            Assert.StartsWith("ver=05; capabilities=08; nodes=001 003 016", text);
        }

        [Fact]
        public void HeaderBytesGetTheirLabelsAndATruncatedPayloadGivesWhatWasRead()
        {
            // Ack, Nak and Can are labelled with their CommandType names, prefixed by the byte in
            // hex.
            Assert.Equal("06-Ack", SerialApiParser.GetApplicationString(0x06, new byte[] { 0x06 }, typeof(CommandTypes)));
            Assert.Equal("15-Nak", SerialApiParser.GetApplicationString(0x15, new byte[] { 0x15 }, typeof(CommandTypes)));
            Assert.Equal("18-Can", SerialApiParser.GetApplicationString(0x18, new byte[] { 0x18 }, typeof(CommandTypes)));
            // A Nak carries no parameters, so its parameter text is empty.
            Assert.Equal("", SerialApiParser.GetParameterString(0x15, new byte[] { 0x15 }, true, false));
            // pData claims three bytes but only one is present, and the text stops after what was
            // read instead of failing.
            Assert.Equal("nodeID=02; pData=20 ", SerialApiParser.GetParameterString(0x13, new byte[] { 0x02, 0x03, 0x20 }, true, true));
            // The label depends only on the function byte, not on the payload.
            Assert.Equal("13-CmdZWaveSendData", SerialApiParser.GetApplicationString(0x13, new byte[] { 0x02 }, typeof(CommandTypes)));
        }
    }
}

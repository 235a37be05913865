// Stand-in for the Z-Wave controller device: a plain program that sits on the device end of a
// serial line (a socat pseudo-terminal pair) and answers the Serial API commands that the
// project's ApplicationLayer sends, from a small network it keeps in memory. It is not a Z-Wave
// controller and has no radio; it lets the project's code run where no device is at hand.
//
//   dotnet run --project stubs/ZWaveController -- --port /tmp/zwave-device
//       [--library 2] [--version "Z-Wave 4.05"] [--chip 5] [--rev 0]
using System;
using System.Collections.Generic;
using System.IO.Ports;
using System.Linq;
using System.Text;
using System.Threading;

namespace ZWaveControllerStandIn
{
    /// <summary>A device in the stand-in's network, with the protocol info the host reads.</summary>
    public class Device
    {
        public byte Id, Capability, Security, Reserved, Basic, Generic, Specific, Value;
        public byte[] Classes = new byte[0];
        public bool Failed, Virtual;

        public bool Listening { get { return (Capability & 0x80) != 0; } }

        public Device(byte id, byte capability, byte basic, byte generic, byte specific, params byte[] classes)
        {
            Id = id; Capability = capability; Security = 0x16; Basic = basic; Generic = generic; Specific = specific;
            Classes = classes;
        }
    }

    public class ZWaveController
    {
        // Frame bytes and frame types of the Serial API.
        const byte SOF = 0x01, ACK = 0x06, NAK = 0x15, REQ = 0x00, RES = 0x01;
        // Transmit statuses.
        const byte TX_OK = 0x00, TX_NO_ACK = 0x01, TX_FAIL = 0x02, TX_NO_ROUTE = 0x04;

        /// <summary>The function ids this stand-in answers; its capability bitmap lists them.</summary>
        static readonly byte[] Served =
        {
            0x02, 0x03, 0x05, 0x06, 0x07, 0x08, 0x10, 0x12, 0x13, 0x14, 0x15, 0x16, 0x17, 0x18,
            0x20, 0x21, 0x22, 0x23, 0x24, 0x29, 0x2A, 0x2B, 0x2C, 0x2D, 0x30, 0x31, 0x32,
            0x41, 0x42, 0x44, 0x45, 0x46, 0x47, 0x48, 0x4A, 0x4B, 0x4C, 0x4D, 0x50, 0x51, 0x52,
            0x53, 0x54, 0x55, 0x56, 0x57, 0x59, 0x60, 0x61, 0x62, 0x63, 0x83, 0x84, 0x90, 0x95,
            0xA0, 0xA2, 0xA3, 0xA4, 0xA5, 0xA6, 0xD0, 0xF2, 0xF3
        };

        public byte Library = 0x02;
        public string Version = "Z-Wave 4.05";
        public byte ChipType = 0x05, ChipRev = 0x00;
        public uint HomeId = 0xC0DE0001;
        public byte OwnId = 0x01;
        public byte SucNodeId, SucCapabilities, PowerLevel, RfReceiveMode = 0x01;
        public bool SucEnabled, Promiscuous;
        public readonly SortedDictionary<byte, Device> Nodes = new SortedDictionary<byte, Device>();
        public readonly byte[] Memory = new byte[65536];
        public readonly byte[] ExtMemory = new byte[65536];
        public readonly Dictionary<byte, byte[]> Config = new Dictionary<byte, byte[]>();

        byte ackTimeout = 0x0F, byteTimeout = 0x0A;
        int clockBase;              // minutes of the week the clock was set to
        DateTime clockSetAt = DateTime.Now;
        Device inclusion;           // the device being added or removed, with the mode's command
        byte inclusionCmd, inclusionFuncId;
        int testRun;                // bumped to stop a running Serial API test

        readonly string portName;
        SerialPort port;
        Thread thread;
        volatile bool running;

        public ZWaveController(string portName)
        {
            this.portName = portName;
            SetDefaults();
        }

        void SetDefaults()
        {
            Nodes.Clear();
            Nodes[OwnId] = new Device(OwnId, 0x80, 0x02, 0x02, 0x01, 0x20, 0x86);
            // A listening binary switch and a sleeping binary sensor.
            Nodes[2] = new Device(2, 0x80, 0x04, 0x10, 0x01, 0x20, 0x25, 0x86);
            Nodes[3] = new Device(3, 0x00, 0x04, 0x20, 0x01, 0x20, 0x30, 0x80, 0x84);
            SucNodeId = 0;
            Config.Clear();
            Config[0xF2] = new byte[16];
            Config[0xF3] = new byte[16];
            SetConfigDefaults();
        }

        public static void Main(string[] args)
        {
            string portName = "/tmp/zwave-device";
            Dictionary<string, string> options = new Dictionary<string, string>();
            for (int i = 0; i + 1 < args.Length; i += 2)
                options[args[i]] = args[i + 1];
            if (options.ContainsKey("--port")) portName = options["--port"];
            ZWaveController controller = new ZWaveController(portName);
            if (options.ContainsKey("--library")) controller.Library = byte.Parse(options["--library"]);
            if (options.ContainsKey("--version")) controller.Version = options["--version"];
            if (options.ContainsKey("--chip")) controller.ChipType = byte.Parse(options["--chip"]);
            if (options.ContainsKey("--rev")) controller.ChipRev = byte.Parse(options["--rev"]);
            controller.Start();
            Console.WriteLine("Z-Wave controller stand-in on " + portName + ", library " + controller.Library);
            Thread.Sleep(Timeout.Infinite);
        }

        #region Line

        public void Start()
        {
            port = new SerialPort(portName, 115200, Parity.None, 8, StopBits.One);
            port.ReadTimeout = 100;
            port.Open();
            running = true;
            thread = new Thread(Receive);
            thread.IsBackground = true;
            thread.Start();
        }

        public void Stop()
        {
            running = false;
            thread.Join();
            port.Close();
        }

        void Receive()
        {
            List<byte> input = new List<byte>();
            byte[] buffer = new byte[256];
            // The host sends a frame again, unasked, when a frame reaches it before the ACK of its
            // own: the same frame with no ACK from the host between the two is that copy.
            byte[] last = null;
            bool ackSinceLast = false;
            while (running)
            {
                int n;
                try { n = port.Read(buffer, 0, buffer.Length); }
                catch (TimeoutException) { continue; }
                catch (Exception) { if (running) throw; return; }
                for (int i = 0; i < n; i++) input.Add(buffer[i]);

                while (input.Count > 0)
                {
                    if (input[0] != SOF)
                    {
                        // The host's ACK, NAK and CAN need no answer.
                        ackSinceLast |= input[0] == ACK;
                        input.RemoveAt(0);
                        continue;
                    }
                    if (input.Count < 2 || input.Count < input[1] + 2)
                        break;
                    byte[] frame = input.GetRange(0, input[1] + 2).ToArray();
                    input.RemoveRange(0, frame.Length);
                    if (Checksum(frame, 1, frame.Length - 2) != frame[frame.Length - 1])
                    {
                        Write(new[] { NAK });
                        continue;
                    }
                    Write(new[] { ACK });
                    if (last != null && !ackSinceLast && last.SequenceEqual(frame))
                        continue;
                    last = frame;
                    ackSinceLast = false;
                    lock (this)
                        Handle(frame[3], frame.Skip(4).Take(frame.Length - 5).ToArray());
                }
            }
        }

        static byte Checksum(byte[] data, int start, int count)
        {
            byte sum = 0xFF;
            for (int i = start; i < start + count; i++) sum ^= data[i];
            return sum;
        }

        void Write(byte[] data)
        {
            lock (port)
                port.Write(data, 0, data.Length);
        }

        void Send(byte type, byte cmd, params byte[] payload)
        {
            byte[] frame = new byte[payload.Length + 5];
            frame[0] = SOF;
            frame[1] = (byte)(payload.Length + 3);
            frame[2] = type;
            frame[3] = cmd;
            payload.CopyTo(frame, 4);
            frame[frame.Length - 1] = Checksum(frame, 1, frame.Length - 2);
            Write(frame);
        }

        void Response(byte cmd, params byte[] payload) { Send(RES, cmd, payload); }
        void Request(byte cmd, params byte[] payload) { Send(REQ, cmd, payload); }

        /// <summary>
        /// Sends frames the device makes on its own after the host has taken its reply, a short
        /// while apart. A thread of its own, so that its waits hold no thread of the host's pool.
        /// </summary>
        void Later(params Action[] steps)
        {
            Thread later = new Thread(() =>
            {
                foreach (Action step in steps)
                {
                    Thread.Sleep(150);
                    lock (this)
                        step();
                }
            });
            later.IsBackground = true;
            later.Start();
        }

        #endregion

        #region Network

        Device Node(byte id)
        {
            Device d;
            return Nodes.TryGetValue(id, out d) ? d : null;
        }

        /// <summary>How a frame to the node goes: it must be there, listening and not failed.</summary>
        byte Transmit(byte id)
        {
            Device d = Node(id);
            if (d == null) return TX_NO_ACK;
            return d.Listening && !d.Failed ? TX_OK : TX_NO_ACK;
        }

        byte Route(params byte[] ids)
        {
            foreach (byte id in ids)
                if (Node(id) == null) return TX_NO_ROUTE;
            return Transmit(ids[0]);
        }

        byte FreeId()
        {
            byte id = 1;
            while (Nodes.ContainsKey(id)) id++;
            return id;
        }

        byte[] NodeMask(Func<Device, bool> which)
        {
            byte[] mask = new byte[29];
            foreach (Device d in Nodes.Values)
                if (which(d)) mask[(d.Id - 1) >> 3] |= (byte)(1 << ((d.Id - 1) & 7));
            return mask;
        }

        static byte[] Concat(params object[] parts)
        {
            List<byte> all = new List<byte>();
            foreach (object part in parts)
            {
                if (part is byte[]) all.AddRange((byte[])part);
                else all.Add(Convert.ToByte(part));
            }
            return all.ToArray();
        }

        byte[] NodeInfo(Device d)
        {
            return Concat((byte)(d.Classes.Length + 3), d.Basic, d.Generic, d.Specific, d.Classes);
        }

        /// <summary>
        /// A device acts on the data it is sent: SET stores the value, GET answers with a REPORT
        /// as an ApplicationCommandHandler frame.
        /// </summary>
        void Deliver(byte id, byte[] data)
        {
            Device d = Node(id);
            if (d == null || !d.Listening || d.Failed || data.Length < 2) return;
            if ((data[0] != 0x20 && data[0] != 0x25) || !d.Classes.Contains(data[0])) return;
            if (data[1] == 0x01 && data.Length > 2)
                d.Value = data[2];
            else if (data[1] == 0x02)
                Later(() => Request(0x04, 0x00, d.Id, 0x03, data[0], 0x03, d.Value));
        }

        int ClockMinutes()
        {
            return (clockBase + (int)(DateTime.Now - clockSetAt).TotalMinutes) % (7 * 24 * 60);
        }

        /// <summary>
        /// Minutes since Sunday 00:00 of [weekday, hour, minute]. The host's weekday byte counts
        /// Sunday to Tuesday as +1 to +3, Wednesday as 0 and Thursday to Saturday as -3 to -1.
        /// </summary>
        static int WeekMinutes(byte[] p)
        {
            int weekday = (sbyte)p[0];
            int day = weekday > 0 ? weekday - 1 : weekday == 0 ? 3 : weekday + 7;
            return (day * 24 + p[1]) * 60 + p[2];
        }

        /// <summary>The host's weekday byte for a day counted from Sunday 0 to Saturday 6.</summary>
        static byte Weekday(int day)
        {
            return (byte)(day < 3 ? day + 1 : day == 3 ? 0 : day - 7);
        }

        #endregion

        /// <summary>Answers one request from the host; p is its payload.</summary>
        void Handle(byte cmd, byte[] p)
        {
            byte f = p.Length > 0 ? p[p.Length - 1] : (byte)0;
            switch (cmd)
            {
                case 0x02: // GetInitData
                    Response(cmd, Concat(0x05, (byte)(SucNodeId == OwnId ? 0x08 : 0x00), 29,
                        NodeMask(d => true), ChipType, ChipRev));
                    break;
                case 0x05: // GetControllerCapabilities
                    Response(cmd, (byte)(0x08 | (SucNodeId == OwnId ? 0x10 : 0) | (SucEnabled && (SucCapabilities & 0x01) != 0 ? 0x04 : 0)));
                    break;
                case 0x06: // SerialApiSetTimeouts
                    Response(cmd, ackTimeout, byteTimeout);
                    ackTimeout = p[0];
                    byteTimeout = p[1];
                    break;
                case 0x07: // SerialApiGetCapabilities
                    byte[] functions = new byte[32];
                    foreach (byte id in Served) functions[(id - 1) >> 3] |= (byte)(1 << ((id - 1) & 7));
                    Response(cmd, Concat(0x01, 0x00, 0x00, 0x00, 0x00, 0x01, 0x00, 0x01, functions));
                    break;
                case 0x08: // SerialApiSoftReset
                case 0x16: // SendDataAbort
                    Request(cmd, f);
                    break;
                case 0x15: // GetVersion
                    Response(cmd, Concat(Encoding.ASCII.GetBytes(Version.PadRight(11).Substring(0, 11)), 0x00, Library));
                    break;
                case 0x13: // SendData
                case 0x18: // SendDataMeta
                {
                    byte[] data = p.Skip(2).Take(p[1]).ToArray();
                    Response(cmd, 0x01);
                    Request(cmd, f, Transmit(p[0]));
                    Deliver(p[0], data);
                    break;
                }
                case 0x14: // SendDataMulti
                {
                    byte[] ids = p.Skip(1).Take(p[0]).ToArray();
                    byte[] data = p.Skip(2 + p[0]).Take(p[1 + p[0]]).ToArray();
                    Response(cmd, 0x01);
                    Request(cmd, f, ids.All(id => Transmit(id) == TX_OK) ? TX_OK : TX_NO_ACK);
                    foreach (byte id in ids) Deliver(id, data);
                    break;
                }
                case 0x45: // ReplicationSendData
                    Response(cmd, 0x01);
                    Request(cmd, f, Transmit(p[0]));
                    break;
                case 0x59: // RediscoveryNeeded
                    Response(cmd, 0x01);
                    if (Transmit(p[0]) == TX_OK)
                    {
                        Request(cmd, f, 0x05);
                        Request(cmd, f, 0x00);
                    }
                    else
                        Request(cmd, f, 0x04);
                    break;
                case 0x48: // RequestNodeNeighborUpdate
                    Request(cmd, f, 0x21);
                    Request(cmd, f, (byte)(Transmit(p[0]) == TX_OK ? 0x22 : 0x23));
                    break;
                case 0x53: // RequestNetworkUpdate
                    Response(cmd, 0x01);
                    Request(cmd, f, (byte)(SucNodeId != 0 ? 0x00 : 0x01));
                    break;
                case 0x60: // RequestNodeInfo
                {
                    Device d = Node(p[0]);
                    Response(cmd, 0x01);
                    if (d != null && Transmit(d.Id) == TX_OK)
                        Later(() => Request(0x49, Concat(0x84, d.Id, NodeInfo(d))));
                    else
                        Later(() => Request(0x49, 0x81, 0x00, 0x00));
                    break;
                }
                case 0x46: // AssignReturnRoute
                    Response(cmd, 0x01);
                    Request(cmd, f, Route(p[0], p[1]));
                    break;
                case 0x47: // DeleteReturnRoute
                case 0x55: // DeleteSucReturnRoute
                    Response(cmd, 0x01);
                    Request(cmd, f, Route(p[0]));
                    break;
                case 0x51: // AssignSucReturnRoute
                    Response(cmd, 0x01);
                    Request(cmd, f, SucNodeId == 0 ? TX_FAIL : Route(p[0], SucNodeId));
                    break;
                case 0x54: // SetSucNodeId
                {
                    byte result = (byte)(Node(p[0]) != null && Transmit(p[0]) == TX_OK ? 0x05 : 0x06);
                    if (result == 0x05)
                        SucNodeId = p[1] != 0 ? p[0] : (byte)0;
                    Response(cmd, 0x01);
                    if (p.Length > 4)
                        Request(cmd, f, result);
                    break;
                }
                case 0x52: // EnableSuc
                    SucEnabled = p[0] != 0;
                    SucCapabilities = p[1];
                    Response(cmd, 0x01);
                    break;
                case 0x56: // GetSucNodeId
                    Response(cmd, SucNodeId);
                    break;
                case 0x57: // SendSucId
                    Response(cmd, 0x01);
                    Request(cmd, f, SucNodeId == 0 ? TX_FAIL : Transmit(p[0]));
                    break;
                case 0x20: // MemoryGetId
                    Response(cmd, (byte)(HomeId >> 24), (byte)(HomeId >> 16), (byte)(HomeId >> 8), (byte)HomeId, OwnId);
                    break;
                case 0x21: // MemoryGetByte
                    Response(cmd, Memory[(p[0] << 8) | p[1]]);
                    break;
                case 0x22: // MemoryPutByte
                    Memory[(p[0] << 8) | p[1]] = p[2];
                    Response(cmd, 0x01);
                    break;
                case 0x23: // MemoryGetBuffer
                    Response(cmd, Memory.Skip((p[0] << 8) | p[1]).Take(p[2]).ToArray());
                    break;
                case 0x24: // MemoryPutBuffer
                    Array.Copy(p, 4, Memory, (p[0] << 8) | p[1], (p[2] << 8) | p[3]);
                    Response(cmd, 0x01);
                    Request(cmd, f);
                    break;
                case 0x2C: // NVM_ext_read_long_byte
                    Response(cmd, ExtMemory[(p[1] << 8) | p[2]]);
                    break;
                case 0x2D: // NVM_ext_write_long_byte
                    ExtMemory[(p[1] << 8) | p[2]] = p[3];
                    Response(cmd, 0x01);
                    break;
                case 0x2A: // NVM_ext_read_long_buffer
                    Response(cmd, ExtMemory.Skip((p[1] << 8) | p[2]).Take((p[3] << 8) | p[4]).ToArray());
                    break;
                case 0x2B: // NVM_ext_write_long_buffer
                    Array.Copy(p, 5, ExtMemory, (p[1] << 8) | p[2], (p[3] << 8) | p[4]);
                    Response(cmd, 0x01);
                    break;
                case 0xF2: // Set_Config: id, length, value; FF 81 sets the defaults
                    if (p[0] == 0xFF)
                        SetConfigDefaults();
                    else
                        Config[p[0]] = p.Skip(2).Take(p[1]).ToArray();
                    Response(cmd, 0x01);
                    break;
                case 0xF3: // Get_Config: the values of the ids asked for, one after another
                    Response(cmd, p.SelectMany(id => Config.ContainsKey(id) ? Config[id] : new byte[0]).ToArray());
                    break;
                case 0x84: // StoreHomeId: home id, most significant byte first, then the own node id
                {
                    HomeId = (uint)((p[0] << 24) | (p[1] << 16) | (p[2] << 8) | p[3]);
                    Device own = Nodes[OwnId];
                    Nodes.Remove(OwnId);
                    OwnId = own.Id = p[4];
                    Nodes[OwnId] = own;
                    break;
                }
                case 0x29: // NVM_GetManufacture
                    Response(cmd, Concat(ChipType, ChipRev, (byte)(HomeId >> 24), (byte)(HomeId >> 16), (byte)(HomeId >> 8), (byte)HomeId));
                    break;
                case 0x42: // SetDefault: a new network holding the controller alone
                    HomeId = (uint)new Random().Next() | 0x80000000;
                    Nodes.Clear();
                    OwnId = 0x01;
                    Nodes[OwnId] = new Device(OwnId, 0x80, 0x02, 0x02, 0x01, 0x20, 0x86);
                    SucNodeId = 0;
                    Request(cmd, f);
                    break;
                case 0x10: // SetRFReceiveMode
                    RfReceiveMode = p[0];
                    break;
                case 0x17: // RFPowerLevelSet
                    PowerLevel = p[0];
                    Response(cmd, PowerLevel);
                    break;
                case 0xD0: // SetPromiscuousMode
                    Promiscuous = p[0] != 0;
                    break;
                case 0x30: // ClockSet
                    clockBase = WeekMinutes(p);
                    clockSetAt = DateTime.Now;
                    Response(cmd, 0x01);
                    break;
                case 0x31: // ClockGet
                {
                    int m = ClockMinutes();
                    Response(cmd, Weekday(m / (24 * 60)), (byte)(m / 60 % 24), (byte)(m % 60));
                    break;
                }
                case 0x32: // ClockCompare: 0 when equal, 1 when the time given has passed, 2 when it is to come
                {
                    int given = WeekMinutes(p), now = ClockMinutes();
                    Response(cmd, (byte)(given == now ? 0 : given < now ? 1 : 2));
                    break;
                }
                case 0x41: // GetNodeProtocolInfo
                {
                    Device d = Node(p[0]);
                    if (d == null)
                        Response(cmd, 0, 0, 0, 0, 0, 0);
                    else
                        Response(cmd, d.Capability, d.Security, d.Reserved, d.Basic, d.Generic, d.Specific);
                    break;
                }
                case 0x83: // StoreNodeInfo
                {
                    Device d = Node(p[0]) ?? (Nodes[p[0]] = new Device(p[0], 0, 0, 0, 0));
                    d.Capability = p[1]; d.Security = p[2]; d.Reserved = p[3]; d.Basic = p[4]; d.Generic = p[5]; d.Specific = p[6];
                    Response(cmd, 0x01);
                    Request(cmd, 0x00);
                    break;
                }
                case 0x03: // SerialApiApplNodeInformation: the controller's own node info
                {
                    Device own = Nodes[OwnId];
                    own.Capability = (byte)(p[0] != 0 ? 0x80 : 0x00);
                    own.Generic = p[1];
                    own.Specific = p[2];
                    own.Classes = p.Skip(4).Take(p[3]).ToArray();
                    break;
                }
                case 0x12: // SendNodeInformation
                    Request(cmd, f, p[0] == 0xFF ? TX_OK : Transmit(p[0]));
                    break;
                case 0x4A: // AddNodeToNetwork
                case 0x4C: // CreateNewPrimary
                case 0x4D: // ControllerChange
                    Include(cmd, p);
                    break;
                case 0x4B: // RemoveNodeFromNetwork
                    Exclude(p);
                    break;
                case 0x50: // SetLearnMode: the controller joins again under its own id
                    if (p[0] != 0)
                        Later(() => Request(cmd, 0x00, 0x06, OwnId));
                    break;
                case 0x61: // RemoveFailedNodeId
                {
                    Device d = Node(p[0]);
                    if (d == null || !d.Failed)
                        Response(cmd, 0x08);
                    else
                    {
                        Nodes.Remove(d.Id);
                        Response(cmd, 0x00);
                        Request(cmd, f, 0x01);
                    }
                    break;
                }
                case 0x62: // IsFailedNode
                {
                    Device d = Node(p[0]);
                    Response(cmd, (byte)(d != null && d.Failed ? 1 : 0));
                    break;
                }
                case 0x63: // ReplaceFailedNode: a failed node is replaced, any other is refused
                {
                    Device d = Node(p[0]);
                    if (d != null && d.Failed)
                    {
                        d.Failed = false;
                        Later(() => Request(cmd, 0x06, d.Id));
                    }
                    else
                        Later(() => Request(cmd, p[0]));
                    break;
                }
                case 0x95: // SerialApiTest
                    Test(p, f);
                    break;
                case 0xA0: // SerialApiSlaveNodeInfo: a virtual node's node info
                {
                    Device d = Node(p[0]);
                    if (d != null && d.Virtual)
                    {
                        d.Capability = (byte)(p[1] != 0 ? 0x80 : 0x00);
                        d.Generic = p[2];
                        d.Specific = p[3];
                        d.Classes = p.Skip(5).Take(p[4]).ToArray();
                    }
                    break;
                }
                case 0xA2: // SendSlaveNodeInfo
                case 0xA3: // SendSlaveData
                {
                    Device source = Node(p[0]);
                    Response(cmd, 0x01);
                    Request(cmd, f, source != null && source.Virtual ? Transmit(p[1]) : TX_FAIL);
                    break;
                }
                case 0xA4: // SetSlaveLearnMode: 2 adds a virtual node, 3 removes one
                    SlaveLearn(p, f);
                    break;
                case 0xA5: // GetVirtualNodes
                    Response(cmd, NodeMask(d => d.Virtual));
                    break;
                case 0xA6: // IsVirtualNode
                {
                    Device d = Node(p[0]);
                    Response(cmd, (byte)(d != null && d.Virtual ? 1 : 0));
                    break;
                }
                default:
                    // 0x44 ReplicationCommandComplete, 0x90 LockRoutes and
                    // anything unknown: the ACK is all.
                    break;
            }
        }

        void SetConfigDefaults()
        {
            Config[0xDC] = new byte[] { 0x00 };
            Config[0x51] = new byte[] { 0x01 };
            Config[0xFC] = new byte[] { 0x01 };
        }

        /// <summary>
        /// Add, new primary and controller change: the call is answered with LearnReady; a device
        /// then shows up (NodeFound, AddingRemoving with its node info, ProtocolDone) and the
        /// stop mode ends it with Done, the device holding the lowest free id.
        /// </summary>
        void Include(byte cmd, byte[] p)
        {
            bool sequenced = p.Length > 1;
            byte f = sequenced ? p[1] : inclusionFuncId;
            if ((p[0] & 0x0F) == 0x05 || (p[0] & 0x0F) == 0x06)
            {
                Device added = inclusion;
                inclusion = null;
                if (added == null || inclusionCmd != cmd)
                {
                    if (sequenced) Request(cmd, f, 0x07, 0x00, 0x00);
                    return;
                }
                Nodes[added.Id] = added;
                if (sequenced) Request(cmd, f, 0x06, added.Id, 0x00);
                else Later(() => Request(cmd, f, 0x06, added.Id, 0x00));
                return;
            }
            bool controller = cmd != 0x4A || p[0] == 0x02;
            Device device = controller
                ? new Device(FreeId(), 0x80, 0x01, 0x02, 0x01, 0x20, 0x86)
                : new Device(FreeId(), 0x80, 0x04, 0x10, 0x01, 0x20, 0x25, 0x86);
            inclusion = device;
            inclusionCmd = cmd;
            inclusionFuncId = f;
            Request(cmd, f, 0x01, 0x00, 0x00);
            Later(() => Request(cmd, f, 0x02, 0x00, 0x00),
                  () => Request(cmd, Concat(f, (byte)(controller ? 0x04 : 0x03), device.Id, NodeInfo(device))),
                  () => Request(cmd, f, 0x05, device.Id, 0x00));
        }

        /// <summary>
        /// Remove: the call is answered with LearnReady; the device with the highest id (not the
        /// controller) then leaves, and Done reports it.
        /// </summary>
        void Exclude(byte[] p)
        {
            if (p.Length == 1)
                return;
            byte f = p[1];
            Device leaving = Nodes.Values.LastOrDefault(d => d.Id != OwnId && !d.Virtual);
            Request(0x4B, f, 0x01, 0x00);
            if (leaving == null)
            {
                Later(() => Request(0x4B, f, 0x07, 0x00));
                return;
            }
            Later(() => Request(0x4B, f, 0x02, 0x00),
                  () => Request(0x4B, Concat(f, 0x03, leaving.Id, NodeInfo(leaving))),
                  () => { Nodes.Remove(leaving.Id); Request(0x4B, f, 0x06, leaving.Id, 0x00); });
        }

        /// <summary>
        /// A device joins the network on its own: it takes the lowest free id and the controller
        /// reports it as an ApplicationControllerUpdate ADD_DONE.
        /// </summary>
        public byte JoinDevice()
        {
            lock (this)
            {
                Device d = new Device(FreeId(), 0x80, 0x04, 0x10, 0x01, 0x20, 0x25, 0x86);
                Nodes[d.Id] = d;
                Request(0x49, Concat(0x40, d.Id, NodeInfo(d)));
                return d.Id;
            }
        }

        void SlaveLearn(byte[] p, byte f)
        {
            if (p[1] == 0x02)
            {
                Device v = new Device(FreeId(), 0x80, 0x03, 0x10, 0x01, 0x20, 0x25);
                v.Virtual = true;
                Nodes[v.Id] = v;
                Request(0xA4, f, 0x01, 0x00, 0x00);
                Later(() => Request(0xA4, Concat(f, 0x00, 0x00, v.Id, (byte)(v.Classes.Length + 3), v.Basic, v.Classes)));
            }
            else if (p[1] == 0x03 && Node(p[0]) != null && Node(p[0]).Virtual)
            {
                Nodes.Remove(p[0]);
                Request(0xA4, f, 0x01, p[0], 0x00);
                Later(() => Request(0xA4, f, 0x00, p[0], 0x00));
            }
            else
                Request(0xA4, f, 0x00, 0x00, 0x00);
        }

        /// <summary>
        /// Serial API test: count rounds of one frame to each node of the mask, each reported, then
        /// a report that the test is done. Test command 0 stops a running test.
        /// </summary>
        void Test(byte[] p, byte f)
        {
            int run = ++testRun;
            if (p[0] == 0)
            {
                Request(0x95, f, 0x01);
                return;
            }
            byte testCmd = p[0];
            int count = (p[4] << 8) | p[5];
            byte[] mask = p.Skip(8).Take(p[7]).ToArray();
            List<byte> ids = new List<byte>();
            for (int i = 0; i < mask.Length * 8; i++)
                if ((mask[i >> 3] & (1 << (i & 7))) != 0) ids.Add((byte)(i + 1));
            Request(0x95, f, 0x01);
            List<Action> steps = new List<Action>();
            for (int round = 1; round <= count; round++)
            {
                int r = round;
                foreach (byte id in ids)
                    steps.Add(() => { if (run == testRun) Request(0x95, f, testCmd, 0x00, id, Transmit(id), (byte)r); });
            }
            steps.Add(() => { if (run == testRun) Request(0x95, f, testCmd, 0x01, 0x00, 0x00, (byte)count); });
            Later(steps.ToArray());
        }
    }
}

using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using Pridevex.ZWave.Communication;

namespace Pridevex.ZWave.Tests
{
    /// <summary>
    /// Test-side transport: records what the layers write and feeds bytes to their Read.
    /// Replies, when set, answers every written frame (host ACK/NAK bytes are not passed on).
    /// </summary>
    public class FakeTransport : ITransportLayer
    {
        private BlockingCollection<byte[]> input = new BlockingCollection<byte[]>();
        public readonly List<byte[]> Written = new List<byte[]>();
        public Func<byte[], IEnumerable<byte[]>> Replies;
        /// <summary>When set, Write fails as a closed port does.</summary>
        public bool Broken;

        public void Open(string connectionString) { }
        public void Close() { input.CompleteAdding(); }

        public int Write(byte[] buffer)
        {
            if (Broken) throw new ITransportLayerException("port closed");
            lock (Written) Written.Add((byte[])buffer.Clone());
            if (Replies != null && buffer.Length > 1)
                foreach (byte[] reply in Replies(buffer)) Feed(reply);
            return buffer.Length;
        }

        public int Read(byte[] buffer)
        {
            byte[] data;
            try { data = input.Take(); }
            catch (InvalidOperationException) { return 0; }
            Array.Copy(data, buffer, data.Length);
            return data.Length;
        }

        public TransportStatistics GetStatistics() { return new TransportStatistics(); }

        public void Feed(params byte[] data) { input.Add(data); }

        public byte[][] WrittenSnapshot() { lock (Written) return Written.ToArray(); }

        /// <summary>SOF frame with its checksum, computed here apart from DataFrame.</summary>
        public static byte[] Frame(byte type, byte cmd, params byte[] payload)
        {
            List<byte> f = new List<byte> { 0x01, (byte)(payload.Length + 3), type, cmd };
            f.AddRange(payload);
            byte chk = 0xFF;
            for (int i = 1; i < f.Count; i++) chk ^= f[i];
            f.Add(chk);
            return f.ToArray();
        }

        public static readonly byte[] Ack = { 0x06 };
    }
}

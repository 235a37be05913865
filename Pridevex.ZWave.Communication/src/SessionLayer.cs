/*
 * Sits between a frame layer and its callers and turns DataPackets into request DataFrames and
 * replies back into DataPackets. Open must run first: it opens the frame layer, registers this
 * object for received frames and creates the queue and statistics. Each request method takes
 * lock(this), records the expected command and request, sends through RequestWithNoResponse, then
 * blocks on DataPacketQueue.Dequeue. FrameReceived, called by the frame layer, queues frames whose
 * command matches the pending one and hands the others to the async callback. DataPacketQueue and
 * TimeoutEvent give a blocking wait that ends on a packet or when a one-shot timer fires.
 */
#region Using Statements
using System;
using Pridevex.ZWave.Logging;
#endregion

namespace Pridevex.ZWave.Communication
{

    //********************************************************
    //Summary
    //********************************************************

    // The SessionLayer class is the third layer in the ZWave protocol stack.
    //It is located between the Frame Layer and the Application Layer.

    //  The Session Layer Class contains logic for handling the message transfer between
    //  host and Serial API.


    public class SessionLayer : ISessionLayer, IFrameLayerAsyncCallback
    {

       

        #region Private Constants
        /// <summary>
        /// Passed through DataPacketQueue.Dequeue to the timer in TimeoutEvent, which counts
        /// milliseconds, so the overloads without a timeout wait 10 seconds for each reply.
        /// </summary>
        private const int DEFAULT_TIMEOUT = 10000;
        /// <summary>
        /// With MAX_SEQUENCE_NUMBER the SequenceNumber setter keeps the counter between 1 and 127;
        /// 0 is never handed out, and the send, receive and check code treats a sequence number of
        /// 0 as none.
        /// </summary>
        private const byte MIN_SEQUENCE_NUMBER = 0x01;
        private const byte MAX_SEQUENCE_NUMBER = 0x7F;
        #endregion

        #region Private Variables
        private IFrameLayer frameLayer;
        /// <summary>
        /// FrameReceived reads its SequenceNumber to decide whether a reply's first payload byte is
        /// a sequence number.
        /// </summary>
        private DataPacket request;
        /// <summary>
        /// Frames whose Command equals this value are taken as replies and queued; all other frames
        /// go to the async callback.
        /// </summary>
        private DataFrame.CommandType command;
        private byte sequenceNumber = MIN_SEQUENCE_NUMBER;
        private ISessionLayerAsyncCallback asyncCallback;
        private SessionStatistics stats;
        /// <summary>
        /// Created by Open; holds replies from FrameReceived until a request method takes them.
        /// </summary>
        private DataPacketQueue queue;
        private bool _IsReady;
        #endregion

        #region Session Layer Constructor
        public SessionLayer()
        {
            
        }
        #endregion

        #region Open Session Layer

        // Open Function
        public void Open(IFrameLayer frameLayer, ITransportLayer transportLayer, string connectionString)
        {
            if (frameLayer == null)
            {
                throw new ArgumentNullException("frameLayer");
            }
            // Every Open restarts the sequence at 1.
            sequenceNumber = MIN_SEQUENCE_NUMBER;
            this.frameLayer = frameLayer;
            frameLayer.Open(transportLayer, connectionString);
            // From here on the frame layer passes received frames to FrameReceived.
            frameLayer.SetCallbackHandler(this);
            queue = new DataPacketQueue();
            stats = new SessionStatistics();
        }

        #endregion

        #region Close Session Layer

        //Close Function
        public void Close()
        {
            // Only the frame layer is closed; the queue and counters stay until the next Open
            // replaces them.
            frameLayer.Close();
        }
        #endregion

        #region Statistics
        public SessionStatistics GetStatistics()
        {
            // Before Open, stats is null and lock throws ArgumentNullException. The new object is
            // built under the same lock FrameReceived uses for its counters.
            lock (stats)
            {
                return new SessionStatistics(stats);
            }
        }
        #endregion

        #region Callback Handler
        public void SetCallbackHandler(ISessionLayerAsyncCallback handler)
        {
            // With no handler set, frames that are not replies are dropped and not counted as
            // async packets.
            asyncCallback = handler;
        }
        #endregion

        #region Session Layer Methods: RequestWithNoResponse


        /// <summary>
        /// Sends one frame and returns frameLayer.Write's result without waiting for a reply.
        /// </summary>
        public bool RequestWithNoResponse(DataFrame.CommandType cmd, DataPacket request)
        {
            try
            {
                if (request == null)
                {
                    throw new ArgumentNullException("request");
                }


                DataFrame frame;
                // The request methods call this while already holding lock(this); Monitor locks
                // are re-entrant, so the nested lock succeeds and no other thread can send between
                // their setup and the write.
                lock (this)
                {
                    frame = new DataFrame();
                    frame.Type = DataFrame.FrameType.Request;
                    // The payload is the packet's bytes followed by its sequence number when above
                    // 0, e.g. bytes {0x10, 0x20} with sequence 5 go out as {0x10, 0x20, 0x05}.
                    frame.Command = cmd;

                    // Append Data packet to DataFrame payload
                    frame.AddPayload(request.GetPayload());

                    // Append sequence number to end of DataFrame Payload
                    if (request.SequenceNumber > 0)
                        frame.AddPayload(request.SequenceNumber);

                    //get stats object for updating
                    if (stats != null)
                    {
                        stats.transmittedPackets++;
                    }

                    // Write the data frame to the frame layer
                    return frameLayer.Write(frame);
                }
            }
            catch (FrameLayerException exp)
            {
                // The original exception is kept as the inner one. A throw from a catch block is
                // not caught by the next catch, which handles only other exceptions by printing
                // and rethrowing them.
                throw new FrameLayerException("Error in RequestWithNoRepsonse :" + exp.Message, exp);
            }
            catch(Exception e)
            {
                System.Console.WriteLine(e.Message);
                throw;
            }

        }
        #endregion

        #region Session Layer Methods: RequestWithResponse
        public TXStatus RequestWithResponse(DataFrame.CommandType cmd, DataPacket request, out DataPacket response)
        {
            if (request == null)
            {
                throw new ArgumentNullException("request");
            }
            // No sequence check and the 10-second default timeout.
            return RequestWithResponse(cmd, request, out response, false, DEFAULT_TIMEOUT);

        }


        public TXStatus RequestWithResponse(DataFrame.CommandType cmd, DataPacket request, out DataPacket response, bool sequenceCheck)
        {
            if (request == null)
            {
                throw new ArgumentNullException("request");
            }

            // Same as above but with the caller's sequence check.
            return RequestWithResponse(cmd, request, out response, sequenceCheck, DEFAULT_TIMEOUT);
        }


        public TXStatus RequestWithResponse(DataFrame.CommandType cmd, DataPacket request, out DataPacket response, bool sequenceCheck, int timeout)
        {
            if (request == null)
            {
                throw new ArgumentNullException("request");
            }

            lock (this)
            {
                // IsReady is cleared once the lock is held, so a call that ends while another
                // waits for the lock does not leave it false, and the waiting one clears it again.
                IsReady = false;
                if (sequenceCheck)
                {
                    // Post-increment hands out the current value and passes value+1 to the setter,
                    // e.g. at 5 the request gets 5 and the counter becomes 6; at 127 the request
                    // gets 127 and the counter wraps to 1.
                    request.SequenceNumber = SequenceNumber++;
                }
                // With lastDataFrame cleared, the first reply to this request is never taken for a
                // duplicate, and clearing the queue drops replies left over from an earlier
                // request.
                lastDataFrame = null;
                if (queue != null)
                {
                    queue.Clear();
                }

                // Both are set before the frame is written, so a reply that arrives right after
                // the write is already recognized by FrameReceived.
                command = cmd;
                this.request = request;

                //Send the data frame
                RequestWithNoResponse(cmd, request);

                // An out parameter must be assigned before it is passed by ref; it stays null when
                // the wait times out.
                response = null;

                // Wait for the response packet
                if (queue.Dequeue(timeout, ref response))
                {
                    // After a reply, or none, the command is set to None, so later frames of the
                    // same type go to the async callback, as in RequestWithMultipleResponses.
                    command = DataFrame.CommandType.None;

                    // A mismatched sequence returns ResMissing but the stale response is still
                    // passed out. A response with sequence number 0 is taken without a check, as
                    // in the multi-response methods.
                    if (sequenceCheck && response.SequenceNumber > 0 && response.SequenceNumber != request.SequenceNumber)
                    { 
                        IsReady = true;
                        return TXStatus.ResMissing; 
                    }
                }
                else
                {
                    command = DataFrame.CommandType.None;
                    lock (stats)
                    {
                        stats.receiveTimeouts++;
                    }
                    IsReady = true;
                    // A timeout gives NoAcknowledge with response left null.
                    return TXStatus.NoAcknowledge;
                }

                //Else everything is o.k. and we have received the response packet
                IsReady = true;
                return TXStatus.CompleteOk;
            }
        }

        public TXStatus RequestWithMultipleResponses(DataFrame.CommandType cmd, DataPacket request, ref DataPacket[] responses)
        {
            if (request == null)
            {
                throw new ArgumentNullException("request");
            }

            // No sequence check and the 10-second default timeout.
            return RequestWithMultipleResponses(cmd, request, ref responses, false, DEFAULT_TIMEOUT);
        }

        public TXStatus RequestWithMultipleResponses(DataFrame.CommandType cmd, DataPacket request, ref DataPacket[] responses, bool sequenceCheck)
        {
            if (request == null)
            {
                throw new ArgumentNullException("request");
            }

            return RequestWithMultipleResponses(cmd, request, ref responses, sequenceCheck, DEFAULT_TIMEOUT);
        }

        /// <summary>
        /// Waits for up to responses.Length replies, filling the caller's array in place; each wait
        /// gets the full timeout, so three slots at 10000 can take up to 30 seconds. Unlike
        /// RequestWithMultipleResponses, command keeps the value cmd after return, so later frames
        /// of that command still go to the queue until the next request clears it.
        /// </summary>
        public TXStatus RequestWithVariableResponses(DataFrame.CommandType cmd, DataPacket request, ref DataPacket[] responses, byte[] breakVal, bool sequenceCheck, int timeout)
        {
            if (request == null)
            {
                throw new ArgumentNullException("request");
            }

            if (responses == null)
            {
                throw new ArgumentNullException("responses");
            }
            
            lock (this)
            {
                IsReady = false;
                if (sequenceCheck)
                {
                    request.SequenceNumber = SequenceNumber++;
                }

                lastDataFrame = null;
                queue.Clear();

                command = cmd;
                this.request = request;

                // send the recenetly added command
                RequestWithNoResponse(cmd, request);

                // Wait for each response packet
                for (int i = 0; i < responses.Length; i++)
                {
                    // On an early return the slots after i keep whatever the caller put in them.
                    if (queue.Dequeue(timeout, ref responses[i]))
                    {
                        if (sequenceCheck &&
                            responses[i].SequenceNumber > 0 &&
                            responses[i].SequenceNumber != request.SequenceNumber)
                        {
                            IsReady = true;
                            return TXStatus.ResMissing;
                        }

                            // The first response is never checked against breakVal; from the
                            // second one on, a first payload byte equal to any breakVal entry ends
                            // the wait early with CompleteFail.
                            if (i > 0)
                            {
                                // With breakVal {0x00}, a second reply whose first payload byte is
                                // 0x00 returns CompleteFail with responses[0] and responses[1]
                                // filled.
                                for (int j = 0; j < breakVal.Length; j++)
                                {
                                    if (responses[i].GetPayload()[0] == breakVal[j])
                                    {
                                        IsReady = true;
                                        return TXStatus.CompleteFail;
                                    }
                                }
                            } 
                    }
                    else
                    {
                        lock (stats)
                        {
                            stats.receiveTimeouts++;
                        }

                        IsReady = true;
                        return TXStatus.NoAcknowledge;
                    }
                }

                IsReady = true;
                // CompleteOk only after every slot of responses has been filled.
                return TXStatus.CompleteOk;
            }
        }

        /// <summary>
        /// Works like RequestWithVariableResponses, except that the breakVal test runs on every
        /// reply, the first one included.
        /// </summary>
        public TXStatus RequestWithVariableReturnsAndResponses(DataFrame.CommandType cmd, DataPacket request, ref DataPacket[] responses, byte[] breakVal, bool sequenceCheck, int timeout)
        {
            if (request == null)
            {
                throw new ArgumentNullException("request");
            }

            if (responses == null)
            {
                throw new ArgumentNullException("responses");
            }

            lock (this)
            {
                IsReady = false;
                if (sequenceCheck)
                {
                    request.SequenceNumber = SequenceNumber++;
                }
                
                lastDataFrame = null;
                queue.Clear();

                command = cmd;
                this.request = request;

                // send the recenetly added command
                RequestWithNoResponse(cmd, request);

                // Wait for each response packet
                for (int i = 0; i < responses.Length; i++)
                {
                    if (queue.Dequeue(timeout, ref responses[i]))
                    {
                        if (sequenceCheck &&
                            responses[i].SequenceNumber > 0 &&
                            responses[i].SequenceNumber != request.SequenceNumber)
                        {
                            IsReady = true;
                            return TXStatus.ResMissing;
                        }

                            // i starts at 0 and only grows, so this test always holds.
                            if (i >= 0)
                            {
                                for (int j = 0; j < breakVal.Length; j++)
                                {
                                    if (responses[i].GetPayload()[0] == breakVal[j])
                                    {
                                        IsReady = true;
                                        return TXStatus.CompleteFail;
                                    }
                                }
                            } 
                    }
                    else
                    {
                        lock (stats)
                        {
                            stats.receiveTimeouts++;
                        }

                        IsReady = true;
                        return TXStatus.NoAcknowledge;
                    }
                }

                IsReady = true;
                return TXStatus.CompleteOk;
            }
        }

        /// <summary>
        /// Waits for exactly responses.Length replies with no breakVal test, and sets command to
        /// None on every return so later frames of that command go to the async callback.
        /// </summary>
        public TXStatus RequestWithMultipleResponses(DataFrame.CommandType cmd, DataPacket request, ref DataPacket[] responses, bool sequenceCheck, int timeout)
        {
            if (request == null)
            {
                throw new ArgumentNullException("request");
            }

            if (responses == null)
            {
                throw new ArgumentNullException("responses");
            }

            lock (this)
            {
                IsReady = false;
                if (sequenceCheck)
                {
                    request.SequenceNumber = SequenceNumber++;
                }
                lastDataFrame = null;
                if (queue != null)
                {
                    queue.Clear();
                }
                command = cmd;
                this.request = request;

                // send the recenetly added command
                RequestWithNoResponse(cmd, request);

                // Wait for each response packet
                for (int i = 0; i < responses.Length; i++)
                {
                    if (queue.Dequeue(timeout, ref responses[i]))
                    {
                        if (sequenceCheck &&
                            responses[i].SequenceNumber > 0 &&
                            responses[i].SequenceNumber != request.SequenceNumber)
                        {
                            command = DataFrame.CommandType.None;
                            IsReady = true;
                            return TXStatus.ResMissing;
                        }
                    }
                    else
                    {
                        command = DataFrame.CommandType.None;
                        lock (stats)
                        {
                            stats.receiveTimeouts++;
                        }

                        IsReady = true;
                        return TXStatus.NoAcknowledge;
                    }
                }

                command = DataFrame.CommandType.None;
                IsReady = true;
                return TXStatus.CompleteOk;
            }
        }
        #endregion

        #region Frame Received
        /// <summary>
        /// Takes no lock on this, so it can queue replies while a request method holds that lock
        /// waiting in Dequeue. Counts every frame, matching or not.
        /// </summary>
        public void FrameReceived(DataFrame frame)
        {
            if (frame == null)
            {
                throw new ArgumentNullException("frame");
            }

            DataPacket packet;
            lock (stats)
            {
                stats.receivedPackets++;
            }

            // check if the message is a response to last request
            if (frame.Command == command)
            {
                // Verify that the frame is not an equivalent of the last frame received
                if (lastDataFrame != null && lastDataFrame == frame)
                {
                    //if so then we increment the stats count and make no more processing for this duplicate message
                    lock (stats)
                    {
                        stats.duplicatePackets++;
                    }
                    // The SessionLayer log instance starts disabled, so this line is only written
                    // once debugging is enabled for that module.
                    log.Write("COM - Duplicate packet received...");
                    return;
                }
                else
                {
                    // Keeps the frame so the next matching frame can be compared with it.
                    lastDataFrame = frame;
                }
                
                // A request sent with a sequence number gets Request-type replies whose first
                // payload byte is that number, while outgoing frames carry it last.
                if (request.SequenceNumber > 0 &&
                    frame.Type == DataFrame.FrameType.Request)
                {

                    byte[] frameBuffer = frame.GetPayloadBuffer();
                    byte[] payload = new byte[frameBuffer.Length - 1];
                    // E.g. a payload {0x05, 0xAA, 0xBB} becomes a packet {0xAA, 0xBB} with
                    // SequenceNumber 5, which the request methods then compare with the request's
                    // number.
                    System.Array.Copy(frameBuffer, 1, payload, 0, payload.Length);

                    packet = new DataPacket(payload);
                    packet.Timestamp = frame.Timestamp;
                    packet.SequenceNumber = frameBuffer[0];
                }
                else
                {
                    // Response-type frames, and any frame when the request has no sequence number,
                    // are queued with their whole payload.
                    packet = new DataPacket(frame.GetPayloadBuffer());
                    packet.Timestamp = frame.Timestamp;
                }

                //Add packet to queue
                queue.Enqueue(packet);
            }
            else
            {
                //asynchrnonous 
                if (asyncCallback != null)
                {
                    packet = new DataPacket(frame.GetPayloadBuffer());
                    packet.Timestamp = frame.Timestamp;

                    // The callback runs on the caller's thread before asyncPackets is counted.
                    asyncCallback.DataPacketReceived(frame.Command, packet);
                    lock (stats)
                    {
                        stats.asyncPackets++;
                    }
                }
            }
        }
        #endregion

        #region Class Properties
        //The Sequence number - very important
        byte SequenceNumber
        {
            get
            {
                return sequenceNumber;
            }
            set
            {
                // The incoming value is ignored once the counter is at 127; the next write sets 1
                // instead, so the sequence runs 1 to 127 and starts again.
                if (sequenceNumber == MAX_SEQUENCE_NUMBER)
                    sequenceNumber = MIN_SEQUENCE_NUMBER;
                else
                    sequenceNumber = value;
            }
        }

        //property to set when reseving is finish 
        public bool IsReady
        {
            // Cleared on entry to each request method and set again before every return, so it is
            // false while a request waits for replies.
            get { return _IsReady; }
            set { _IsReady = value; }
        }
        #endregion

        #region Declare
        /// <summary>
        /// GetInstance keys are case-insensitive and enable only applies on creation, so this field
        /// starts disabled unless the module was created earlier, e.g. by
        /// ZWaveLogging.EnableDebug(true), which gets it with that setting.
        /// </summary>
        ZWaveLogging log = ZWaveLogging.GetInstance("SessionLayer", false);
        /// <summary>
        /// Set by FrameReceived for each matching frame and cleared by each request method before
        /// it sends.
        /// </summary>
        private DataFrame lastDataFrame = null;
        #endregion
    }

    //**********************************************************************
    //Summary
    //**********************************************************************
    //The DataPacketQueue class
    //**********************************************************************

    class DataPacketQueue
    {
        System.Collections.Queue rxQueue;
        /// <summary>
        /// Signalled by Enqueue, reset when a packet is taken at once or the queue is cleared.
        /// </summary>
        TimeoutEvent responseEvent;
        public DataPacketQueue()
        {
            rxQueue = new System.Collections.Queue(10);
            responseEvent = new TimeoutEvent();
        }

        /// <summary>
        /// The event is set after the lock is released; a Set with no waiter stays signalled until
        /// a wait consumes it or a Reset clears it.
        /// </summary>
        public void Enqueue(DataPacket packet)
        {
            lock (rxQueue.SyncRoot)
            {
                rxQueue.Enqueue(packet);
            }
            responseEvent.Set();
        }

        /// <summary>
        /// First takes a packet already queued without waiting; only an empty queue leads to the
        /// timed wait. Returns false on timeout, leaving packet unchanged.
        /// </summary>
        public bool Dequeue(int timeout, ref DataPacket packet)
        {
            bool result = false;
            lock(rxQueue.SyncRoot)
            {
                if (rxQueue.Count > 0)
                {
                    packet = (DataPacket)rxQueue.Dequeue();
                    // Clears a signal left by this packet's Enqueue, so it does not wake a later
                    // wait on an empty queue; e.g. two packets queued before two Dequeue calls are
                    // both taken here.
                    responseEvent.Reset();
                    result = true;
                }
            }
            if (!result)
            {        
                if (responseEvent.WaitOne(timeout))
                {
                    lock (rxQueue.SyncRoot)
                    {
                        // The queue is checked again because a wake-up does not guarantee a packet
                        // is still there.
                        if (rxQueue.Count > 0)
                        {
                            packet = (DataPacket)rxQueue.Dequeue();
                            result = true;
                        }
                    }
                }
            }
            return result;
        }
        public void Clear()
        {
            lock (rxQueue.SyncRoot)
            {
                // Replies still queued from an earlier request are dropped here.
                rxQueue.Clear();
            }
            // Without the reset, a signal from a dropped packet would end the next wait at once
            // with an empty queue.
            responseEvent.Reset();
        }


    }
    //**********************************************************************
    ///Summary
    //**********************************************************************
    //The TimeoutEvent class
    //**********************************************************************
    class TimeoutEvent
    {
        /// <summary>
        /// One-shot timer; WaitOne arms it for each wait and disarms it afterwards.
        /// </summary>
        System.Threading.Timer timeoutTimer;
        /// <summary>
        /// AutoResetEvent: each Set releases one wait and the event resets itself.
        /// </summary>
        System.Threading.AutoResetEvent responseEvent = new System.Threading.AutoResetEvent(false);
        /// <summary>
        /// True when the timer, not a packet, ended the last wait.
        /// </summary>
        bool timertimeout;
        public TimeoutEvent()
        {
            System.Threading.TimerCallback callback = new System.Threading.TimerCallback(TimerCallbackHandler);
            // Created with due time and period both Infinite, so it does not fire until WaitOne
            // arms it; the state object is not read by the callback.
            timeoutTimer = new System.Threading.Timer(callback, this, System.Threading.Timeout.Infinite, System.Threading.Timeout.Infinite);
        }
        public bool WaitOne(int timeout)
        {
            // The timeout timer sets timertimeout and wakes the wait; the flag is cleared before
            // the timer is started, so even a timeout of 0 is seen.
            timertimeout = false;
            timeoutTimer.Change(timeout, System.Threading.Timeout.Infinite);
            // The wait ends when a packet arrives or the timer fires.
            responseEvent.WaitOne();
            // Disarming after the wait keeps a timer still pending from firing into the next wait.
            timeoutTimer.Change(System.Threading.Timeout.Infinite, System.Threading.Timeout.Infinite);
            return !timertimeout;
        }

        public void Reset()
        {
            responseEvent.Reset();
        }
        public void Set()
        {
            responseEvent.Set();
        }
        /// <summary>
        /// Marks the wait as timed out before waking it, so WaitOne returns false.
        /// </summary>
        public void TimerCallbackHandler(Object state)
        {
            timertimeout = true;
            responseEvent.Set();
        }
    }
}

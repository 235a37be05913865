using System;
using System.Text;
using System.Threading;
using System.Collections;
using System.Resources;
using System.Reflection;
using Pridevex.ZWave;
using Pridevex.ZWave.Logging;

namespace Pridevex.ZWave.Communication 
{
	/// <summary>
	/// The FrameLayer class implements the interface IFrameLayer and handles all frame data flow 
	/// between ApplicationLayer/Session and the TransportLayer. 
	/// </summary>
	public class FrameLayer : IFrameLayer, IDisposable 
	{
		/// <summary>
		/// The receiving thread will have this priority
		/// </summary>
		private ThreadPriority receivePriority = ThreadPriority.Highest;

        /// <summary>
        /// Thread start event.
        /// </summary>
        private ManualResetEvent threadStarted = new ManualResetEvent(false);

		/// <summary>
		/// Specifies the period for waiting for a ACK, NAK or CAN.
		/// </summary>
		private const int ACK_WAIT_TIME = 2000;

		/// <summary>
		/// Specifies the max number of attempts to perform frame transmission/retransmission.
		/// </summary>
		private const int MAX_RETRANSMISSION = 3;

		/// <summary>
		/// Specifies the max payload size; SOF+Total Length+Packet contents+Checksum.
		/// </summary>
		private const byte MAX_FRAME_SIZE = 88;

		/// <summary>
		/// Specifies the minimum frame size 1 byte type, 2 byte command minimum
		/// </summary>
		private const byte MIN_FRAME_SIZE = 3;

		/// <summary>
		/// The transport layer to use
		/// </summary>
		private ITransportLayer transportLayer = null;

		/// <summary>
		/// This thread is used for receiving bytes from the transportlayer.
		/// </summary>
		private Thread receiveThread = null;

		/// <summary>
		/// This is the asynchronous callback handler.
		/// Registered with the SetCallbackHandler method by ApplicationLayer
		/// </summary>
		private IFrameLayerAsyncCallback callbackHandler = null;

		/// <summary>
		/// This variable is true if the framelayer is active and receiving data frames.
		/// False if the framelayer has stopped receiving data frames.
		/// </summary>
		/// 
		private bool active = false;

		/// <summary>
		/// This timer object is used for calling checkRetransmission after an wait time.
		/// </summary>
		/// 
		private Timer retransmissionTimeoutTimer = null;

		/// <summary>
		/// This inner class is used to store a transmitted data packet and the number of
		/// retransmissions that have been initiated for transmission of the packet.
		/// </summary>
		private class TransmittedDataFrame
		{
			/// <summary>
			/// Number retransmissions performed.
			/// </summary>
			public int retries;            

			/// <summary>
			/// The data frame transmitted.
			/// </summary>
			public DataFrame frame; 

			/// <summary>
			/// Constructor for TransmittedDataFrame
			/// </summary>
			/// <param name="frame">Transmitted data frame.</param>
			public TransmittedDataFrame(DataFrame frame)
			{
				// The retry count is not set here, so it starts at zero and counts up to
				// MAX_RETRANSMISSION.
				this.frame = frame;
			}
		}

		/// <summary>
		/// The representation of the states of the FSM used 
		/// in the receive method.
		/// </summary>
		private enum FrameReceiveState : byte
		{
			/// <summary>
			/// States run in wire order: SOF, length, type, command, data, checksum.
			/// </summary>
			FRS_SOF_HUNT = 0,
			FRS_LENGTH = 1,
			FRS_TYPE = 2,
			FRS_COMMAND = 3,
			FRS_DATA = 4,
			FRS_CHECKSUM = 5,
			FRS_RX_TIMEOUT = 6,
		};

		/// <summary>
		/// Current parse state in the frame receive FSM
		/// </summary>
		private FrameReceiveState parserState = FrameReceiveState.FRS_SOF_HUNT;

		/// <summary>
		/// Stack used to store the currently transmitted data frames.
		/// This is a ordered stack with the bottom entry being the
		/// transmitted data frame which is currently waiting for an
		/// ack.
		/// </summary>
		Stack retransmissionStack = new Stack();

		/// <summary>
		/// This object is used for data frame reception from the transport layer and
		/// keeps track of the construction of data frame objects while receiving.
		/// </summary>
		private DataFrame currentDataFrame = null;

		/// <summary>
		/// This object is used for keeping the framelayer statistics. 
		/// It is possible to request the statistics by calling the public method 
		/// GetStatistics
		/// </summary> 
		private FrameStatistics stats = null;

		/// <summary>
		/// Trace logging object
		/// </summary>
		private ZWaveLogging log = ZWaveLogging.GetInstance("FrameLayer", false);

        /// <summary>
        /// To detect redundant calls
        /// </summary>
        private bool disposed = false;

		/// <summary>
		/// Resource manager for logging strings.
		/// </summary>
		private ResourceManager resourceManager = new ResourceManager(@"ZWave.Properties.Resources", Assembly.GetExecutingAssembly());


		/// <summary>
		/// Default constructor. The constructor has the logic that is responsible
		/// for setting up. parts of the middleware needed for the framelayer to work.
		/// </summary>
		public FrameLayer()
		{
		}

		#region public methods early in the call chain

        /// <summary>
        /// Opens a session to the specific bus.
        /// </summary>
        /// <param name="transportLayer">transportlayer to use in framelayer.</param>
        /// <param name="connectionString">Connectionstring with specific parameters</param>
		public void Open(ITransportLayer transportLayer, string connectionString)
		{
			// Parameter check
			if (transportLayer == null)
			{
				// Null is rejected before any state is set, so a failed Open leaves the object
				// untouched.
				throw new ArgumentNullException("transportLayer");
			}
	
			// Init object data
			this.retransmissionStack = Stack.Synchronized(retransmissionStack); // Make the Stack a thread-safe object
			// The transport is kept before it is opened, so Close can still reach it if Open
			// throws after this line.
			this.transportLayer = transportLayer;

			// The port must be open before the receive thread starts, because that thread calls
			// Read as soon as it runs.
			transportLayer.Open(connectionString);

			// Init FrameLayer state
			this.parserState = FrameReceiveState.FRS_SOF_HUNT;
			// Statistics are created new on each Open, so counters start at zero for every
			// session.
			this.stats = new FrameStatistics();

			// Init timer object
			TimerCallback TimerCB = new TimerCallback(ReTransmissionTimeOutCallbackHandler);
			// The timer is created disarmed; only Write and CheckRetransmission start the ACK
			// wait.
			this.retransmissionTimeoutTimer = new Timer(TimerCB, this, Timeout.Infinite, Timeout.Infinite);

			// Set thread flags before start
			this.active = true;
			
			// Start receive thread and wait for it to start.
			threadStarted.Reset();
			this.receiveThread = new Thread(new ThreadStart(this.ReceiveThread));
			// Highest priority lets the thread answer ACK/NAK quickly, before the controller times
			// out.
			this.receiveThread.Priority = this.receivePriority;
			this.receiveThread.Start();
			// This blocks until ReceiveThread signals, so Open returns only after reception has
			// begun.
			threadStarted.WaitOne();
		}
		
		/// <summary>
		/// Closes the FrameLayer object.
		/// </summary>
		public void Close()
		{
			// Clearing the flag stops the receive loop only after its current Read returns;
			// closing the transport is what ends a Read that is waiting.
			this.active = false;	

			transportLayer.Close();
			if (retransmissionTimeoutTimer != null)
				retransmissionTimeoutTimer.Dispose();
		}
		
		/// <summary>
		/// Enable or disable trace logging
		/// </summary>
		/// <param name="enable">enable or disable</param>
		public void EnableTracing(bool enable)
		{
			log.Enable = enable;
		}

		/// <summary>
		/// This method writes a frame to the Z-Wave controller, without waiting for the
		/// response. Middleware then checks if an ACK/NAK has been received.
		/// </summary>
		/// <param name="frame">The transmitted data frame.</param>
		/// <returns>Success.</returns>
		public bool Write(DataFrame frame)
		{
			int bytesWritten = 0;
			byte[] buffer = null;

			try
			{
				// frame must not be null: it is used here before the try can turn the fault into a
				// false result.
				log.Write(resourceManager.GetString("Transmitted") + frame.ToString());

				// Create a transmitted data frame object and save it for retransmission purposes.
				TransmittedDataFrame tframe = new TransmittedDataFrame(frame);

				// Pushing, writing and arming the timer happen under one lock, so a timeout or NAK
				// cannot fire between them.
				lock (this)
				{
					// The frame goes on the stack before it is written, so an ACK that comes back
					// at once always finds it there to pop.
					retransmissionStack.Push(tframe);						// Store the transmitted data frame

					buffer = frame.GetFrameBuffer();	// Create buffer containing data from frame object
					bytesWritten = transportLayer.Write(buffer);  // Send buffer to Z-Wave controller

					// This counter is changed under lock(this), not lock(stats), unlike the other
					// counter updates.
					stats.transmittedFrames++;							// Store packet stats

                    // Each write starts a new ACK window of ACK_WAIT_TIME ms (2000).
                    if (retransmissionTimeoutTimer != null)
                        retransmissionTimeoutTimer.Change(ACK_WAIT_TIME, Timeout.Infinite);

                    // A short write returns false, but the frame stays stacked and will still be
                    // sent again.
                    if (bytesWritten != buffer.Length)
                        return false; // The call to write failed
                    else
                        return true; // The call to write succeeded
				}
			}
			catch (ITransportLayerException e)
			{
				// Transport errors are rethrown as FrameLayerException, the original inside.
				throw new FrameLayerException("Error in ITransportLayer: " + e.Message, e);
			}
			catch (Exception e)
			{
				// Any other failure is printed and reported as a false result.
				System.Console.WriteLine(e.Message);
				return false;
			}
		}
		
		/// <summary>
		/// Set the asynchronous callback handler.
		/// </summary>
		/// <param name="handler">The callback handler.</param>
		public void SetCallbackHandler(IFrameLayerAsyncCallback handler)
		{
			callbackHandler = handler;
		}  

		/// <summary>
		/// Returns a copy of the framelayer statistics.
		/// </summary>
		/// <returns>Frame statistics</returns>
		public FrameStatistics GetStatistics()
		{
			// Statistics are copied under their lock, so all counters in the snapshot agree with
			// one another.
			lock (this.stats)
			{
				return new FrameStatistics(this.stats);
			}
		}

		#endregion // public methods

		#region support/internal methods

		/// <summary>
		/// Timeout-event for re-transmission
		/// </summary>
		/// <param name="handler"></param>
		void ReTransmissionTimeOutCallbackHandler(Object handler)
		{
			// This runs on a thread-pool thread, so it competes with the receive thread for
			// lock(this).
			this.log.Write(resourceManager.GetString("Retransmission"));
			// A timeout counts as a retry, so it moves the frame toward being dropped. A failed
			// resend, as after Close, is logged by CheckRetransmission and ends here, since no
			// caller waits on this thread.
			try
			{
				this.CheckRetransmission(true);
			}
			catch (Exception)
			{
			}
		}
		
		/// <summary>
		/// This method transmits an ACK via the transport layer object.
		/// </summary>
		void TransmitACK()
		{
			this.log.Write(resourceManager.GetString("TransmitAckowledge"));

			// Create array containing ACK data
            transportLayer.Write(new byte[1] { (byte)DataFrame.HeaderType.Acknowledge });
			
			// Save statistics
			lock (this.stats)
			{
				this.stats.transmittedAcks++;
			}
		}
		
		/// <summary>
		/// This method transmits a NAK via the transport layer object.
		/// </summary>
		void TransmitNAK()
		{
			this.log.Write(resourceManager.GetString("TransmitNoAcknowledge"));

            // Create array containing NAK data
            byte[] buffer = new byte[1] { (byte)DataFrame.HeaderType.NotAcknowledged };
			
			// Send NAK
            transportLayer.Write(buffer);
			
			// Save statistics
			lock (this.stats)
			{
				this.stats.transmittedNaks++;
			}        
		}

		/// <summary>
		/// This method is called by the timer-object retransmissionTimeoutTimer,
		/// to retransmit a packet.
		/// </summary>
		/// <returns>Success</returns>
		bool CheckRetransmission(bool isretry)
		{
			try
			{
				lock (this)
				{
					if (retransmissionStack.Count > 0)
					{
						// The frame is peeked, not popped, so it stays stacked until an ACK comes
						// or the retry limit is reached.
						TransmittedDataFrame currentDataFrame = (TransmittedDataFrame)retransmissionStack.Peek();
						this.log.Write(this.resourceManager.GetString("CheckRetransmission") + currentDataFrame.frame);

						// Send frame to Z-Wave controller
						this.transportLayer.Write(currentDataFrame.frame.GetFrameBuffer());

						// Increase retry count, if retries is not exceeded, push packet again
						// else discard packet.
						if (isretry)
						{
							// Save statistics
							lock (this.stats)
							{
								this.stats.transmittedFrames++;
								this.stats.retransmittedFrames++;
							}
							// With MAX_RETRANSMISSION 3, the frame is sent once plus three times
							// more; it is popped after the third resend.
							if ((++currentDataFrame.retries)>=MAX_RETRANSMISSION)
							{
								retransmissionStack.Pop();

								// Save statistics
								lock (this.stats)
								{
									this.stats.droppedFrames++;
								}
							}
						}

					}

                    // The timer is armed again while frames remain and stopped when the stack is
                    // empty.
                    if (retransmissionStack.Count > 0)
                        this.retransmissionTimeoutTimer.Change(ACK_WAIT_TIME, Timeout.Infinite);
                    else
                        this.retransmissionTimeoutTimer.Change(Timeout.Infinite, Timeout.Infinite);
				}

			}
			catch
			{
				this.log.Write(this.resourceManager.GetString("CheckRetransmissionException"));
				// The exception is logged and thrown again, so it reaches the timer callback or the
				// parser that called this.
				throw;
			}
			return true;
		}

        #region Parsing methods

		/// <summary>
		/// This method is used by the receive thead to parse the data received from 
		/// the transport layer in a FSM.
		/// </summary>
		/// <param name="buffer">The byte to parse by the FSM</param>
		/// <returns>Always true.</returns>
		bool ParseRawData(byte buffer)
		{
            switch (this.parserState)
            {
                case FrameReceiveState.FRS_SOF_HUNT:

                    // Between frames, bytes other than SOF, ACK, NAK and CAN are ignored.
                    if ((byte)DataFrame.HeaderType.StartOfFrame == buffer)
                    {
                        this.parserState = FrameLayer.FrameReceiveState.FRS_LENGTH;
                    }
                    else if ((byte)DataFrame.HeaderType.Acknowledge == buffer)
                    {
                        // Store statistics
                        lock (this.stats)
                        {
                            this.stats.receivedAcks++;
                        }

						lock (this)
						{
							// An ACK that comes with nothing waiting is counted but has no other
							// effect.
							if (this.retransmissionStack.Count > 0)	
								this.retransmissionStack.Pop();
						}

                        this.log.Write(this.resourceManager.GetString("ReceivedAcknowledge"));
                    }
                    else if ((byte)DataFrame.HeaderType.NotAcknowledged == buffer)
                    {
                        // Store statistics
                        lock (this.stats)
                        {
                            this.stats.receivedNaks++;
                        }
                        // A NAK resends the waiting frame at once and counts as a retry.
                        this.CheckRetransmission(true);
                        this.log.Write(this.resourceManager.GetString("ReceivedNoAcknowledge"));
                    }
                    else if ((byte)DataFrame.HeaderType.Can == buffer)
                    {
                        this.log.Write(this.resourceManager.GetString("ReceivedCancel"));

                        // Store statistics
                        lock (this.stats)
                        {
                            // CAN is counted as dropped, but the frame stays on the stack and the
                            // timer will resend it.
                            this.stats.droppedFrames++;
                        }
                    }

                    break;
                case FrameLayer.FrameReceiveState.FRS_LENGTH:
                    // The length byte counts type, command, data and checksum. It must be 3 to 88,
                    // or parsing goes back to hunting for SOF.
                    if ((buffer < FrameLayer.MIN_FRAME_SIZE) || (buffer > FrameLayer.MAX_FRAME_SIZE))
                    {
                        this.parserState = FrameReceiveState.FRS_SOF_HUNT;
                    }
                    else
                    {
                        // Three is taken off for type, command and checksum: a length of 5 leaves
                        // room for 2 data bytes.
                        currentDataFrame = new DataFrame((byte)(buffer - MIN_FRAME_SIZE));

                        this.parserState = FrameReceiveState.FRS_TYPE;
                    }
                    break;
                case FrameLayer.FrameReceiveState.FRS_TYPE:

                    // Only Request and Response go on to the command byte; any other type throws
                    // away the frame without a NAK.
                    currentDataFrame.Type = (DataFrame.FrameType)buffer;

					//To be able to handle PUTCOMMAND and non valide commands! Query flag on frame to!
					if ((currentDataFrame.Type == DataFrame.FrameType.Request) || (currentDataFrame.Type == DataFrame.FrameType.Response))
						parserState = FrameReceiveState.FRS_COMMAND;
					else
						parserState = FrameReceiveState.FRS_SOF_HUNT;
					
                    break;
                case FrameLayer.FrameReceiveState.FRS_COMMAND:
                    currentDataFrame.Command = (DataFrame.CommandType)buffer;

                    // With no data bytes (length 3) the parser goes straight to the checksum.
                    if (currentDataFrame.IsPayloadFull())
                        this.parserState = FrameLayer.FrameReceiveState.FRS_CHECKSUM;
                    else
                        this.parserState = FrameLayer.FrameReceiveState.FRS_DATA;

                    break;
                case FrameLayer.FrameReceiveState.FRS_DATA:

                    // If AddPayload refuses a byte, the frame is dropped without a NAK.
                    if (false == currentDataFrame.AddPayload(buffer))
                    {
                        this.parserState = FrameLayer.FrameReceiveState.FRS_SOF_HUNT;
                    }
                    else
                    {
                        if (currentDataFrame.IsPayloadFull())
                            this.parserState = FrameLayer.FrameReceiveState.FRS_CHECKSUM;
                    }
                    break;

                case FrameLayer.FrameReceiveState.FRS_CHECKSUM:
                    if (currentDataFrame.IsChecksumValid(buffer))
                    {
                        // The ACK goes out before the callback, so the controller is not kept
                        // waiting while the handler runs.
                        this.TransmitACK();
                        this.log.Write(this.resourceManager.GetString("Received") + currentDataFrame);
                        // A handler must be set before data frames come in; here it is called on
                        // the receive thread.
                        this.callbackHandler.FrameReceived(currentDataFrame);

                        // Store statistics
                        lock (this.stats)
                        {
                            this.stats.receivedFrames++;
                        }
                        // A valid frame triggers a resend of any frame still waiting and counts as
                        // a retry.
                        CheckRetransmission(true);
                    }
                    else
                    {
                        this.TransmitNAK();
                    }
                    // Parsing always starts again at SOF hunt, whether the checksum passed or
                    // failed.
                    this.parserState = FrameLayer.FrameReceiveState.FRS_SOF_HUNT;
                    break;
                case FrameLayer.FrameReceiveState.FRS_RX_TIMEOUT:
                default:
                    this.parserState = FrameReceiveState.FRS_SOF_HUNT;
                    break;
            }

			return true;
		}

		#endregion // Parsing methods

		/// <summary>
		/// The receive thread will repeatedly call the transport layers blocking
		/// read method to receive 1 or more bytes and then use the ParseRawData
		/// method to parse the result.
		/// </summary>
		private void ReceiveThread()
		{
			try
			{
				// The signal is sent before any Read, so Open cannot block forever waiting on a
				// thread that is stuck in I/O.
				threadStarted.Set(); // Tell FrameLayer::Open() method that this thread has been started.
				byte[] buffer = new byte[100]; 
            
				while(active)
				{
					// This is a very tight loop, we have to respond to
					// ACK as fast as possible. We would like to
					// read an entire packet in one single call to Read().
					int bytesRead = transportLayer.Read(buffer);

					// Now parse the bytes
					for(int i=0; i<bytesRead; i++)
					{
						// ParseRawData always returns true, so this break is never taken.
						if (ParseRawData(buffer[i]) == false)
						{
							break;
						}
					}
				}
			}
			catch 
			{
				// Any exception ends the thread; after that nothing more is received until Open is
				// called again.
				log.Write(resourceManager.GetString("ReceiveThreadException"));
			}
            finally
            {
                log.Write(resourceManager.GetString("ReceiveThreadId") + Thread.CurrentThread.GetHashCode());
            }
		}

        /// <summary>
        /// Dispose the framelayer object
        /// </summary>
        public void Dispose()
        {
            // Call virtual dispose function.
            Dispose(true);
        }

        /// <summary>
        /// Dispose the object
        /// </summary>
        /// <param name="disposing"></param>
        protected virtual void Dispose(bool disposing)
        {
            // Check to see if Dispose has already been called.
            if (!this.disposed)
            {
                // An open frame layer is closed first, which ends its transport and receive thread.
                if (this.active)
                    this.Close();
                // Release unmanaged resources. If disposing is false, 
                // only the following code is executed.
                this.threadStarted.Close();
                // The timer is checked for null because Dispose can run without Open ever having
                // been called.
                if (this.retransmissionTimeoutTimer != null)
                    this.retransmissionTimeoutTimer.Dispose();

                // Note that this is not thread safe.
                // Another thread could start disposing the object
                // after the managed resources are disposed,
                // but before the disposed flag is set to true.
                // If thread safety is necessary, it must be
                // implemented by the client.

                this.disposed = true;

                // Suppress finalization
                if (disposing)
                    GC.SuppressFinalize(this);
            }
        }

		#endregion // support/internal methods
	}
}

namespace Pridevex.ZWave.Communication
{
    /// <summary>
    /// ISessionLayer describes the interface for communication with the ZWave radio chip.
    /// </summary>
    public interface ISessionLayer
    {
        /// <summary>
        /// The interface is accessible when IsReady is true.
        /// 
        /// Summary
        /// Application level commands are only available if IsReady is true.
        /// </summary>
        bool IsReady
        {
            get;
        }

        /// <summary>
        /// Open is called by the application layer to reset/initialize the ISessionLayer.
        /// </summary>
        /// <param name="frameLayer">Frame layer object</param>
        /// <param name="transportLayer">Transport layer object</param>
        /// <param name="connectionString">(n/a)</param>
        void Open(IFrameLayer frameLayer, ITransportLayer transportLayer, string connectionString);

        /// <summary>
        /// Ends the session started by Open.
        /// </summary>
        void Close();

        /// <summary>
        /// SetCallbackHandler is called to change the callback handler.
        /// </summary>
        /// <param name="handler">Reference to callback handler for async events</param>
        void SetCallbackHandler(ISessionLayerAsyncCallback handler);

        /// <summary>
        /// GetStatistics can be used to evaluate performance of the communication.
        /// </summary>
        SessionStatistics GetStatistics();

        /// <summary>
        /// Sends a request and returns without waiting for any reply.
        /// </summary>
        bool RequestWithNoResponse(DataFrame.CommandType cmd, DataPacket request);

        /// <summary>
        /// Waits for one reply within timeout; sequenceCheck asks that the reply's sequence number
        /// match the request.
        /// </summary>
        TXStatus RequestWithResponse(DataFrame.CommandType cmd, DataPacket request, out DataPacket response, bool sequenceCheck, int timeout);

        /// <summary>
        /// Shorter overloads use a default timeout or sequence check chosen by the implementation.
        /// </summary>
        TXStatus RequestWithResponse(DataFrame.CommandType cmd, DataPacket request, out DataPacket response, bool sequenceCheck);

        TXStatus RequestWithResponse(DataFrame.CommandType cmd, DataPacket request, out DataPacket response);

        /// <summary>
        /// Responses is passed by ref, so its length can set how many replies are collected.
        /// </summary>
        TXStatus RequestWithMultipleResponses(DataFrame.CommandType cmd, DataPacket request, ref DataPacket[] responses);

        TXStatus RequestWithMultipleResponses(DataFrame.CommandType cmd, DataPacket request, ref DataPacket[] responses, bool sequenceCheck);

        TXStatus RequestWithMultipleResponses(DataFrame.CommandType cmd, DataPacket request, ref DataPacket[] responses, bool sequenceCheck, int timeout);

        /// <summary>
        /// Collects replies until one matches breakVal, so the count is not fixed in advance.
        /// </summary>
        TXStatus RequestWithVariableResponses(DataFrame.CommandType cmd, DataPacket request, ref DataPacket[] responses, byte[] breakVal, bool sequenceCheck, int timeout);

        TXStatus RequestWithVariableReturnsAndResponses(DataFrame.CommandType cmd, DataPacket request, ref DataPacket[] responses, byte[] breakVal, bool sequenceCheck, int timeout);
    }
}

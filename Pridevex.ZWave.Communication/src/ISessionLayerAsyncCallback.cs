namespace Pridevex.ZWave.Communication
{
    /// <summary>
    /// ISessionLayerAsyncCallback
    /// </summary>
    public interface ISessionLayerAsyncCallback
    {
        /// <summary>
        /// Handles all data packets recevied
        /// </summary>
        /// <param name="cmd"></param>
        /// <param name="packet"></param>
        void DataPacketReceived(DataFrame.CommandType cmd, DataPacket packet);
    }
}

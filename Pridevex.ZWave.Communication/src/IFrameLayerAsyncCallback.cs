namespace Pridevex.ZWave.Communication
{
    /// <summary>
    /// IFrameLayerAsyncCallback
    /// </summary>
    public interface IFrameLayerAsyncCallback
    {
        /// <summary>
        /// Handles all frames received
        /// </summary>
        /// <param name="frame"></param>
        void FrameReceived(DataFrame frame);
    }
}

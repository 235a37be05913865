/*
 * Declares the callback signatures for events: received responses, serial API test results, status
 * changes, unsolicited frames, and external storage reads and writes.
 */
namespace Pridevex.ZWave.Events
{
    public delegate void ResponseReceivedEventHandler(ResponseReceivedEventArgs args);
    public delegate void SerialApiTestEventHandler(SerialApiTestEventArgs args);
    public delegate void StatusChangedEventHandler(StatusChangedArgs args);
    public delegate void UnsolititedFrameReceivedEventHandler(FrameReceivedEventArgs args);
    /// <summary>
    /// The handler returns the bytes read; length is a byte, so one request asks for at most 255
    /// bytes.
    /// </summary>
    public delegate byte[] GetExternalStorageBufferEventHandler(long offset, byte length);
    public delegate void PutExternalStorageBufferEventHandler(uint offset, byte[] buffer, uint length);
}

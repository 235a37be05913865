using System;
using System.Threading;
using Pridevex.ZWave.Communication;
using ZWaveControllerStandIn;

namespace Pridevex.ZWave.Tests
{
    /// <summary>
    /// The whole stack as a caller opens it: ApplicationLayer over the serial-port transport, on
    /// one end of a pseudo-terminal pair, the controller stand-in on the other.
    /// </summary>
    public abstract class StandInStack : IDisposable
    {
        protected readonly PtyPair pty = new PtyPair();
        protected readonly ZWaveController device;
        protected readonly ApplicationLayer app = new ApplicationLayer();

        protected StandInStack() : this(0x02) { }

        protected StandInStack(byte library)
        {
            device = new ZWaveController(pty.DeviceEnd);
            device.Library = library;
            device.Start();
            app.Open("Pridevex.ZWave.SerialPortTransport", pty.HostEnd);
        }

        public virtual void Dispose()
        {
            app.Close();
            device.Stop();
            pty.Dispose();
        }

        protected static void WaitFor(Func<bool> condition)
        {
            for (int i = 0; i < 300 && !condition(); i++) Thread.Sleep(10);
        }
    }
}

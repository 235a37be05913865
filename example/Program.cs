/*
 * Main checks the argument, opens the application layer on the serial-port transport, hands it to
 * Run and closes it in a finally. Run prints the library version and home id, then lists the
 * nodes. It switches node 2 on and reads it back, waiting up to five seconds for the report that
 * arrives through ApplicationCommandEvent, and decodes it with the command-class definitions. It
 * then asks node 2 for its node info, stores its command classes in the controller's memory
 * through one CommandClassesStore and reads them back through a second. Each event handler is
 * attached before the call that triggers it, so a quick answer is not lost.
 */
using System;
using System.Collections;
using System.Threading;
using Pridevex.ZWave;
using Pridevex.ZWave.Communication;
using Pridevex.ZWave.Devices;
using ZWaveCmdClass;

/// <summary>
/// Opens a Z-Wave controller on the serial port given as argument, lists its nodes, switches
/// node 2 on and reads it back, stores node 2's command classes in the controller's memory and
/// prints the statistics.
/// </summary>
static class Program
{
    static int Main(string[] args)
    {
        // An argument that is missing, empty or all blanks prints the usage and exits with 1.
        if (args.Length == 0 || args[0].Trim().Length == 0)
        {
            Console.Error.WriteLine("usage: Example <serial port>");
            return 1;
        }
        ApplicationLayer app = new ApplicationLayer();
        try
        {
            app.Open("Pridevex.ZWave.SerialPortTransport", args[0]);
        }
        catch (Exception e)
        {
            Console.Error.WriteLine("cannot open " + args[0] + ": " + e.Message);
            return 1;
        }
        try
        {
            Run(app);
            return 0;
        }
        catch (Exception e)
        {
            Console.Error.WriteLine("error: " + e.Message);
            return 1;
        }
        finally
        {
            // This runs after either return and after a failure in Run, so the port is closed on
            // every path once Open has succeeded.
            app.Close();
        }
    }

    static void Run(ApplicationLayer app)
    {
        app.ZWaveVersion();
        Console.WriteLine("Library: " + app.LibraryType + ", version " + app.LibraryVersion);
        int homeId;
        byte nodeId;
        app.ZWaveMemoryGetId(out homeId, out nodeId);
        Console.WriteLine("Home id: {0:X8}, controller node id: {1}", homeId, nodeId);

        foreach (Node node in app.EnumerateNodes())
            Console.WriteLine("Node {0}: basic {1:X2}, generic {2:X2}, specific {3:X2}, {4}",
                node.Id, node.Basic, node.Generic, node.Specific, node.IsNodeListening() ? "listening" : "sleeping");

        ZW_cmd_classes.ZWaveCmdClass definitions = new ZW_cmd_classes.ZWaveCmdClass();
        definitions.CmdClassInit();
        byte[] report = null;
        AutoResetEvent reported = new AutoResetEvent(false);
        // The handler keeps the payload and signals the WaitOne below.
        app.ApplicationCommandEvent += (sender, e) => { report = e.GetPacket.GetPayload(); reported.Set(); };

        TXOption options = TXOption.TransmitOptionAcknowledge | TXOption.TransmitOptionAutoRoute;
        Console.WriteLine("BASIC SET FF to node 2: " + app.ZWaveSendData(2, new byte[] { 0x20, 0x01, 0xFF }, options));
        Console.WriteLine("BASIC GET to node 2: " + app.ZWaveSendData(2, new byte[] { 0x20, 0x02 }, options));
        if (!reported.WaitOne(5000))
            throw new ApplicationLayerException("node 2 sent no report");
        // rxStatus, source node, length, command class, command, parameters
        byte[] parameters = new byte[report[2] - 2];
        // The length byte counts the class and command bytes, so the parameters are report[2] - 2
        // bytes from index 5. For example, a BASIC REPORT with length 3 gives one parameter, the
        // value.
        Array.Copy(report, 5, parameters, 0, parameters.Length);
        Console.WriteLine("Node {0}: {1}, {2}", report[1], definitions.GetClass(report[3]), definitions.GetCmd(report[3], report[4]));
        foreach (ArrayList lines in definitions.getParams(report[3], report[4], parameters))
            foreach (object line in lines)
                Console.WriteLine("  " + line);

        Node info = null;
        AutoResetEvent nodeInfo = new AutoResetEvent(false);
        app.RequestNodeInfoEvent += (sender, e) => { info = e.Node; nodeInfo.Set(); };
        app.ZWaveRequestNodeInfo(2);
        // A signal that carries no node is treated as a failure, the same as a timeout.
        if (!nodeInfo.WaitOne(5000) || info == null)
            throw new ApplicationLayerException("node 2 sent no node info");

        ZWaveManager manager = new ZWaveManager();
        manager.ApplicationLayer = app;
        CommandClassesStore store = new CommandClassesStore(manager, false, 0x100, 16);
        store.Load();
        foreach (byte cmdClass in info.SupportedCmdClasses)
            store.Store(info.Id, cmdClass);
        // A second store with the same arguments shows what Load reads back from memory, not what
        // the first store holds in its own state.
        CommandClassesStore stored = new CommandClassesStore(manager, false, 0x100, 16);
        stored.Load();
        Console.Write("Classes of node 2 in the controller's memory:");
        foreach (byte cmdClass in stored.CmdClasses(2))
            Console.Write(" {0:X2} {1};", cmdClass, definitions.GetClass(cmdClass));
        Console.WriteLine();

        Console.WriteLine("Statistics: " + app.GetStatistics());
    }
}

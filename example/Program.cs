/*
 * Takes one server object through its whole life. It registers the server under a program ID and
 * starts it, then creates three tags holding a double, a bool and a string, and updates them. Next
 * it reads each tag back with its quality and time stamp and prints the connected-client count.
 * Finally it removes one tag, unregisters the server and closes it.
 */
using System;
using soldeVo;

// A robot program's OPC server: registers, starts, publishes a few tags, reads them back, shuts down.
class Program
{
    static void Main()
    {
        // The GUID is set before registering or starting, because the tests show velvatixInitOPC
        // returns 1 for a server without one.
        var server = new velvatixOPCSrvCls { velvatixGuid = "{6E8B1C2A-3F4D-4B5A-9C7E-1D2F3A4B5C6D}" };
        Console.WriteLine("register: " + server.velvatixUpdateRegistry("soldeVo.Robot", "Robot OPC server", "/opt/robot/robot.exe"));
        Console.WriteLine("init: " + server.velvatixInitOPC());

        // The last argument makes a tag writable by clients, so Robot.State, created with false,
        // refuses client writes.
        uint joint = server.velvatixCreateTag("Robot.Joint1", 0.0, OPC_Quality.OPC_QUALITY_GOOD, true);
        uint gripper = server.velvatixCreateTag("Robot.GripperClosed", false, OPC_Quality.OPC_QUALITY_GOOD, true);
        uint state = server.velvatixCreateTag("Robot.State", "idle", OPC_Quality.OPC_QUALITY_GOOD, false);

        server.velvatixUpdateTag(joint, 42.5, OPC_Quality.OPC_QUALITY_GOOD);
        server.velvatixUpdateTag(gripper, true, OPC_Quality.OPC_QUALITY_GOOD);
        // The stamp is a FILETIME tick count in UTC, which the read loop turns back into a date
        // with FromFileTimeUtc.
        server.velvatixUpdateTagWithTimeStamp(state, "moving", OPC_Quality.OPC_QUALITY_UNCERTAIN,
                                              new DateTime(2026, 1, 2, 3, 4, 5, DateTimeKind.Utc).ToFileTimeUtc());

        foreach (uint handle in new[] { joint, gripper, state })
        {
            object value = null;
            ushort quality = 0;
            long timestamp = 0;
            server.velvatixReadTagWithTimeStamp(handle, ref value, ref quality, ref timestamp);
            // Quality comes back as a ushort, so it is cast to OPC_Quality to print the enum name.
            Console.WriteLine("tag {0}: {1} ({2}), quality {3}, at {4:u}", handle, value, value.GetType().Name,
                              (OPC_Quality)quality, DateTime.FromFileTimeUtc(timestamp));
        }
        Console.WriteLine("clients: " + server.velvatixNumberOfClientConnectioned());
        Console.WriteLine("remove tag {0}: {1}", state, server.velvatixRemoveTag(state));
        Console.WriteLine("unregister: " + server.velvatixUnregisterServer("soldeVo.Robot"));
        server.Close();
    }
}

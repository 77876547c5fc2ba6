/*
 * Tests the client side by calling native client entry points directly. Connecting and
 * disconnecting change the count the server reports. A client write to a writable tag raises
 * velvatixEventWriteTag, stores the value and returns a result code. Each test starts its own
 * server through ServerTests.Start and disposes it at the end.
 */
using System.Runtime.InteropServices;
using soldeVo;
using Xunit;

public class ClientTests
{
    // The stand-in's client entry points, which only tests and tries call.
    [DllImport("WtOPCsvr.dll")]
    static extern bool ClientConnect();
    [DllImport("WtOPCsvr.dll")]
    static extern bool ClientDisconnect();
    [DllImport("WtOPCsvr.dll")]
    static extern bool ClientWriteTag(uint handle, [MarshalAs(UnmanagedType.Struct)] ref object value, ref uint resultCode);

    /// <summary>
    /// resultCode starts at 1 so a call that never sets it can be spotted. The helper asserts
    /// whether the native call accepted the write and returns the code written back, which the
    /// tests compare with OPC_QUALITY_GOOD on success.
    /// </summary>
    static uint Write(uint handle, object value, bool accepted = true)
    {
        uint resultCode = 1;
        Assert.Equal(accepted, ClientWriteTag(handle, ref value, ref resultCode));
        return resultCode;
    }

    [Fact]
    public void ClientsAreCounted()
    {
        using (var server = ServerTests.Start())
        {
            Assert.True(ClientConnect());
            Assert.True(ClientConnect());
            Assert.Equal(2, server.velvatixNumberOfClientConnectioned());
            Assert.True(ClientDisconnect());
            Assert.Equal(1, server.velvatixNumberOfClientConnectioned());
        }
    }

    [Fact]
    public void ClientWriteRaisesEventAndSetsTag()
    {
        using (var server = ServerTests.Start())
        {
            uint speed = server.velvatixCreateTag("speed", 0, OPC_Quality.OPC_QUALITY_BAD, true);
            Assert.True(ClientConnect());
            // This write comes before any handler is subscribed and is still accepted with a GOOD
            // code.
            Assert.Equal((uint)OPC_Quality.OPC_QUALITY_GOOD, Write(speed, 5));

            velvatixEventArgs seen = null;
            server.velvatixEventWriteTag += e => seen = e;
            Assert.Equal((uint)OPC_Quality.OPC_QUALITY_GOOD, Write(speed, 7));
            Assert.Equal(speed, seen.opcHandle);
            // The handler received the written int boxed as 7.
            Assert.Equal(7, seen.opcValue);
            object value = null;
            ushort quality = 0;
            long timestamp = 0;
            Assert.True(server.velvatixReadTagWithTimeStamp(speed, ref value, ref quality, ref timestamp));
            Assert.Equal(7, value);
            Assert.Equal((ushort)OPC_Quality.OPC_QUALITY_GOOD, quality);

            // A double written to a tag created from an int is accepted and the event reports int
            // 3, so the value arrives converted to the tag's type. A string that cannot be
            // converted is refused.
            Assert.Equal((uint)OPC_Quality.OPC_QUALITY_GOOD, Write(speed, 3.0));
            Assert.Equal(3, seen.opcValue);
            Write(speed, "fast", accepted: false);
        }
    }

    [Fact]
    public void ThrowingSubscriberLeavesResultCodeZero()
    {
        using (var server = ServerTests.Start())
        {
            server.velvatixEventWriteTag += e => throw new System.InvalidOperationException();
            uint speed = server.velvatixCreateTag("speed", 0, OPC_Quality.OPC_QUALITY_GOOD, true);
            Assert.True(ClientConnect());
            // When the write handler throws, the write is still accepted, but its result code is 0
            // instead of the quality.
            Assert.Equal(0u, Write(speed, 7));
        }
    }

    [Fact]
    public void OnlySubscribedHandlersSeeWritesToWritableTags()
    {
        using (var server = ServerTests.Start())
        {
            int removedCalls = 0, keptCalls = 0;
            velvatixEventHandler removed = e => removedCalls++;
            server.velvatixEventWriteTag += removed;
            server.velvatixEventWriteTag += e => keptCalls++;
            server.velvatixEventWriteTag -= removed;
            uint speed = server.velvatixCreateTag("speed", 0, OPC_Quality.OPC_QUALITY_GOOD, true);
            uint fixedTag = server.velvatixCreateTag("fixed", 0, OPC_Quality.OPC_QUALITY_GOOD, false);
            Assert.True(ClientConnect());

            // A write to a tag created not writable is refused and raises no event. Only the
            // handler left after -= runs for the writable tag.
            Write(fixedTag, 7, accepted: false);
            Assert.Equal(0, keptCalls);
            Write(speed, 7);
            Assert.Equal(1, keptCalls);
            Assert.Equal(0, removedCalls);
        }
    }
}

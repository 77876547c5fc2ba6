/*
 * Checks tag storage on a started server. Created tags get distinct non-zero handles, and reads
 * return the stored value, quality and FILETIME stamp. Updates replace those values, with or
 * without an explicit stamp. After a tag is removed, or for a handle never given out, reads,
 * updates and removal all fail.
 */
using soldeVo;
using Xunit;

public class TagTests
{
    [Fact]
    public void CreateThenReadGivesValueBack()
    {
        using (var server = ServerTests.Start())
        {
            uint count = server.velvatixCreateTag("count", 42, OPC_Quality.OPC_QUALITY_GOOD, false);
            uint state = server.velvatixCreateTag("state", "idle", OPC_Quality.OPC_QUALITY_GOOD, false);
            Assert.NotEqual(0u, count);
            Assert.NotEqual(count, state);
            object value = null;
            Assert.True(server.velvatixReadTag(count, ref value));
            Assert.Equal(42, value);
            Assert.True(server.velvatixReadTag(state, ref value));
            Assert.Equal("idle", value);
            // Creating a second tag with a name already in use returns handle 0.
            Assert.Equal(0u, server.velvatixCreateTag("count", 1, OPC_Quality.OPC_QUALITY_GOOD, false));
        }
    }

    [Fact]
    public void UpdateThenReadGivesNewValue()
    {
        using (var server = ServerTests.Start())
        {
            uint state = server.velvatixCreateTag("state", "idle", OPC_Quality.OPC_QUALITY_BAD, false);
            Assert.True(server.velvatixUpdateTag(state, "running", OPC_Quality.OPC_QUALITY_GOOD));
            // value starts as "old" so the assert proves the read overwrote it.
            object value = "old";
            ushort quality = 0;
            long timestamp = 0;
            Assert.True(server.velvatixReadTagWithTimeStamp(state, ref value, ref quality, ref timestamp));
            Assert.Equal("running", value);
            Assert.Equal((ushort)OPC_Quality.OPC_QUALITY_GOOD, quality);
            // Without an explicit stamp, the update records the current UTC time, checked here to
            // lie within the last minute.
            Assert.InRange(System.DateTime.FromFileTimeUtc(timestamp), System.DateTime.UtcNow.AddMinutes(-1), System.DateTime.UtcNow);
        }
    }

    [Fact]
    public void UpdateWithTimeStampReadsBackTheSameLong()
    {
        using (var server = ServerTests.Start())
        {
            uint angle = server.velvatixCreateTag("angle", 0.0, OPC_Quality.OPC_QUALITY_GOOD, false);
            // The test only checks that this exact long comes back unchanged from the read.
            const long stamp = 0x01DD6A2B9C3F1E07;
            Assert.True(server.velvatixUpdateTagWithTimeStamp(angle, 12.5, OPC_Quality.OPC_QUALITY_UNCERTAIN, stamp));
            object value = null;
            ushort quality = 0;
            long timestamp = 0;
            Assert.True(server.velvatixReadTagWithTimeStamp(angle, ref value, ref quality, ref timestamp));
            Assert.Equal(12.5, value);
            Assert.Equal((ushort)OPC_Quality.OPC_QUALITY_UNCERTAIN, quality);
            Assert.Equal(stamp, timestamp);
        }
    }

    [Fact]
    public void RemovedOrUnknownHandleFails()
    {
        using (var server = ServerTests.Start())
        {
            uint gripper = server.velvatixCreateTag("gripper", true, OPC_Quality.OPC_QUALITY_GOOD, false);
            object value = null;
            Assert.True(server.velvatixReadTag(gripper, ref value));
            Assert.Equal(true, value);
            Assert.True(server.velvatixRemoveTag(gripper));
            ushort quality = 0;
            // timestamp starts at 1 so the next assert proves a failed read resets it to 0.
            long timestamp = 1;
            Assert.False(server.velvatixReadTagWithTimeStamp(gripper, ref value, ref quality, ref timestamp));
            Assert.Equal(0, timestamp);
            // gripper + 100 is a handle that no tag was given.
            Assert.False(server.velvatixReadTag(gripper + 100, ref value));
            Assert.False(server.velvatixUpdateTag(gripper, false, OPC_Quality.OPC_QUALITY_GOOD));
            Assert.False(server.velvatixRemoveTag(gripper));
        }
    }
}

/*
 * Tests server lifetime and the return codes of the start, registry and timer calls. Start is the
 * shared helper that the other test classes also use. It creates a server with the test GUID and
 * asserts that velvatixInitOPC returns 0.
 */
using soldeVo;
using Xunit;

// The native stand-in has one global state, so the tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

public class ServerTests
{
    public const string Guid = "{6E8B1C2A-3F4D-4B5A-9C7E-1D2F3A4B5C6D}";

    public static velvatixOPCSrvCls Start()
    {
        var server = new velvatixOPCSrvCls { velvatixGuid = Guid };
        Assert.Equal(0, server.velvatixInitOPC());
        return server;
    }

    [Fact]
    public void InitStartsOnceUntilDisposedOrClosed()
    {
        // Init returns 1 without a GUID and also on a second init of a running server. After Close
        // or Dispose, a new server can start again.
        using (var noGuid = new velvatixOPCSrvCls())
            Assert.Equal(1, noGuid.velvatixInitOPC());
        using (var server = Start())
            Assert.Equal(1, server.velvatixInitOPC());
        var again = Start();
        again.Close();
        Start().Dispose();
    }

    [Fact]
    public void RegisterThenUnregister()
    {
        var server = new velvatixOPCSrvCls { velvatixGuid = Guid };
        Assert.Equal(0, server.velvatixUpdateRegistry("soldeVo.Test", "test server", "/usr/bin/test"));
        Assert.Equal(0, server.velvatixUnregisterServer("soldeVo.Test"));
        // Unregistering a second time returns 1, and a GUID not in CLSID form makes registration
        // return 1.
        Assert.Equal(1, server.velvatixUnregisterServer("soldeVo.Test"));
        server.velvatixGuid = "not-a-clsid";
        Assert.Equal(1, server.velvatixUpdateRegistry("soldeVo.Test", "test server", "/usr/bin/test"));
    }

    [Fact]
    public void DeactivateTimerIsRefused()
    {
        var server = new velvatixOPCSrvCls();
        // Both keys are refused, but with different codes, 1 and 2.
        Assert.Equal(1, server.velvatixDeactivate30MinTimer("wrong"));
        Assert.Equal(2, server.velvatixDeactivate30MinTimer("B44540C7-51FF-4fa5-BD16-3C32EDE3FDCE"));
    }
}

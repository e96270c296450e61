using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Connection.OPCUA;
using Stubs;
using Xunit;

public class OpcUaTests
{
    private const string Url = "opc.tcp://localhost:4840";
    private readonly OpcUaServer _server = new OpcUaServer(Url, ("operator", "secret"));
    private readonly List<object> _values = new();

    public OpcUaTests()
    {
        // OpcClient is static, and later connects return a stored one unchanged, so it is cleared
        // before every test.
        OpcUa.OpcClient = null;
    }

    [Fact]
    public void NodePrependsConfiguredPrefix()
    {
        Assert.Equal("ns=2;s=Tank1", OpcUa.Node("Tank1"));
    }

    [Fact]
    public async Task ConnectWithUserRefusesWrongPasswordThenConnectsAndKeepsClient()
    {
        Assert.Null(await OpcUa.ConnectOpcServer(Url, "operator", "wrong", null));
        var client = await OpcUa.ConnectOpcServer(Url, "operator", "secret", null);
        Assert.NotNull(client.Session);
        Assert.Same(client, OpcUa.OpcSub.Client);
        // A client is already stored, so this returns it without touching the url, which has no
        // server.
        Assert.Same(client, await OpcUa.ConnectOpcServer("opc.tcp://other:4840", null));
    }

    [Fact]
    public async Task ConnectAnonymouslyRefusesUnknownUrlThenConnects()
    {
        // With no server at the url, the connect gives null rather than throwing.
        Assert.Null(await OpcUa.ConnectOpcServer("opc.tcp://other:4840", null));
        Assert.NotNull((await OpcUa.ConnectOpcServer(Url, null)).Session);
        Assert.Same(OpcUa.OpcClient, OpcUa.OpcSub.Client);
    }

    [Fact]
    public async Task ListenDeliversNonNullValuesOfItsNodeOnly()
    {
        // Assert.Throws needs exactly Exception, not a subclass.
        Assert.Throws<Exception>(() => new OpcUa.Sub(null));
        await OpcUa.ConnectOpcServer(Url, "operator", "secret", null);
        var node = OpcUa.Node("Tank1");
        OpcUa.OpcSub.Listen(node, _values.Add);
        _server.Write(node, 1.5);
        _server.Write(OpcUa.Node("Tank2"), 9);
        // A null value is skipped, and the Tank2 write never reaches this listener.
        _server.Write(node, null);
        _server.Write(node, 2.5);
        Assert.Equal(new object[] { 1.5, 2.5 }, _values);
    }

    [Fact]
    public async Task ClearStopsDelivery()
    {
        await OpcUa.ConnectOpcServer(Url, "operator", "secret", null);
        OpcUa.OpcSub.Listen("ns=2;s=Tank1", _values.Add);
        OpcUa.OpcSub.Clear();
        _server.Write("ns=2;s=Tank1", 1.5);
        Assert.Empty(_values);
    }

    [Fact]
    public async Task BothConnectsRunReconnectHandlerWhenServerDrops()
    {
        await OpcUa.ConnectOpcServer(Url, "operator", "secret", (_, _) => _values.Add("user"));
        // Clearing the stored client lets the next connect make a second client; Stop drops both
        // in connect order, so user comes before anonymous.
        OpcUa.OpcClient = null;
        await OpcUa.ConnectOpcServer(Url, (_, _) => _values.Add("anonymous"));
        _server.Stop();
        Assert.Equal(new object[] { "user", "anonymous" }, _values);
    }
}

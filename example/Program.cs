using System;
using Connection.OPCUA;
using Stubs;

// example USER PASSWORD NODE VALUE...; the stand-in server takes operator/secret.
const string url = "opc.tcp://localhost:4840";
var server = new OpcUaServer(url, ("operator", "secret"));
if (await OpcUa.ConnectOpcServer(url, args[0], args[1], (_, _) => Console.WriteLine("Connection dropped")) == null)
{
    Console.WriteLine($"Connection refused for {args[0]}");
    return;
}
var node = OpcUa.Node(args[2]);
OpcUa.OpcSub.Listen(node, value => Console.WriteLine($"{node} = {value}"));
foreach (var value in args[3..]) server.Write(node, value);
OpcUa.OpcSub.Clear();
// Stopping drops the client, so the handler given to the connect prints Connection dropped last.
server.Stop();

// Stand-in for the OPC UA client packages (Opc.Ua, Opc.Ua.Client, OpcUaHelper), which no registry here
// serves, with only the members src/OpcUa.cs calls; and a plain stand-in for the OPC UA server (the
// PLC), held in this process under its url. Nothing goes over the network.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Opc.Ua;
using Opc.Ua.Client;
using OpcUaHelper;

namespace Opc.Ua
{
    public class AnonymousIdentityToken
    {
    }

    public record UserIdentity(string UserName, string Password)
    {
        public UserIdentity(AnonymousIdentityToken token) : this(null, null)
        {
        }
    }

    public record NodeId(string Id);

    public record DataValue(object Value);

    public record MonitoredItemNotification(DataValue Value);

    public static class Attributes
    {
        public const uint Value = 13;
    }
}

namespace Opc.Ua.Client
{
    public record MonitoredItemNotificationEventArgs(object NotificationValue);

    public class MonitoredItem
    {
        public NodeId StartNodeId;
        public uint AttributeId;
        public string DisplayName;
        public int SamplingInterval, QueueSize;
        public bool DiscardOldest;
        public event Action<MonitoredItem, MonitoredItemNotificationEventArgs> Notification;

        internal void Notify(object value)
        {
            Notification?.Invoke(this, new(new MonitoredItemNotification(new DataValue(value))));
        }
    }

    public class Subscription
    {
        public bool PublishingEnabled;
        public int PublishingInterval, KeepAliveCount, LifetimeCount, MaxNotificationsPerPublish, Priority;
        public string DisplayName;
        internal readonly List<MonitoredItem> Items = new();
        internal Session Session;

        // The stand-in's default subscription holds no settings to copy.
        public Subscription(Subscription template)
        {
        }

        public void AddItem(MonitoredItem item)
        {
            Items.Add(item);
        }

        /// <summary>
        /// This stub only records the subscription in its session so that OpcUaServer.Write can
        /// find it, where the real Create registers it on the server. Without an earlier
        /// Session.AddSubscription, Session is null and this throws.
        /// </summary>
        public void Create()
        {
            Session.Created.Add(this);
        }
    }

    public class Session
    {
        public readonly Subscription DefaultSubscription = new(null);
        internal readonly List<Subscription> Created = new();

        public void AddSubscription(Subscription subscription)
        {
            // This only links the subscription to the session, where the real Session also adds it
            // to its subscriptions list.
            subscription.Session = this;
        }

        public void RemoveSubscriptions(IEnumerable<Subscription> subscriptions)
        {
            foreach (var subscription in subscriptions) Created.Remove(subscription);
        }
    }
}

namespace OpcUaHelper
{
    public class OpcUaClient
    {
        public UserIdentity UserIdentity;
        public int ReconnectPeriod;
        public Session Session;
        public event EventHandler ReconnectStarting;

        public Task ConnectServer(string url)
        {
            // An unknown url throws KeyNotFoundException here, and a refused user throws
            // UnauthorizedAccessException; both are errors of this stub, not of the real client.
            Stubs.OpcUaServer.Servers[url].Accept(this);
            return Task.CompletedTask;
        }

        internal void Drop()
        {
            ReconnectStarting?.Invoke(this, EventArgs.Empty);
        }
    }
}

namespace Stubs
{
    /// <summary>
    /// The OPC UA server: accepts anonymous clients and the given user name and password pairs.
    /// </summary>
    public class OpcUaServer
    {
        internal static readonly Dictionary<string, OpcUaServer> Servers = new();
        private readonly string _url;
        private readonly (string, string)[] _users;
        private readonly List<OpcUaClient> _clients = new();

        public OpcUaServer(string url, params (string, string)[] users)
        {
            _url = url;
            _users = users;
            Servers[url] = this;
        }

        internal void Accept(OpcUaClient client)
        {
            var id = client.UserIdentity;
            if (id.UserName != null && !_users.Contains((id.UserName, id.Password)))
                throw new UnauthorizedAccessException();
            client.Session = new Session();
            _clients.Add(client);
        }

        public void Write(string node, object value)
        {
            foreach (var item in _clients.SelectMany(c => c.Session.Created).SelectMany(s => s.Items)
                         .Where(i => i.StartNodeId == new NodeId(node)).ToList())
                item.Notify(value);
        }

        public void Stop()
        {
            Servers.Remove(_url);
            _clients.ForEach(c => c.Drop());
            _clients.Clear();
        }
    }
}

/*
 * Holds one process-wide OPC UA client and a subscription helper in static fields. Either
 * ConnectOpcServer overload builds the client once, connects it, and only on success creates
 * OpcSub around it, so OpcSub is unset until a connect succeeds. Later calls return the cached
 * client. Callers then use OpcSub.Listen to watch node values, Node to build node ids from a
 * configured prefix, and Clear to drop the subscriptions Listen made.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Config.App;
using Opc.Ua;
using Opc.Ua.Client;
using OpcUaHelper;

namespace Connection.OPCUA
{
    public class OpcUa
    {
        public static OpcUaClient OpcClient;
        
        public static Sub OpcSub;

        /// <summary>
        /// Plain concatenation, e.g. prefix "ns=2;s=" and node "Tag1" give "ns=2;s=Tag1".
        /// </summary>
        public static string Node(string node)
        {
            return AppConfig.Get(AppConfigKeys.OPC.NODE_PREFIX) + node;
        }
        
        public static async Task<OpcUaClient?> ConnectOpcServer(string url, string username, string password, EventHandler reconnect)
        {
            // The cached client is returned even if url or credentials differ from the first call.
            if (OpcClient != null) return OpcClient;
            OpcClient = new OpcUaClient
            {
                UserIdentity = new UserIdentity(username, password),
            };
            if (reconnect != null) OpcClient.ReconnectStarting += reconnect;
            try
            {
                await OpcClient.ConnectServer(url);
            }
            catch (Exception)
            {
                // Resetting the field lets a later call try again instead of getting back an
                // unconnected client.
                OpcClient = null;
                return null;
            }
            OpcSub = new Sub(OpcClient);
            return OpcClient;
        }
        
        /// <summary>
        /// Same flow as the credential overload, but with an anonymous identity and ReconnectPeriod
        /// set to 3.
        /// </summary>
        public static async Task<OpcUaClient?> ConnectOpcServer(string url, EventHandler reconnect)
        {
            if (OpcClient != null) return OpcClient;
            OpcClient = new OpcUaClient
            {
                UserIdentity = new UserIdentity(new AnonymousIdentityToken()),
                ReconnectPeriod = 3
            };
            OpcClient.ReconnectStarting += reconnect;
            try
            {
                await OpcClient.ConnectServer(url);
            }
            catch (Exception)
            {
                OpcClient = null;
                return null;
            }
            OpcSub = new Sub(OpcClient);
            return OpcClient;
        }

        /// <summary>
        /// Uses the session read from the client at construction, and every subscription goes to
        /// that session.
        /// </summary>
        public class Sub
        {
            private readonly Session _session;

            public readonly OpcUaClient Client;

            private readonly List<Subscription> _subs = new List<Subscription>();
            public Sub(OpcUaClient client)
            {
                Client = client;
                if (Client == null) throw new Exception("OpcUaClient不能为空");
                _session = Client.Session;
            }

            public void Listen(string key, Action<object> callback)
            {
                // Each call makes its own subscription holding one monitored item, so listening
                // twice to one key gives two subscriptions and two callbacks.
                var subscription = new Subscription(_session.DefaultSubscription)
                {
                    PublishingEnabled = true,
                    PublishingInterval = 100,
                    KeepAliveCount = 10,
                    LifetimeCount = 2400,
                    MaxNotificationsPerPublish = 1,
                    Priority = 10
                };
                subscription.DisplayName = "Sub" + key;

                var monitoredItem = new MonitoredItem()
                {
                    StartNodeId = new NodeId(key),
                    AttributeId = Attributes.Value,
                    DisplayName = key,
                    SamplingInterval = 250,
                    QueueSize = 2,
                    DiscardOldest = true
                };
                monitoredItem.Notification += (_, args) =>
                {
                    if (args.NotificationValue is MonitoredItemNotification notification)
                    {
                        // Null values are dropped, so the callback only sees non-null values.
                        if(notification.Value.Value == null) return;
                        callback?.Invoke(notification.Value.Value);
                    }
                };

                subscription.AddItem(monitoredItem);
                // The subscription is attached to the session and recorded before Create sends it
                // to the server.
                _session.AddSubscription(subscription);
                _subs.Add(subscription);
                subscription.Create();
            }

            public void Clear()
            {
                // Removes only the subscriptions this instance recorded, then forgets them.
                _session.RemoveSubscriptions(_subs);
                _subs.Clear();
            }
        }
    }
}

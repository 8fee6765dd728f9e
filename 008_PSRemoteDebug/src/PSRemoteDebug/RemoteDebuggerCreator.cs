using System;
using System.Collections;
using System.Runtime.Remoting;
using System.Runtime.Remoting.Channels;
using System.Runtime.Remoting.Channels.Ipc;
using System.Runtime.Serialization.Formatters;
using System.Security.Principal;
using PowerShellDebuggerConsole;

namespace PSRemoteDebug
{
    /// <summary>
    /// Publishes and finds the two ends of remote debugging over IPC channels: a server's channel is named by its
    /// serverID, a console client's by its clientID.
    /// </summary>
    public static class RemoteDebuggerCreator
    {
        private const string ServerUri = "RemoteDebuggerServer.rem";
        private static readonly object locker = new object();
        private static bool serverPublished;

        /// <summary>
        /// The channel name is also the IPC port name, so each ID must be unique on the machine. A
        /// second registration of the same name in one process throws.
        /// </summary>
        private static void RegisterChannel(string portName)
        {
            Hashtable properties = new Hashtable();
            properties["name"] = portName;
            properties["portName"] = portName;
            // only processes of this user may connect: the formatter below takes any type
            properties["authorizedGroup"] = WindowsIdentity.GetCurrent().Name;
            BinaryServerFormatterSinkProvider serverProvider = new BinaryServerFormatterSinkProvider();
            // breakpoint infos, members and the clients themselves cross by reference
            serverProvider.TypeFilterLevel = TypeFilterLevel.Full;
            ChannelServices.RegisterChannel(new IpcChannel(properties, new BinaryClientFormatterSinkProvider(), serverProvider), false);
        }

        internal static string ClientUri(string clientID)
        {
            // Client ID "abc" gives the object URI "RemoteDebuggerClient_#abc.rem". The server
            // strips this prefix again to find its dictionary key.
            return "RemoteDebuggerClient_#" + clientID + ".rem";
        }

        /// <summary>
        /// In the IDE's process: a channel for this server, and the server that routes every client's calls.
        /// </summary>
        public static void RegisterServer(string serverID)
        {
            lock (locker)
            {
                RegisterChannel(serverID);
                // Every server gets its own channel. The singleton service type is registered only
                // once per process, so all later servers share that one published endpoint.
                if (!serverPublished)
                {
                    RemotingConfiguration.RegisterWellKnownServiceType(typeof(RemoteDebuggerServer), ServerUri, WellKnownObjectMode.Singleton);
                    serverPublished = true;
                }
            }
        }

        /// <summary>
        /// In the IDE's process: the client that the console client with this ID has published.
        /// </summary>
        public static IRemotingClient GetClient(string clientID)
        {
            // This returns a proxy without connecting, so a missing or dead client shows up only
            // on the first call.
            return (IRemotingClient)Activator.GetObject(typeof(RemoteDebuggerClient), "ipc://" + clientID + "/" + ClientUri(clientID));
        }

        /// <summary>
        /// In the console client: publishes the client under its ID and returns the server it reports to.
        /// </summary>
        internal static IRemotingServer RegisterClient(RemoteDebuggerClient client, string clientID, string serverID)
        {
            lock (locker)
            {
                RegisterChannel(clientID);
                RemotingServices.Marshal(client, ClientUri(clientID));
            }
            // This is the singleton behind the server ID's port. Every call passes the sender so
            // that it can route by client ID to the server that started this client.
            return (IRemotingServer)Activator.GetObject(typeof(IRemotingServer), "ipc://" + serverID + "/" + ServerUri);
        }
    }
}

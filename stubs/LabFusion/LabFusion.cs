// Stand-in for the LabFusion mod: a lobby between instances of the stand-in game, over TCP on
// 127.0.0.1 only. The host passes every frame on; each frame is read on a socket thread and
// handled on the game's main thread, in FusionMod.OnUpdate.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Runtime.CompilerServices;
using System.Threading;
using LabFusion.Player;
using LabFusion.SDK.Modules;
using MelonLoader;

[assembly: MelonInfo(typeof(LabFusion.FusionMod), "LabFusion", "1.0.0", "Lakatrazz")]

namespace LabFusion
{
    public class FusionMod : MelonMod
    {
        public override void OnUpdate()
        {
            while (Network.Lobby.Inbox.TryDequeue(out Action action))
                action();
        }
    }
}

namespace LabFusion.Player
{
    public class PlayerMetadata
    {
        public string Nickname;
        public string Username;
    }

    public class PlayerID
    {
        public readonly byte SmallID;
        public readonly ulong PlatformID;
        public readonly PlayerMetadata Metadata;

        public PlayerID(byte smallId, ulong platformId, string nickname)
        {
            SmallID = smallId;
            PlatformID = platformId;
            // Username is set to the nickname as well; in LabFusion the username comes from the
            // player's platform account and can differ from the chosen nickname.
            Metadata = new PlayerMetadata { Nickname = nickname, Username = nickname };
        }

        public bool IsMe => PlatformID == PlayerIDManager.LocalPlatformID;
    }

    public static class PlayerIDManager
    {
        // The local player's Steam ID and nickname, which the stand-in game is started with.
        public static ulong LocalPlatformID;
        public static string LocalNickname;

        // Everyone in the server, this player included; empty outside one.
        public static readonly List<PlayerID> PlayerIDs = new List<PlayerID>();
    }
}

namespace LabFusion.SDK.Modules
{
    public abstract class Module
    {
        protected internal abstract void OnModuleRegistered();
    }

    public static class ModuleManager
    {
        public static void RegisterModule<T>() where T : Module, new() => new T().OnModuleRegistered();
    }

    public abstract class ModuleMessageHandler
    {
        private static readonly Dictionary<string, ModuleMessageHandler> Handlers = new Dictionary<string, ModuleMessageHandler>();

        public static void RegisterHandler<T>() where T : ModuleMessageHandler, new() => Handlers[typeof(T).FullName] = new T();

        internal static void Receive(BinaryReader reader)
        {
            if (Handlers.TryGetValue(reader.ReadString(), out ModuleMessageHandler handler))
                handler.Handle(reader);
        }

        internal abstract void Handle(BinaryReader reader);
    }

    public abstract class ModuleMessageHandler<TData> : ModuleMessageHandler where TData : Network.INetSerializable, new()
    {
        internal override void Handle(BinaryReader reader)
        {
            var data = new TData();
            data.Deserialize(reader);
            OnHandleMessage(data);
        }

        protected abstract void OnHandleMessage(TData data);
    }
}

namespace LabFusion.Network
{
    public interface INetSerializable
    {
        void Serialize(BinaryWriter writer);
        void Deserialize(BinaryReader reader);
    }

    public enum RelayType
    {
        /// <summary>
        /// Only ToOtherClients exists here; LabFusion's RelayType has further routes, such as to
        /// the server or to a single target.
        /// </summary>
        ToOtherClients
    }

    public enum NetworkChannel
    {
        /// <summary>
        /// Only Reliable exists here; LabFusion also has an unreliable channel.
        /// </summary>
        Reliable
    }

    public class MessageRoute
    {
        /// <summary>
        /// Both arguments are dropped, so a route carries nothing; in LabFusion the route decides
        /// who receives the message and over which channel.
        /// </summary>
        public MessageRoute(RelayType type, NetworkChannel channel) { }
    }

    public static class NetworkInfo
    {
        public static bool HasServer { get; internal set; }
        public static bool IsHost { get; internal set; }
    }

    public static class MessageRelay
    {
        // Every route here goes to every other client: the host sends to all who joined, a client
        // to the host, which passes it on.
        public static void RelayModule<TMessage, TData>(TData data, MessageRoute route)
            where TMessage : ModuleMessageHandler<TData> where TData : INetSerializable, new() =>
            Lobby.Relay(Lobby.Pack(writer =>
            {
                writer.Write(typeof(TMessage).FullName);
                data.Serialize(writer);
            }));
    }

    public static class LobbyHooking
    {
        // Raised on everyone already in the server when a player joins it.
        public static event Action<PlayerID> OnPlayerJoined;

        internal static void Joined(PlayerID player)
        {
            MelonLogger.Msg($"[LabFusion] {player.Metadata.Nickname} joined the server");
            OnPlayerJoined?.Invoke(player);
        }
    }

    public static class SpawnResponder
    {
        // Called on every client in the server, the spawner's included, for each prop spawned.
        // The stand-in game has no world to put the prop in; kept out of line so it can be patched.
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void OnSpawnReceived(byte owner, string barcode) { }
    }

    // The player's own acts in the stand-in game (host, join, spawn), and the host's kick.
    public static class Lobby
    {
        private const byte HelloFrame = 0, PlayersFrame = 1, ModuleFrame = 2, SpawnFrame = 3, KickFrame = 4;

        internal static readonly ConcurrentQueue<Action> Inbox = new ConcurrentQueue<Action>();

        // The host keeps a peer for each player who joined; a client keeps the host alone.
        private static readonly List<Peer> Peers = new List<Peer>();
        private static byte _nextSmallId;

        private class Peer
        {
            public TcpClient Client;
            public BinaryWriter Writer;
            public byte SmallID;
        }

        public static void Host(int port)
        {
            var listener = new TcpListener(IPAddress.Loopback, port);
            listener.Start();
            NetworkInfo.HasServer = NetworkInfo.IsHost = true;
            _nextSmallId = 1;
            PlayerIDManager.PlayerIDs.Add(new PlayerID(0, PlayerIDManager.LocalPlatformID, PlayerIDManager.LocalNickname));
            Background(() =>
            {
                while (true)
                    Connect(listener.AcceptTcpClient());
            });
            MelonLogger.Msg("[LabFusion] Hosting a server on 127.0.0.1:" + port);
        }

        public static void Join(int port)
        {
            Peers.Add(Connect(new TcpClient("127.0.0.1", port)));
            NetworkInfo.HasServer = true;
            Send(Peers[0], HelloFrame, Pack(writer =>
            {
                writer.Write(PlayerIDManager.LocalPlatformID);
                writer.Write(PlayerIDManager.LocalNickname);
            }));
        }

        public static void Spawn(string barcode)
        {
            if (!NetworkInfo.HasServer)
                MelonLogger.Msg("[LabFusion] Not in a server.");
            else if (NetworkInfo.IsHost)
                SpawnFor(0, barcode);
            else
                Send(Peers[0], SpawnFrame, Pack(writer => writer.Write(barcode)));
        }

        public static void Kick(PlayerID player)
        {
            Peer peer = Peers.Find(p => p.SmallID == player.SmallID);
            if (!NetworkInfo.IsHost || peer == null)
                return;

            Send(peer, KickFrame, new byte[0]);
            peer.Client.Client.Shutdown(SocketShutdown.Send);
            Drop(peer);
        }

        internal static void Relay(byte[] payload)
        {
            foreach (Peer peer in Peers)
                Send(peer, ModuleFrame, payload);
        }

        internal static byte[] Pack(Action<BinaryWriter> write)
        {
            var stream = new MemoryStream();
            write(new BinaryWriter(stream));
            return stream.ToArray();
        }

        private static Peer Connect(TcpClient client)
        {
            var peer = new Peer { Client = client, Writer = new BinaryWriter(client.GetStream()) };
            Background(() =>
            {
                var reader = new BinaryReader(client.GetStream());
                try
                {
                    while (true)
                    {
                        byte kind = reader.ReadByte();
                        byte[] payload = reader.ReadBytes(reader.ReadInt32());
                        Inbox.Enqueue(() => Receive(peer, kind, payload));
                    }
                }
                catch (Exception)
                {
                    Inbox.Enqueue(() => Drop(peer));
                }
            });
            return peer;
        }

        private static void Receive(Peer from, byte kind, byte[] payload)
        {
            var reader = new BinaryReader(new MemoryStream(payload));
            List<PlayerID> players = PlayerIDManager.PlayerIDs;
            switch (kind)
            {
                case HelloFrame:
                    from.SmallID = _nextSmallId++;
                    Peers.Add(from);
                    var joined = new PlayerID(from.SmallID, reader.ReadUInt64(), reader.ReadString());
                    players.Add(joined);
                    SendPlayers();
                    LobbyHooking.Joined(joined);
                    break;
                case PlayersFrame:
                    var before = new List<PlayerID>(players);
                    players.Clear();
                    for (int count = reader.ReadInt32(); count > 0; count--)
                        players.Add(new PlayerID(reader.ReadByte(), reader.ReadUInt64(), reader.ReadString()));
                    // The joiner's own first list names nobody who joined.
                    foreach (PlayerID player in players)
                    {
                        if (before.Count > 0 && !before.Exists(old => old.SmallID == player.SmallID))
                            LobbyHooking.Joined(player);
                    }
                    break;
                case ModuleFrame:
                    // Only the host has peers other than the sender.
                    foreach (Peer peer in Peers)
                    {
                        if (peer != from)
                            Send(peer, kind, payload);
                    }
                    ModuleMessageHandler.Receive(reader);
                    break;
                case SpawnFrame:
                    // A client asks the host, which names the owner and tells everyone.
                    if (NetworkInfo.IsHost)
                        SpawnFor(from.SmallID, reader.ReadString());
                    else
                        SpawnResponder.OnSpawnReceived(reader.ReadByte(), reader.ReadString());
                    break;
                case KickFrame:
                    Leave("You were kicked from the server.");
                    break;
            }
        }

        private static void SpawnFor(byte owner, string barcode)
        {
            byte[] payload = Pack(writer =>
            {
                writer.Write(owner);
                writer.Write(barcode);
            });
            foreach (Peer peer in Peers)
                Send(peer, SpawnFrame, payload);
            SpawnResponder.OnSpawnReceived(owner, barcode);
        }

        private static void SendPlayers()
        {
            byte[] payload = Pack(writer =>
            {
                writer.Write(PlayerIDManager.PlayerIDs.Count);
                foreach (PlayerID player in PlayerIDManager.PlayerIDs)
                {
                    writer.Write(player.SmallID);
                    writer.Write(player.PlatformID);
                    writer.Write(player.Metadata.Nickname);
                }
            });
            foreach (Peer peer in Peers)
                Send(peer, PlayersFrame, payload);
        }

        // A peer whose connection ended: the host lets the others know, a client is out.
        private static void Drop(Peer peer)
        {
            if (!Peers.Remove(peer))
                return;

            if (!NetworkInfo.IsHost)
            {
                Leave("The server closed.");
                return;
            }

            PlayerID gone = PlayerIDManager.PlayerIDs.Find(player => player.SmallID == peer.SmallID);
            PlayerIDManager.PlayerIDs.Remove(gone);
            SendPlayers();
            MelonLogger.Msg($"[LabFusion] {gone.Metadata.Nickname} left the server");
        }

        private static void Leave(string reason)
        {
            foreach (Peer peer in Peers)
                peer.Client.Close();
            Peers.Clear();
            PlayerIDManager.PlayerIDs.Clear();
            NetworkInfo.HasServer = false;
            MelonLogger.Msg("[LabFusion] " + reason);
        }

        private static void Send(Peer peer, byte kind, byte[] payload)
        {
            try
            {
                peer.Writer.Write(kind);
                peer.Writer.Write(payload.Length);
                peer.Writer.Write(payload);
                peer.Writer.Flush();
            }
            catch (IOException)
            {
                // Its reader drops a peer that has gone.
            }
        }

        private static void Background(ThreadStart work) => new Thread(work) { IsBackground = true }.Start();
    }
}

/*
 * Keeps rail state in sync between a Mirror host and its clients. Clients send RailRequest
 * messages: a periodic Hello, plus actions through Send. The host keeps a Peer for each
 * connection, answers Hello with a snapshot, drops stale, repeated or too-fast requests and passes
 * the rest to the plugin. The host also pushes the full state every 10 seconds as gzip-compressed
 * Base64 JSON split into 2048-character chunks, and cart motion every 0.1 seconds. Clients
 * reassemble and validate the chunks before handing the state to the plugin. Update must be called
 * repeatedly: it registers and drops handlers as the server and client start and stop, and it
 * drives every timer.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Text;
using Mirror;
using Newtonsoft.Json;
using UnityEngine;

namespace NorlaLia
{
    public sealed class RailNetwork
    {
        /// <summary>
        /// Server-side record for each connection: the connection object it was made for, the
        /// highest request sequence seen, and the earliest times a next action and a next Hello are
        /// accepted.
        /// </summary>
        private sealed class Peer
        {
            public NetworkConnectionToClient Connection;
            public int LastSequence;
            public float NextAction, NextHello;
        }

        private readonly RailPlugin plugin;
        /// <summary>
        /// Keyed by connectionId. An entry is replaced when that id shows up with a new connection
        /// object, and RemotePeers removes it once the id leaves NetworkServer.connections.
        /// </summary>
        private readonly Dictionary<int, Peer> peers = new Dictionary<int, Peer>();
        private bool serverRegistered, clientRegistered, connected;
        private float nextHello, nextSnapshot, nextMotion;
        /// <summary>
        /// acceptedSequence and assemblingSequence start at -1. The host pre-increments
        /// snapshotSequence from 0, so every real snapshot sequence is above them.
        /// </summary>
        private int sendSequence, snapshotSequence, acceptedSequence = -1, assemblingSequence = -1;
        private string assemblingSession;
        /// <summary>
        /// Slots for the chunks of the snapshot being assembled. It is null when no assembly is in
        /// progress, and Update clears it once assemblyDeadline passes.
        /// </summary>
        private string[] chunks;
        private float assemblyDeadline;
        public bool Connected => connected;
        public int PeerCount => peers.Count;

        public RailNetwork(RailPlugin owner)
        {
            plugin = owner;
            // The serializers go into Mirror's static Writer and Reader slots, so they apply
            // process-wide and not just to this instance.
            InstallSerializers();
        }

        /// <summary>
        /// Each reader must read the same fields in the same order as its writer. Client and host
        /// agree on this only through RailProtocol.Current.
        /// </summary>
        private static void InstallSerializers()
        {
            Writer<RailRequest>.write = (w, m) =>
            {
                // Action goes on the wire as a single byte, so only ActionKind values 0 to 255
                // come back unchanged.
                w.WriteInt(m.Protocol); w.WriteInt(m.Sequence); w.WriteInt(m.Revision); w.WriteByte((byte)m.Action);
                w.WriteInt(m.Number); w.WriteInt(m.Amount); w.WriteString(m.Session); w.WriteString(m.Item); w.WriteVector3(m.Position); w.WriteFloat(m.Yaw);
            };
            Reader<RailRequest>.read = r => new RailRequest { Protocol = r.ReadInt(), Sequence = r.ReadInt(), Revision = r.ReadInt(), Action = (ActionKind)r.ReadByte(), Number = r.ReadInt(), Amount = r.ReadInt(), Session = r.ReadString(), Item = r.ReadString(), Position = r.ReadVector3(), Yaw = r.ReadFloat() };
            Writer<RailSnapshot>.write = (w, m) => { w.WriteString(m.Session); w.WriteInt(m.Sequence); w.WriteInt(m.Index); w.WriteInt(m.Count); w.WriteString(m.Data); };
            Reader<RailSnapshot>.read = r => new RailSnapshot { Session = r.ReadString(), Sequence = r.ReadInt(), Index = r.ReadInt(), Count = r.ReadInt(), Data = r.ReadString() };
            Writer<RailMotion>.write = (w, m) => { w.WriteString(m.Session); w.WriteInt(m.Revision); w.WriteInt(m.CartId); w.WriteInt(m.RailId); w.WriteInt(m.Direction); w.WriteFloat(m.Distance); w.WriteBool(m.Running); };
            Reader<RailMotion>.read = r => new RailMotion { Session = r.ReadString(), Revision = r.ReadInt(), CartId = r.ReadInt(), RailId = r.ReadInt(), Direction = r.ReadInt(), Distance = r.ReadFloat(), Running = r.ReadBool() };
            Writer<RailNotice>.write = (w, m) => w.WriteString(m.Text);
            Reader<RailNotice>.read = r => new RailNotice { Text = r.ReadString() };
        }

        public void Update()
        {
            // When the server stops, peers are cleared, because their connections no longer mean
            // anything.
            if (!NetworkServer.active && serverRegistered) { serverRegistered = false; peers.Clear(); }
            if (NetworkServer.active && !serverRegistered) { NetworkServer.RegisterHandler<RailRequest>(OnRequest); serverRegistered = true; }
            // When the client stops, ResetClient drops any partial assembly and the accepted
            // sequence.
            if (!NetworkClient.active && clientRegistered) { clientRegistered = false; ResetClient(); }
            if (NetworkClient.active && !clientRegistered)
            {
                NetworkClient.RegisterHandler<RailSnapshot>(OnSnapshot);
                NetworkClient.RegisterHandler<RailMotion>(OnMotion);
                NetworkClient.RegisterHandler<RailNotice>(m => plugin.Notify(m.Text));
                // The first Hello goes out 1 second after the handlers are registered.
                clientRegistered = true; nextHello = Time.unscaledTime + 1f;
            }
            // Only a pure client sends Hello. It repeats every 3 seconds until a snapshot sets
            // connected, and every 10 seconds after that.
            if (NetworkClient.isConnected && NetworkClient.ready && plugin.InLevel && !NetworkServer.active && Time.unscaledTime >= nextHello)
            {
                nextHello = Time.unscaledTime + (connected ? 10f : 3f);
                NetworkClient.Send(new RailRequest { Protocol = RailProtocol.Current, Action = ActionKind.Hello });
            }
            if (NetworkServer.active && plugin.ServerState != null)
            {
                // ResetServer sets both timers to zero, so the next Update broadcasts a snapshot
                // and motion at once.
                if (Time.unscaledTime >= nextSnapshot) { BroadcastSnapshot(); nextSnapshot = Time.unscaledTime + 10f; }
                if (Time.unscaledTime >= nextMotion) { BroadcastMotion(); nextMotion = Time.unscaledTime + 0.1f; }
            }
            // An assembly still incomplete 5 seconds after it started is abandoned.
            if (chunks != null && Time.unscaledTime > assemblyDeadline) chunks = null;
        }

        public void ResetClient()
        {
            connected = false; chunks = null; acceptedSequence = -1; assemblingSequence = -1; assemblingSession = null; nextHello = Time.unscaledTime + 1f;
        }

        public void ResetServer()
        {
            peers.Clear(); nextSnapshot = 0f; nextMotion = 0f;
        }

        public void Send(ActionKind action, int number = 0, string item = null, int amount = 0, Vector3 position = default(Vector3), float yaw = 0f)
        {
            RailState state = plugin.ViewState;
            if (state == null) { plugin.Notify("Brak połączenia z kolejką hosta. Wszyscy gracze muszą mieć tę samą wersję moda."); return; }
            // The request carries the state's Session and Revision, and the host drops any request
            // whose Session differs. sendSequence is pre-incremented, so the first request is 1,
            // above a new Peer's LastSequence of 0.
            RailRequest request = new RailRequest
            {
                Protocol = RailProtocol.Current,
                Sequence = ++sendSequence,
                Revision = state.Revision,
                Session = state.Session,
                Action = action,
                Number = number,
                Item = item,
                Amount = amount,
                Position = position,
                Yaw = yaw
            };
            // On the host, the request is handled directly with plugin.Notify for feedback and
            // skips the sequence and rate checks. On a client, it is dropped silently until a
            // snapshot has set connected and the client is ready.
            if (NetworkServer.active)
            {
                if (plugin.LocalPlayer != null) plugin.HandleRequest(plugin.LocalPlayer, request, plugin.Notify);
            }
            else if (connected && NetworkClient.ready) NetworkClient.Send(request);
        }

        private void OnRequest(NetworkConnectionToClient connection, RailRequest m)
        {
            // Requests are considered only from authenticated, ready connections.
            if (connection == null || !connection.isAuthenticated || !connection.isReady) return;
            if (m.Protocol != RailProtocol.Current) { Notice(connection, "Niezgodna wersja SYRIVIO Kolejka. Zainstaluj taką samą paczkę jak host."); return; }
            Peer peer;
            if (m.Action == ActionKind.Hello)
            {
                // Hello from a known peer is ignored for 2 seconds after the last one. A new
                // connection object under the same id gets a fresh Peer, which resets LastSequence
                // to 0.
                if (peers.TryGetValue(connection.connectionId, out peer) && peer.Connection == connection && Time.unscaledTime < peer.NextHello) return;
                if (peer == null || peer.Connection != connection) peers[connection.connectionId] = peer = new Peer { Connection = connection };
                peer.NextHello = Time.unscaledTime + 2f;
                // Each reply uses a fresh sequence, so the client treats it as newer than any
                // earlier snapshot.
                if (plugin.ServerState != null) SendSnapshot(connection, ++snapshotSequence);
                return;
            }
            // Actions are accepted only from connections that have already sent Hello.
            if (!peers.TryGetValue(connection.connectionId, out peer) || peer.Connection != connection) return;
            // The sequence is recorded before the rate check, so a rate-limited request still uses
            // up its number. For example, with LastSequence 7, request 8 at t = 1.00 is handled
            // and sets NextAction to 1.08; request 9 at 1.05 is recorded and then dropped.
            if (m.Sequence <= peer.LastSequence) return;
            peer.LastSequence = m.Sequence;
            if (Time.unscaledTime < peer.NextAction) return;
            peer.NextAction = Time.unscaledTime + 0.08f;
            if (connection.identity == null || plugin.ServerState == null || m.Session != plugin.ServerState.Session) return;
            FirstPersonController player = connection.identity.GetComponent<FirstPersonController>();
            if (player == null) return;
            // Handler exceptions are logged and the sender gets a notice pointing to the log, so a
            // failing request does not escape the message handler.
            try { plugin.HandleRequest(player, m, text => Notice(connection, text)); }
            catch (Exception e) { plugin.LogError("Żądanie kolejki", e); Notice(connection, "Operacja przerwana. Sprawdź BepInEx/LogOutput.log."); }
        }

        private static void Notice(NetworkConnectionToClient connection, string text)
        {
            if (connection != null && connection.isReady) connection.Send(new RailNotice { Text = text });
        }

        /// <summary>
        /// Walks a copy of peers.Values so entries can be removed while yielding. It yields ready
        /// remote connections still registered under the same id, and skips the host's local
        /// connection. Only peers whose id has left NetworkServer.connections are removed; peers
        /// that are not ready or have been replaced stay.
        /// </summary>
        private IEnumerable<NetworkConnectionToClient> RemotePeers()
        {
            foreach (Peer peer in new List<Peer>(peers.Values))
            {
                NetworkConnectionToClient connection;
                if (NetworkServer.connections.TryGetValue(peer.Connection.connectionId, out connection) && connection == peer.Connection && connection.isReady && connection != NetworkServer.localConnection)
                    yield return connection;
                else if (!NetworkServer.connections.ContainsKey(peer.Connection.connectionId)) peers.Remove(peer.Connection.connectionId);
            }
        }

        public void BroadcastSnapshot()
        {
            if (plugin.ServerState == null) return;
            int sequence = ++snapshotSequence;
            // The state is encoded once, and every peer gets the same JSON with the same sequence.
            string json = Encode(plugin.ServerState);
            foreach (NetworkConnectionToClient connection in RemotePeers()) SendSnapshot(connection, sequence, json);
        }

        private void SendSnapshot(NetworkConnectionToClient connection, int sequence, string json = null)
        {
            RailState state = plugin.ServerState;
            if (state == null) return;
            json = json ?? Encode(state);
            const int size = 2048;
            // Ceiling division: a 5000-character string gives (5000 + 2047) / 2048 = 3 chunks of
            // 2048, 2048 and 904 characters.
            int count = (json.Length + size - 1) / size;
            // 512 chunks of 2048 characters is 1048576 characters, the same limit that OnSnapshot
            // and Decode enforce. A larger state is not sent at all, and the host is notified.
            if (count > 512) { plugin.Notify("Stan kolejki przekroczył limit synchronizacji."); return; }
            for (int i = 0; i < count; i++)
                connection.Send(new RailSnapshot { Session = state.Session, Sequence = sequence, Index = i, Count = count, Data = json.Substring(i * size, Math.Min(size, json.Length - i * size)) });
        }

        private void BroadcastMotion()
        {
            RailState state = plugin.ServerState;
            foreach (RailCart cart in state.Carts)
            {
                RailMotion m = new RailMotion { Session = state.Session, Revision = state.Revision, CartId = cart.Id, RailId = cart.Rail, Direction = cart.Direction, Distance = cart.Distance, Running = cart.Running };
                // RemotePeers is walked once for each cart, and each cart's motion goes out as a
                // separate message.
                foreach (NetworkConnectionToClient connection in RemotePeers()) connection.Send(m);
            }
        }

        private void OnSnapshot(RailSnapshot m)
        {
            // These limits mirror what SendSnapshot produces: a 32-character session, 1 to 512
            // chunks, and at most 2048 characters per chunk.
            if (NetworkServer.active || !plugin.InLevel || string.IsNullOrEmpty(m.Session) || m.Session.Length != 32 ||
                m.Count < 1 || m.Count > 512 || m.Index < 0 || m.Index >= m.Count || m.Data == null || m.Data.Length > 2048) return;
            // Snapshots no newer than the one already accepted for the current session are
            // ignored.
            if (plugin.ClientState != null && plugin.ClientState.Session == m.Session && m.Sequence <= acceptedSequence) return;
            if (chunks == null || assemblingSession != m.Session || assemblingSequence != m.Sequence)
            {
                // Older chunks must not interrupt a newer snapshot.
                if (assemblingSession == m.Session && m.Sequence < assemblingSequence) return;
                // A different session or a newer sequence throws away the chunks of the previous
                // assembly.
                chunks = new string[m.Count]; assemblingSession = m.Session; assemblingSequence = m.Sequence;
                assemblyDeadline = Time.unscaledTime + 5f;
            }
            // A chunk whose Count disagrees with the assembly in progress is dropped.
            if (chunks.Length != m.Count) return;
            chunks[m.Index] = m.Data;
            // Chunks may arrive in any order, and assembly completes only when every slot is
            // filled. A repeated chunk just overwrites its slot.
            for (int i = 0; i < chunks.Length; i++) if (chunks[i] == null) return;
            // chunks is cleared before decoding, so a decode failure does not leave a full array
            // behind.
            string data = string.Concat(chunks); chunks = null;
            try
            {
                RailState state = Decode(data);
                // A snapshot for another session or world, or one that fails validation, is
                // discarded and does not set connected.
                if (!Valid(state) || state.Session != m.Session || state.World != plugin.WorldKey) return;
                acceptedSequence = m.Sequence;
                // This is the only place that sets connected, which lets Send reach the host and
                // slows Hello to 10 seconds.
                connected = true;
                plugin.ReceiveSnapshot(state);
            }
            catch (Exception e) { plugin.LogError("Odbiór stanu kolejki", e); }
        }

        public static string Encode(RailState s)
        {
            byte[] json = Encoding.UTF8.GetBytes(JsonConvert.SerializeObject(s));
            using (MemoryStream memory = new MemoryStream())
            {
                // leaveOpen keeps memory usable after the gzip stream is disposed. Disposal writes
                // the gzip trailer, so ToArray has to come after it.
                using (GZipStream gz = new GZipStream(memory, CompressionLevel.Fastest, true)) gz.Write(json, 0, json.Length);
                return Convert.ToBase64String(memory.ToArray());
            }
        }

        public static RailState Decode(string data)
        {
            // The character count of the input is capped first. The inflated size is then checked
            // on every 8192-byte read, so an oversized stream stops before it is fully expanded.
            if (data == null || data.Length > 1048576) throw new InvalidDataException("Snapshot size");
            byte[] compressed = Convert.FromBase64String(data);
            using (MemoryStream input = new MemoryStream(compressed), output = new MemoryStream())
            using (GZipStream gz = new GZipStream(input, CompressionMode.Decompress))
            {
                byte[] buffer = new byte[8192]; int n;
                while ((n = gz.Read(buffer, 0, buffer.Length)) > 0)
                {
                    if (output.Length + n > 1048576) throw new InvalidDataException("Inflated snapshot size");
                    output.Write(buffer, 0, n);
                }
                // TypeNameHandling.None means type names inside the JSON do not choose which
                // classes are created, and MaxDepth limits nesting to 16. Normalize runs before
                // the state is returned.
                RailState state = JsonConvert.DeserializeObject<RailState>(Encoding.UTF8.GetString(output.ToArray()), new JsonSerializerSettings { MaxDepth = 16, TypeNameHandling = TypeNameHandling.None });
                if (state != null) state.Normalize();
                return state;
            }
        }

        private static bool Valid(RailState s)
        {
            return s != null && s.Valid();
        }

        private void OnMotion(RailMotion m)
        {
            RailState state = plugin.ClientState;
            // Motion applies only to the exact session and revision the client holds, with a
            // finite, non-negative distance and a direction of 1 or -1.
            if (NetworkServer.active || state == null || m.Session != state.Session || m.Revision != state.Revision ||
                !Scalar.Finite(m.Distance) || m.Distance < 0 || (m.Direction != 1 && m.Direction != -1)) return;
            RailCart cart = state.Cart(m.CartId); RailSegment rail = state.Track(m.RailId);
            // A tolerance of 0.001 is allowed past the rail's end. On a rail of length 10, a
            // distance of 10.0005 is applied and 10.002 is ignored.
            if (cart == null || rail == null || m.Distance > rail.Length + 0.001f) return;
            // The cart inside ClientState is updated in place.
            cart.Rail = m.RailId; cart.Distance = m.Distance; cart.Direction = m.Direction; cart.Running = m.Running;
        }

        public void Dispose()
        {
            // Only handlers that were actually registered are unregistered.
            if (serverRegistered) NetworkServer.UnregisterHandler<RailRequest>();
            if (clientRegistered)
            {
                NetworkClient.UnregisterHandler<RailSnapshot>();
                NetworkClient.UnregisterHandler<RailMotion>();
                NetworkClient.UnregisterHandler<RailNotice>();
            }
            peers.Clear();
        }
    }
}

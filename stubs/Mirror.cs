// Stand-in for the Mirror networking library (Mirror assembly): messages serialized by Writer<T>/Reader<T> go as
// length-prefixed frames over loopback TCP; handlers run on the main thread in EngineLoop.EarlyUpdate.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using UnityEngine;
using Handlers = System.Collections.Generic.Dictionary<int, System.Action<Mirror.NetworkConnectionToClient, Mirror.NetworkReader>>;

namespace Mirror;

public interface NetworkMessage { }
public static class Writer<T> { public static Action<NetworkWriter, T> write; }
public static class Reader<T> { public static Func<NetworkReader, T> read; }

public class NetworkWriter
{
    readonly MemoryStream stream = new MemoryStream();
    readonly BinaryWriter w;
    public NetworkWriter() => w = new BinaryWriter(stream, Encoding.UTF8);
    public void WriteByte(byte value) => w.Write(value);
    public void WriteInt(int value) => w.Write(value);
    public void WriteFloat(float value) => w.Write(value);
    public void WriteBool(bool value) => w.Write(value);
    // A flag byte tells null from a string.
    public void WriteString(string value) { w.Write(value != null); if (value != null) w.Write(value); }
    public void WriteVector3(Vector3 value) { w.Write(value.x); w.Write(value.y); w.Write(value.z); }
    public byte[] ToArray() { w.Flush(); return stream.ToArray(); }
}

// Reading past the end throws EndOfStreamException.
public class NetworkReader
{
    readonly BinaryReader r;
    public NetworkReader(byte[] bytes) => r = new BinaryReader(new MemoryStream(bytes), Encoding.UTF8);
    public byte ReadByte() => r.ReadByte();
    public int ReadInt() => r.ReadInt32();
    public float ReadFloat() => r.ReadSingle();
    public bool ReadBool() => r.ReadBoolean();
    public string ReadString() => r.ReadBoolean() ? r.ReadString() : null;
    public Vector3 ReadVector3() => new Vector3(r.ReadSingle(), r.ReadSingle(), r.ReadSingle());
}

public class NetworkIdentity : MonoBehaviour { }

public class NetworkBehaviour : MonoBehaviour
{
    /// <summary>
    /// A settable flag in this stub; in Mirror, isLocalPlayer is read-only and comes from the
    /// object's NetworkIdentity.
    /// </summary>
    public bool isLocalPlayer { get; set; }
    public virtual void OnStartClient() { }
}

// A frame is a message id (FNV-1a hash of the type's full name) and the payload; on a socket a 4-byte length leads.
internal static class Wire
{
    public static readonly int ReadyId = Id("Mirror.ReadyMessage");
    /// <summary>
    /// Ids here are 32-bit and go on the wire as a 4-byte int, while Mirror's message ids are
    /// 2-byte ushort values.
    /// </summary>
    public static int Id(string name) { uint h = 2166136261; foreach (char c in name) h = (h ^ c) * 16777619; return (int)h; }
    public static int Id<T>() => Id(typeof(T).FullName);
    public static bool IsReady(byte[] frame) => frame.Length == 4 && new NetworkReader(frame).ReadInt() == ReadyId;

    public static byte[] Pack<T>(T message)
    {
        var write = Writer<T>.write ?? throw new InvalidOperationException("No Writer<" + typeof(T) + ">.write");
        var writer = new NetworkWriter();
        writer.WriteInt(Id<T>()); write(writer, message);
        return writer.ToArray();
    }

    public static void Register<T>(Handlers handlers, Action<NetworkConnectionToClient, T> handler) =>
        handlers[Id<T>()] = (c, r) => handler(c, (Reader<T>.read ?? throw new InvalidOperationException("No Reader<" + typeof(T) + ">.read"))(r));

    public static void Dispatch(Handlers handlers, NetworkConnectionToClient connection, byte[] frame, string side)
    {
        try
        {
            var reader = new NetworkReader(frame);
            int id = reader.ReadInt();
            if (handlers.TryGetValue(id, out var handler)) handler(connection, reader);
            else Debug.LogWarning($"Mirror {side}: no handler for message {id}, dropped");
        }
        catch (Exception e) { Debug.LogWarning($"Mirror {side}: message failed: {e.Message}"); }
    }

    // Idempotent, so it survives an engine reset that dropped the subscription.
    public static void Hook() { EngineLoop.EarlyUpdate -= Poll; EngineLoop.EarlyUpdate += Poll; }
    static void Poll() { NetworkServer.Poll(); NetworkClient.Poll(); }
}

// One socket; its read thread queues whole frames and sets Dead on EOF or error.
internal sealed class Link
{
    readonly TcpClient tcp;
    readonly NetworkStream stream;
    readonly Thread thread;
    public readonly ConcurrentQueue<byte[]> Inbox = new ConcurrentQueue<byte[]>();
    public readonly string Address;
    public volatile bool Dead;

    public Link(TcpClient client)
    {
        tcp = client;
        tcp.NoDelay = true; tcp.SendTimeout = 5000;
        stream = client.GetStream();
        Address = (client.Client.RemoteEndPoint as IPEndPoint)?.Address.ToString();
        thread = new Thread(ReadLoop) { IsBackground = true, Name = "Mirror read" };
        thread.Start();
    }

    void ReadLoop()
    {
        try
        {
            while (true)
            {
                int length = BitConverter.ToInt32(Fill(new byte[4]), 0);
                if (length < 4 || length > 1 << 24) break;
                Inbox.Enqueue(Fill(new byte[length]));
            }
        }
        catch (Exception) { }
        Dead = true;
    }

    byte[] Fill(byte[] buffer)
    {
        for (int done = 0, n; done < buffer.Length; done += n)
            if ((n = stream.Read(buffer, done, buffer.Length - done)) <= 0) throw new EndOfStreamException();
        return buffer;
    }

    // A failed send closes the link.
    public void Send(byte[] frame)
    {
        if (Dead) return;
        byte[] packet = new byte[frame.Length + 4];
        BitConverter.GetBytes(frame.Length).CopyTo(packet, 0); frame.CopyTo(packet, 4);
        try { stream.Write(packet, 0, packet.Length); } catch (Exception) { Close(); }
    }

    public void Close()
    {
        Dead = true;
        try { tcp.Client.Shutdown(SocketShutdown.Both); } catch (Exception) { }
        tcp.Close();
        if (thread != Thread.CurrentThread) thread.Join(2000);
    }
}

public class NetworkConnectionToClient
{
    internal readonly Link link;
    public readonly int connectionId;
    public bool isAuthenticated, isReady;
    public NetworkIdentity identity { get; set; }
    public string address => link == null ? "localhost" : link.Address;

    internal NetworkConnectionToClient(int id, Link link) { connectionId = id; this.link = link; }

    // The local connection hands the message to the host client's handlers in the next poll.
    public void Send<T>(T message) where T : struct, NetworkMessage
    {
        // The frame goes onto the socket at once; Mirror batches outgoing messages and flushes
        // them later in its update.
        byte[] frame = Wire.Pack(message);
        if (link != null) link.Send(frame);
        else if (NetworkClient.host && NetworkServer.localConnection == this) NetworkClient.localInbox.Enqueue(frame);
    }
}

public static class NetworkServer
{
    static readonly Handlers handlers = new Handlers();
    static readonly ConcurrentQueue<TcpClient> accepted = new ConcurrentQueue<TcpClient>();
    internal static readonly Queue<byte[]> localInbox = new Queue<byte[]>();
    static TcpListener listener;
    static Thread acceptThread;
    static int nextId;

    public static bool active { get; private set; }
    public static Dictionary<int, NetworkConnectionToClient> connections { get; } = new Dictionary<int, NetworkConnectionToClient>();
    public static NetworkConnectionToClient localConnection { get; private set; }
    public static Action<NetworkConnectionToClient> OnConnectedEvent, OnDisconnectedEvent;

    public static void RegisterHandler<T>(Action<NetworkConnectionToClient, T> handler) where T : struct, NetworkMessage => Wire.Register(handlers, handler);
    public static void UnregisterHandler<T>() where T : struct, NetworkMessage => handlers.Remove(Wire.Id<T>());

    // Host-facing: starts the server and its host client; a port > 0 also accepts remote clients on loopback.
    public static void Listen(int port)
    {
        // The argument is a port here, while Mirror's Listen takes the maximum number of
        // connections and leaves the port to the transport; Mirror's Listen also starts no host
        // client.
        if (active) return;
        if (port > 0)
        {
            var l = new TcpListener(IPAddress.Loopback, port);
            l.Server.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReuseAddress, true);
            l.Start();
            listener = l;
            acceptThread = new Thread(() => { try { while (true) accepted.Enqueue(l.AcceptTcpClient()); } catch (Exception) { } }) { IsBackground = true, Name = "Mirror accept" };
            acceptThread.Start();
        }
        active = true; nextId = 1;
        connections[0] = localConnection = new NetworkConnectionToClient(0, null) { isAuthenticated = true, isReady = true };
        NetworkClient.StartHost(); Wire.Hook();
    }

    internal static void Poll()
    {
        if (!active) return;
        while (accepted.TryDequeue(out TcpClient tcp))
        {
            Link link;
            try { link = new Link(tcp); } catch (Exception) { tcp.Close(); continue; }
            var connection = new NetworkConnectionToClient(nextId++, link) { isAuthenticated = true };
            connections[connection.connectionId] = connection;
            OnConnectedEvent?.Invoke(connection);
        }
        for (int n = localInbox.Count; n > 0 && active; n--) Receive(localConnection, localInbox.Dequeue());
        foreach (var connection in new List<NetworkConnectionToClient>(connections.Values))
        {
            Link link = connection.link;
            if (link == null) continue;
            while (active && link.Inbox.TryDequeue(out byte[] frame)) Receive(connection, frame);
            if (!active || !link.Dead || !link.Inbox.IsEmpty || !connections.Remove(connection.connectionId)) continue;
            link.Close(); connection.isReady = false;
            OnDisconnectedEvent?.Invoke(connection);
        }
    }

    static void Receive(NetworkConnectionToClient connection, byte[] frame)
    {
        if (Wire.IsReady(frame)) connection.isReady = true;
        else Wire.Dispatch(handlers, connection, frame, "server");
    }

    // Host-facing: closes the listener, every connection and the host client; forgets handlers and events.
    public static void Shutdown()
    {
        if (listener != null) { listener.Stop(); acceptThread.Join(); listener = null; }
        while (accepted.TryDequeue(out TcpClient tcp)) tcp.Close();
        foreach (var connection in connections.Values) connection.link?.Close();
        connections.Clear(); handlers.Clear(); localInbox.Clear();
        localConnection = null; active = false;
        OnConnectedEvent = OnDisconnectedEvent = null;
        if (NetworkClient.host) NetworkClient.Shutdown();
    }
}

public static class NetworkClient
{
    static readonly Handlers handlers = new Handlers();
    internal static readonly Queue<byte[]> localInbox = new Queue<byte[]>();
    internal static bool host;
    static Link link;

    public static bool active { get; private set; }
    public static bool isConnected { get; private set; }
    public static bool ready { get; private set; }
    public static Action OnConnectedEvent, OnDisconnectedEvent;

    public static void RegisterHandler<T>(Action<T> handler) where T : struct, NetworkMessage => Wire.Register<T>(handlers, (c, m) => handler(m));
    public static void UnregisterHandler<T>() where T : struct, NetworkMessage => handlers.Remove(Wire.Id<T>());

    // On the host client the message goes to the server's handlers with the local connection.
    public static void Send<T>(T message) where T : struct, NetworkMessage
    {
        byte[] frame = Wire.Pack(message);
        if (host) NetworkServer.localInbox.Enqueue(frame);
        else if (link != null) link.Send(frame);
        else Debug.LogWarning("Mirror client: not connected, " + typeof(T).Name + " dropped");
    }

    internal static void StartHost() => host = active = isConnected = ready = true;

    // Host-facing: connects at once; a failure prints a warning and raises OnDisconnectedEvent.
    public static void Connect(string address, int port)
    {
        if (active) return;
        var tcp = new TcpClient();
        // This call blocks until TCP connects or fails; Mirror's Connect returns at once and
        // raises OnConnectedEvent in a later update, once the transport has connected.
        try { tcp.Connect(address, port); }
        catch (SocketException e)
        {
            tcp.Close(); Debug.LogWarning($"Mirror client: cannot connect to {address}:{port}: {e.Message}");
            OnDisconnectedEvent?.Invoke();
            return;
        }
        link = new Link(tcp); active = isConnected = true; Wire.Hook();
        OnConnectedEvent?.Invoke();
    }

    // Host-facing: tells the server that this client takes messages.
    public static bool Ready()
    {
        if (!isConnected) return false;
        if (!host) { var w = new NetworkWriter(); w.WriteInt(Wire.ReadyId); link.Send(w.ToArray()); }
        return ready = true;
    }

    internal static void Poll()
    {
        for (int n = localInbox.Count; n > 0 && host; n--) Wire.Dispatch(handlers, null, localInbox.Dequeue(), "client");
        Link current = link;
        if (current == null) return;
        while (link == current && current.Inbox.TryDequeue(out byte[] frame)) Wire.Dispatch(handlers, null, frame, "client");
        if (link == current && current.Dead && current.Inbox.IsEmpty) Disconnect();
    }

    public static void Disconnect()
    {
        bool was = isConnected;
        link?.Close(); link = null; localInbox.Clear();
        host = active = isConnected = ready = false;
        if (was) OnDisconnectedEvent?.Invoke();
    }

    // Disconnects and forgets handlers and events.
    public static void Shutdown()
    {
        Disconnect(); handlers.Clear();
        OnConnectedEvent = OnDisconnectedEvent = null;
    }
}

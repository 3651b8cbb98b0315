/*
 * Reads and appends entries of a build's servers.dat NBT file, and asks a server for its status
 * over a TCP socket. Root loads the file or starts an empty compound, Entries pulls the "servers"
 * list out of it, and List turns that into name and address pairs. Add appends one compound and
 * writes the whole root back, so other entries and fields survive. Ping sends length-framed
 * packets through Send, which builds them with VarInt and Str, and parses the reply with
 * ReadVarInt, all under one four-second limit linked to the caller's token.
 */
using System.Net.Sockets;
using System.Text;
using System.Text.Json.Nodes;
using ModLaunch.Core;

namespace ModLaunch.Minecraft;

/// <summary>A build's server list, servers.dat in its folder ("servers": a list of {name, ip}; the other fields of an
/// entry are kept), and the status ping that asks a server how many play on it.</summary>
public static class McServers
{
    static string File(McInstance i) => Path.Combine(i.Dir, "servers.dat");

    static Nbt.Tag Root(McInstance i) => System.IO.File.Exists(File(i))
        ? Nbt.Read(System.IO.File.ReadAllBytes(File(i)))
        : new Nbt.Tag(Nbt.TCompound, new List<(string, Nbt.Tag)>());

    /// <summary>
    /// A missing "servers" tag, or one that is not a list, gives an empty list, so List returns
    /// nothing instead of throwing.
    /// </summary>
    static List<Nbt.Tag> Entries(Nbt.Tag root) => Nbt.Child(root, "servers")?.Value is Nbt.ListValue list ? list.Items : [];

    public static List<McServerEntry> List(McInstance i) =>
        [.. Entries(Root(i)).Select(e => new McServerEntry(Nbt.Str(e, "name") ?? "", Nbt.Str(e, "ip") ?? "")).Where(e => e.Address != "")];

    public static void Add(McInstance i, string name, string address)
    {
        var root = Root(i);
        // The root's children are edited in place and the same root is written back below, so
        // anything Add does not touch is kept.
        var kids = (List<(string, Nbt.Tag)>)root.Value;
        // When "servers" is absent or not a list, any tag of that name is removed before a fresh
        // compound list is added, so the root never holds two "servers" children.
        if (Nbt.Child(root, "servers") is not { Value: Nbt.ListValue list })
        {
            list = new Nbt.ListValue(Nbt.TCompound, []);
            kids.RemoveAll(k => k.Item1 == "servers");
            kids.Add(("servers", new Nbt.Tag(Nbt.TList, list)));
        }
        list.Items.Add(new Nbt.Tag(Nbt.TCompound, new List<(string, Nbt.Tag)>
        {
            ("name", new Nbt.Tag(Nbt.TString, name)), ("ip", new Nbt.Tag(Nbt.TString, address)),
        }));
        // The build folder is created first because WriteAllBytes fails when the folder does not
        // exist.
        Directory.CreateDirectory(i.Dir);
        System.IO.File.WriteAllBytes(File(i), Nbt.Write(root));
    }

    /// <summary>The Server List Ping: a handshake, a status request, and the JSON the server answers. A server that
    /// does not answer in time is offline; only cancelling throws.</summary>
    public static async Task<McPing> Ping(string address, CancellationToken ct)
    {
        var (host, port) = Split(address);
        try
        {
            using var timeout = CancellationTokenSource.CreateLinkedTokenSource(ct);
            // One linked token caps connect, send and read together at four seconds, and
            // cancelling ct still cancels it.
            timeout.CancelAfter(TimeSpan.FromSeconds(4));
            using var tcp = new TcpClient();
            await tcp.ConnectAsync(host, port, timeout.Token);
            var s = tcp.GetStream();
            var hello = new MemoryStream();
            // Handshake: packet id 0, protocol number 767, the host as length-prefixed UTF-8, the
            // port big-endian in two bytes (25565 gives 0x63, 0xDD), then next state 1 for status.
            VarInt(hello, 0); VarInt(hello, 767); Str(hello, host); hello.WriteByte((byte)(port >> 8)); hello.WriteByte((byte)port); VarInt(hello, 1);
            await Send(s, hello.ToArray(), timeout.Token);
            // The status request is a packet holding only id 0; framed by Send it goes out as the
            // bytes 1, 0.
            await Send(s, [0], timeout.Token);
            await ReadVarInt(s, timeout.Token);                                        // packet length
            // A reply whose packet id is not 0 is not a status response, so the server counts as
            // offline.
            if (await ReadVarInt(s, timeout.Token) != 0) return new McPing(false);
            var json = new byte[await ReadVarInt(s, timeout.Token)];
            await s.ReadExactlyAsync(json, timeout.Token);
            var status = JsonNode.Parse(json);
            // "description" may be an object with a "text" field or a plain value; either one
            // becomes the message of the day.
            var motd = status?["description"] is JsonObject d ? d.Str("text") ?? "" : status?["description"]?.ToString() ?? "";
            var players = status?["players"];
            return new McPing(true, (int)players.Long("online"), (int)players.Long("max"), motd);
        }
        catch (Exception e) when (e is not OperationCanceledException || !ct.IsCancellationRequested)
        {
            // Every failure, the four-second timeout included, counts as offline; an
            // OperationCanceledException escapes only when the caller's ct was cancelled.
            return new McPing(false);
        }
    }

    static (string Host, int Port) Split(string address)
    {
        var at = address.LastIndexOf(':');
        // "host:25566" splits into "host" and 25566; "host" alone, or ":25566" where the colon is
        // at index 0, keeps the whole string and port 25565.
        return at > 0 && int.TryParse(address[(at + 1)..], out var port) ? (address[..at], port) : (address, 25565);
    }

    static async Task Send(NetworkStream s, byte[] packet, CancellationToken ct)
    {
        var framed = new MemoryStream();
        // Each packet goes out as its length VarInt followed by its bytes, in a single write.
        VarInt(framed, packet.Length);
        framed.Write(packet);
        await s.WriteAsync(framed.ToArray(), ct);
    }

    static void VarInt(Stream s, int value)
    {
        // Working on the unsigned value makes a negative int end after five bytes. Example: 300
        // gives 0xAC then 0x02.
        var v = (uint)value;
        do
        {
            var b = (byte)(v & 0x7F);
            v >>= 7;
            s.WriteByte(v != 0 ? (byte)(b | 0x80) : b);
        } while (v != 0);
    }

    static void Str(Stream s, string text)
    {
        // The length prefix counts UTF-8 bytes, not characters.
        var bytes = Encoding.UTF8.GetBytes(text);
        VarInt(s, bytes.Length);
        s.Write(bytes);
    }

    static async Task<int> ReadVarInt(NetworkStream s, CancellationToken ct)
    {
        int value = 0, shift = 0;
        var one = new byte[1];
        while (true)
        {
            await s.ReadExactlyAsync(one, ct);
            // This reverses VarInt: 0xAC, 0x02 gives 44 | (2 << 7) = 300.
            value |= (one[0] & 0x7F) << shift;
            if ((one[0] & 0x80) == 0) return value;
            // Five bytes at most are read; a continuation bit on the fifth byte pushes shift past
            // 28 and the value is rejected.
            if ((shift += 7) > 28) throw new InvalidDataException("VarInt too long");
        }
    }
}

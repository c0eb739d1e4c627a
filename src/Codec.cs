/*
 * Defines the JSON-shaped data types passed between server and client, plus two helpers.
 * ClientOverlay appends a client profile to the end of an executable and reads it back from a
 * fixed 12-byte footer. When no footer is found, it falls back to a client.json file beside the
 * program. Codec supplies the shared JSON serializer and the hashing, comparison, random-token and
 * key-derivation helpers used for credentials.
 */
using System;
using System.IO;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using System.Web.Script.Serialization;

public class DeviceConfig {
    public string Id, Name, SecretHash;
}
public class ServerConfig {
    public string Listen, PublicOrigin, PasswordSalt, PasswordHash;
    public DeviceConfig[] Devices;
    public bool HttpsReverseProxy;
}
public class ClientConfig {
    public string Server, Id, Secret, Name;
}
public class RequestData {
    public string Path, Password, Device, Session, Decision, Monitor, Mode;
    public FrameData Frame;
    public InputCommand Input;
    public string TechName;
    public string Transfer, Direction, Name, Sha256, Data;
    public long Length, Offset;
    public FsReply Listing;
}
public class FileInfoReply {
    public FileJob transfer { get; set; }
}
public class FileJob {
    public string Id, Direction, Name, Sha256, State, Data, ChunkHash, Path;
    public long Length, Position, ChunkOffset;
    public bool HasChunk;
}
public class FsEntry {
    public string Name, Path;
    public bool Directory;
    public long Length;
}
public class FsReply {
    public string Id, Path, Error;
    public bool Done, Truncated;
    public FsEntry[] Entries;
}
public class ScreenInfo {
    public string Id, Name;
}
public class FrameData {
    public string Jpeg;
    public string View, Monitor;
    public int Width, Height;
    public ScreenInfo[] Screens;
}
public class InputCommand {
    public string Kind, View, Text;
    public double X, Y;
    public int Button, Wheel, Key;
    public bool Ctrl, Alt, Shift, Meta;
    public DateTime Expires;
}

// El perfil va al final de l'executable.
public static class ClientOverlay {
    /// <summary>
    /// Eight ASCII bytes. With the 4-byte length in front of them, the footer is exactly the 12
    /// bytes that Read seeks back from the end.
    /// </summary>
    static readonly byte[] Magic = Encoding.ASCII.GetBytes("SWRPROF4");

    /// <summary>
    /// Output is the executable, then the UTF-8 JSON profile, then its length as a 4-byte int, then
    /// the magic. A 100-byte profile on a 50000-byte executable gives 50112 bytes, with the profile
    /// starting at 50000.
    /// </summary>
    public static byte[] Pack(byte[] executable, ClientConfig config) {
        byte[] profile = Encoding.UTF8.GetBytes(Codec.Json.Serialize(config));
        if (profile.Length > 4096) {
            throw new InvalidDataException("Perfil massa gran");
        }
        using (var output = new MemoryStream())
        using (var writer = new BinaryWriter(output)) {
            writer.Write(executable);
            writer.Write(profile);
            writer.Write(profile.Length);
            writer.Write(Magic);
            return output.ToArray();
        }
    }

    /// <summary>
    /// Returns null when the stream is too short or lacks the magic, meaning no profile is
    /// attached. Throws when the magic is present but the length is impossible or the bytes run
    /// out. Needs a seekable stream.
    /// </summary>
    public static ClientConfig Read(Stream input) {
        if (input.Length < 12) {
            return null;
        }
        input.Position = input.Length - 12;
        var footer = new byte[12];
        if (input.Read(footer, 0, 12) != 12) {
            return null;
        }
        for (int i = 0; i < Magic.Length; i++) {
            if (footer[4 + i] != Magic[i]) {
                return null;
            }
        }
        int length = BitConverter.ToInt32(footer, 0);
        // Two bytes is the smallest JSON object, "{}". The length must also fit in the stream
        // before the footer.
        if (length < 2 || length > 4096 || length > input.Length - 12) {
            throw new InvalidDataException("Perfil no valid");
        }
        // In the 50112-byte example with length 100, reading starts at 50112 - 12 - 100 = 50000.
        input.Position = input.Length - 12 - length;
        var profile = new byte[length];
        int done = 0;
        // Stream.Read may return fewer bytes than requested, so this loops until the whole profile
        // is in. A zero read means the stream ended early.
        while (done < length) {
            int read = input.Read(profile, done, length - done);
            if (read == 0) {
                throw new EndOfStreamException();
            }
            done += read;
        }
        return Codec.Json.Deserialize<ClientConfig>(Encoding.UTF8.GetString(profile));
    }

    /// <summary>
    /// If the fallback client.json is missing, File.ReadAllText throws.
    /// </summary>
    public static ClientConfig ReadConfig() {
        string path = Assembly.GetEntryAssembly().Location;
        using (var input = File.OpenRead(path)) {
            ClientConfig config = Read(input);
            if (config != null) {
                return config;
            }
        }
        return Codec.Read<ClientConfig>(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "client.json"));
    }
}
public class StreamMeta {
    public long Seq;
    public int X, Y, Width, Height, PatchWidth, PatchHeight;
    public bool Full;
    public string View, Monitor, Mode;
    public ScreenInfo[] Screens;
}
public class StreamMessage {
    public string kind;
    public string Monitor;
    public string Mode;
    public string View;
    public bool Wanted;
    public bool Reset;
    public long Seq;
    public InputCommand Input;
}
public class WireMessage {
    public byte[] Data;
    public System.Net.WebSockets.WebSocketMessageType Type;
}
public static class Codec {
    /// <summary>
    /// Each access builds a new serializer. 4 &lt;&lt; 20 allows 4194304 characters.
    /// </summary>
    public static JavaScriptSerializer Json {
        get { return new JavaScriptSerializer { MaxJsonLength = 4 << 20 }; }
    }
    public static T Read<T>(string file) {
        return Json.Deserialize<T>(File.ReadAllText(file));
    }
    public static string Hash(string value) {
        using (SHA256 sha = SHA256.Create()) {
            return Convert.ToBase64String(sha.ComputeHash(Encoding.UTF8.GetBytes(value)));
        }
    }
    // Comparació sense sortir d'hora: el temps de resposta no ha de revelar la lletra encertada.
    public static bool Equal(string a, string b) {
        if (a == null || b == null) {
            return false;
        }
        byte[] x = Encoding.UTF8.GetBytes(a);
        byte[] y = Encoding.UTF8.GetBytes(b);
        // Seeding with the length XOR makes a prefix unequal. "ab" against "abc" starts at 2 ^ 3 =
        // 1, and bytes past the end of y compare against 0.
        int diff = x.Length ^ y.Length;
        for (int i = 0; i < x.Length; i++) {
            diff |= x[i] ^ (i < y.Length ? y[i] : 0);
        }
        return diff == 0;
    }
    /// <summary>
    /// 32 cryptographic random bytes become 44 Base64 characters.
    /// </summary>
    public static string RandomToken() {
        var bytes = new byte[32];
        using (var rng = RandomNumberGenerator.Create()) {
            rng.GetBytes(bytes);
        }
        return Convert.ToBase64String(bytes);
    }
    /// <summary>
    /// PBKDF2 with 150000 iterations over the Base64-decoded salt returns 32 bytes as Base64. With
    /// this constructor the HMAC is SHA-1, and a salt that is not valid Base64 throws
    /// FormatException.
    /// </summary>
    public static string Derive(string password, string salt) {
        using (var pbkdf2 = new Rfc2898DeriveBytes(password, Convert.FromBase64String(salt), 150000)) {
            return Convert.ToBase64String(pbkdf2.GetBytes(32));
        }
    }
}

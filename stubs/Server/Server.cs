// Stand-in for the support server, which commands other machines and is not rebuilt here. It keeps all
// its state in memory and serves only the routes of PROTOCOL.md, so that the client can run against it.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Web;

public class StubServer {
    const int ChunkSize = 262144;

    class Session {
        public string Id, Device, TechName, Decision;
    }
    class Listing {
        public string Id, Session, Path;
        public FsReply Reply;
    }
    class Transfer {
        public string Session;
        public FileJob Job;
        public byte[] Content;
        public long Acked;
        public readonly MemoryStream Received = new MemoryStream();
    }

    readonly ServerConfig config;
    readonly HttpListener listener = new HttpListener();
    readonly Dictionary<string, DeviceConfig> devices = new Dictionary<string, DeviceConfig>();
    readonly Dictionary<string, Session> sessions = new Dictionary<string, Session>();
    readonly Dictionary<string, Listing> listings = new Dictionary<string, Listing>();
    readonly Dictionary<string, Transfer> transfers = new Dictionary<string, Transfer>();

    public StubServer(ServerConfig config) {
        this.config = config;
        foreach (DeviceConfig device in config.Devices ?? new DeviceConfig[0]) {
            devices[device.Id] = device;
        }
    }

    static void Main(string[] args) {
        string file = args.Length > 0 ? args[0] : Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "server.json");
        var server = new StubServer(Codec.Read<ServerConfig>(file));
        server.Start();
        Console.WriteLine("Servidor provisional a " + server.config.Listen);
        Thread.Sleep(Timeout.Infinite);
    }

    public void Start() {
        listener.Prefixes.Add(config.Listen);
        listener.Start();
        // One request at a time, so the state needs no locks.
        new Thread(delegate() {
            while (true) {
                try {
                    Serve(listener.GetContext());
                } catch (Exception error) {
                    // A client that went away mid-answer costs only its own request.
                    Console.WriteLine(error.Message);
                }
            }
        }) { IsBackground = true }.Start();
    }

    void Serve(HttpListenerContext context) {
        int code = 200;
        string text;
        try {
            string body;
            using (var reader = new StreamReader(context.Request.InputStream, Encoding.UTF8)) {
                body = reader.ReadToEnd();
            }
            text = Codec.Json.Serialize(Route(context.Request.Url.AbsolutePath, Codec.Json.Deserialize<RequestData>(body) ?? new RequestData()));
        } catch (HttpException error) {
            code = error.GetHttpCode();
            text = error.Message;
        } catch (Exception error) {
            code = 400;
            text = error.Message;
        }
        byte[] bytes = Encoding.UTF8.GetBytes(text);
        context.Response.StatusCode = code;
        context.Response.ContentType = "application/json; charset=utf-8";
        context.Response.OutputStream.Write(bytes, 0, bytes.Length);
        context.Response.Close();
    }

    object Route(string route, RequestData request) {
        if (route == "/agent/register") {
            return Register(request.Name);
        }
        if (route.StartsWith("/tech/")) {
            if (!Codec.Equal(Codec.Derive(request.Password ?? "", config.PasswordSalt), config.PasswordHash)) {
                throw new HttpException(403, "Contrasenya de tècnic incorrecta");
            }
            return Tech(route, request);
        }
        DeviceConfig device;
        if (request.Device == null || request.Password == null || !devices.TryGetValue(request.Device, out device) || !Codec.Equal(Codec.Hash(request.Password), device.SecretHash)) {
            throw new HttpException(403, "Dispositiu no reconegut");
        }
        if (route == "/agent/poll") {
            Session current = sessions.Values.LastOrDefault(s => s.Device == device.Id && (s.Decision == null || s.Decision == "accept"));
            return new RequestData { Session = current == null ? null : current.Id, TechName = current == null ? null : current.TechName };
        }
        if (route == "/agent/decision") {
            Session asked = Find(sessions, request.Session);
            if (asked.Device != device.Id) {
                throw new HttpException(404, "No trobat");
            }
            if (request.Decision == "end") {
                End(asked);
            } else if (asked.Decision == null && (request.Decision == "accept" || request.Decision == "reject")) {
                asked.Decision = request.Decision;
            }
            return null;
        }
        Session session = Running(request.Session, device.Id);
        if (route == "/agent/fs/poll") {
            Listing waiting = listings.Values.FirstOrDefault(l => l.Session == session.Id && l.Reply == null);
            return waiting == null ? null : new FsReply { Id = waiting.Id, Path = waiting.Path };
        }
        if (route == "/agent/fs/result") {
            Listing listing = Find(listings, request.Transfer);
            if (listing.Session == session.Id) {
                listing.Reply = request.Listing;
            }
            return null;
        }
        if (route == "/agent/file/poll") {
            Transfer last = transfers.Values.LastOrDefault(t => t.Session == session.Id);
            return new FileInfoReply { transfer = last == null ? null : last.Job };
        }
        Transfer transfer = Find(transfers, request.Transfer);
        if (transfer.Session != session.Id) {
            throw new HttpException(404, "No trobat");
        }
        FileJob job = transfer.Job;
        bool toClient = job.Direction == "to-client";
        switch (route) {
        case "/agent/file/ready":
            Expect(job, "pendent");
            job.State = "transferint";
            if (toClient) {
                Advance(transfer);
            } else {
                job.Name = request.Name;
                job.Length = request.Length;
                job.Sha256 = request.Sha256;
                job.Position = 0;
                if (job.Length == 0) {
                    Finish(transfer);
                }
            }
            break;
        case "/agent/file/ack":
            Expect(job, "transferint");
            if (!toClient || job.Data == null || request.Sha256 != job.ChunkHash || request.Offset != job.ChunkOffset + Math.Min(ChunkSize, job.Length - job.ChunkOffset)) {
                throw new HttpException(409, "Confirmació incorrecta");
            }
            transfer.Acked = request.Offset;
            Advance(transfer);
            break;
        case "/agent/file/commit":
            Expect(job, "transferint");
            if (!toClient || transfer.Acked != job.Length || request.Sha256 != job.Sha256) {
                throw new HttpException(409, "Fitxer incomplet");
            }
            job.State = "verificant";
            break;
        case "/agent/file/complete":
            Expect(job, "verificant");
            job.State = "completada";
            break;
        case "/agent/file/push":
            Expect(job, "transferint");
            byte[] chunk = Convert.FromBase64String(request.Data ?? "");
            if (toClient || request.Offset != job.Position || chunk.Length > ChunkSize || job.Position + chunk.Length > job.Length || Hex(chunk) != request.Sha256) {
                throw new HttpException(409, "Bloc incorrecte");
            }
            transfer.Received.Write(chunk, 0, chunk.Length);
            job.Position += chunk.Length;
            if (job.Position == job.Length) {
                Finish(transfer);
            }
            break;
        case "/agent/file/cancel":
            Cancel(transfer);
            break;
        default:
            throw new HttpException(404, "Ruta desconeguda");
        }
        return null;
    }

    object Tech(string route, RequestData request) {
        switch (route) {
        case "/tech/device":
            ClientConfig issued = Register(request.Name);
            byte[] packed = ClientOverlay.Pack(Convert.FromBase64String(request.Data), issued);
            return new RequestData { Device = issued.Id, Data = Convert.ToBase64String(packed) };
        case "/tech/session":
            Find(devices, request.Device);
            var session = new Session { Id = Guid.NewGuid().ToString("N"), Device = request.Device, TechName = request.TechName };
            sessions[session.Id] = session;
            return new RequestData { Session = session.Id };
        case "/tech/state":
            Session asked = Find(sessions, request.Session);
            return new RequestData { Session = asked.Id, Decision = asked.Decision };
        case "/tech/end":
            End(Find(sessions, request.Session));
            return null;
        case "/tech/fs":
            var listing = new Listing { Id = Guid.NewGuid().ToString("N"), Session = Running(request.Session, null).Id, Path = request.Path };
            listings[listing.Id] = listing;
            return new RequestData { Transfer = listing.Id };
        case "/tech/fs/result":
            return Find(listings, request.Transfer).Reply;
        case "/tech/file":
            if (request.Direction != "to-client" && request.Direction != "from-client") {
                throw new HttpException(400, "Direcció no vàlida");
            }
            var transfer = new Transfer { Session = Running(request.Session, null).Id };
            transfer.Job = new FileJob { Id = Guid.NewGuid().ToString("N"), Direction = request.Direction, Name = request.Name, Path = request.Path, State = "pendent" };
            if (request.Direction == "to-client") {
                transfer.Content = Convert.FromBase64String(request.Data ?? "");
                transfer.Job.Length = transfer.Content.Length;
                transfer.Job.Sha256 = Hex(transfer.Content);
            }
            transfers[transfer.Job.Id] = transfer;
            return new RequestData { Transfer = transfer.Job.Id };
        case "/tech/file/state":
            Transfer known = Find(transfers, request.Transfer);
            FileJob state = Codec.Json.Deserialize<FileJob>(Codec.Json.Serialize(known.Job));
            if (state.Direction == "from-client" && state.State == "completada") {
                state.Data = Convert.ToBase64String(known.Received.ToArray());
            }
            return state;
        case "/tech/file/cancel":
            Cancel(Find(transfers, request.Transfer));
            return null;
        default:
            throw new HttpException(404, "Ruta desconeguda");
        }
    }

    ClientConfig Register(string name) {
        var issued = new ClientConfig { Server = config.PublicOrigin, Id = Codec.RandomToken(), Secret = Codec.RandomToken(), Name = name };
        devices[issued.Id] = new DeviceConfig { Id = issued.Id, Name = name, SecretHash = Codec.Hash(issued.Secret) };
        Console.WriteLine("Dispositiu registrat: " + issued.Id + " (" + name + ")");
        return issued;
    }

    static T Find<T>(Dictionary<string, T> table, string key) {
        T found;
        if (key == null || !table.TryGetValue(key, out found)) {
            throw new HttpException(404, "No trobat");
        }
        return found;
    }

    // The listing and file routes serve only a session that the user accepted and that has not ended.
    Session Running(string id, string device) {
        Session session = Find(sessions, id);
        if (session.Decision != "accept" || (device != null && session.Device != device)) {
            throw new HttpException(409, "La sessió no està en curs");
        }
        return session;
    }

    static void Expect(FileJob job, string state) {
        if (job.State != state) {
            throw new HttpException(409, "La transferència és " + job.State);
        }
    }

    // Puts the next chunk of a to-client file on the job, or none once all of it is acked.
    static void Advance(Transfer transfer) {
        FileJob job = transfer.Job;
        int size = (int)Math.Min(ChunkSize, job.Length - transfer.Acked);
        job.ChunkOffset = transfer.Acked;
        job.Data = null;
        job.ChunkHash = null;
        if (size > 0) {
            var chunk = new byte[size];
            Array.Copy(transfer.Content, transfer.Acked, chunk, 0, size);
            job.Data = Convert.ToBase64String(chunk);
            job.ChunkHash = Hex(chunk);
        }
    }

    static void Finish(Transfer transfer) {
        transfer.Job.State = Hex(transfer.Received.ToArray()) == transfer.Job.Sha256 ? "completada" : "fallida";
    }

    void End(Session session) {
        session.Decision = "end";
        foreach (Transfer transfer in transfers.Values.Where(t => t.Session == session.Id)) {
            Cancel(transfer);
        }
    }

    static void Cancel(Transfer transfer) {
        string state = transfer.Job.State;
        if (state == "pendent" || state == "transferint" || state == "verificant") {
            transfer.Job.State = "cancel·lada";
        }
    }

    static string Hex(byte[] bytes) {
        using (SHA256 sha = SHA256.Create()) {
            return BitConverter.ToString(sha.ComputeHash(bytes)).Replace("-", "").ToLowerInvariant();
        }
    }
}

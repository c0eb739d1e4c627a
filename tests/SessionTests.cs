/*
 * Runs ClientSession and FileAgent against the in-process server that Stand starts, with
 * Stand.Tech playing the technician. The tests cover first registration and recovery from a
 * refused identity, listings allowed only in an accepted session, a two-chunk download, an upload,
 * a transfer cut by End, and a chunk whose hash fails. Most waits go through Stand.Until, which
 * keeps ticking the client until the server reports the expected state.
 */
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Threading.Tasks;
using Xunit;

public class SessionTests {
    [Fact]
    public async Task FirstStartRegistersAndARefusedIdentityIsRegisteredAnew() {
        // Clearing any saved identity makes Load return a config without an Id.
        ClientBootstrap.Forget();
        ClientConfig config = ClientBootstrap.Load("Fusteria Puig");
        Assert.Null(config.Id);
        // One tick registers the device; ask is never called because no session exists yet.
        await Stand.Client(config, delegate { return false; }).Tick();
        Assert.NotNull(config.Id);
        // The registration was saved, so a fresh Load returns the same Id and Secret.
        ClientConfig next = ClientBootstrap.Load("Fusteria Puig");
        Assert.Equal(new[] { config.Id, config.Secret }, new[] { next.Id, next.Secret });

        // A known Id with the wrong secret draws a 403, which sends Tick into its Forbidden
        // branch.
        var stale = new ClientConfig { Server = Stand.Origin, Id = config.Id, Secret = "no és el secret", Name = "Fusteria Puig" };
        ClientSession refused = Stand.Client(stale, delegate { return false; });
        await refused.Tick();
        Assert.Null(stale.Id);
        Assert.Null(ClientBootstrap.Load("Fusteria Puig").Id);
        // The Forbidden branch cleared Id, so this tick registers again and gets a new Id.
        await refused.Tick();
        Assert.NotNull(stale.Id);
        Assert.NotEqual(config.Id, stale.Id);

        // An identity saved with a Server other than Origin is not returned by Load.
        ClientBootstrap.Save(new ClientConfig { Server = "https://un-altre.example", Id = "equip", Secret = "secret" });
        Assert.Null(ClientBootstrap.Load("Fusteria Puig").Id);
    }

    [Fact]
    public async Task ListingRunsOnlyInAnAcceptedSession() {
        bool answer = false;
        var config = new ClientConfig { Server = Stand.Origin, Name = "Prova" };
        ClientSession client = Stand.Client(config, delegate { return answer; });
        // The first tick registers, so config.Id exists for the session request.
        await client.Tick();
        string declined = Stand.Tech<RequestData>("/tech/session", new RequestData { Device = config.Id, TechName = "Anna" }).Session;
        // The second tick sees the request, and the answer false sends a reject.
        await client.Tick();
        Assert.Equal("reject", Stand.Tech<RequestData>("/tech/state", new RequestData { Session = declined }).Decision);
        // The rejected session refuses /tech/fs, and WebClient turns the error status into a
        // WebException.
        Assert.Throws<WebException>(() => Stand.Tech<RequestData>("/tech/fs", new RequestData { Session = declined, Path = "/" }));

        answer = true;
        string session = Stand.Tech<RequestData>("/tech/session", new RequestData { Device = config.Id, TechName = "Anna" }).Session;
        await client.Tick();
        string folder = Stand.Folder();
        File.WriteAllText(Path.Combine(folder, "factura.pdf"), "pdf");
        string listing = Stand.Tech<RequestData>("/tech/fs", new RequestData { Session = session, Path = folder }).Transfer;
        FsReply reply = null;
        // reply is assigned inside the predicate so that the last result fetched is kept for the
        // assertion.
        await Stand.Until(client.Tick, delegate { return (reply = Stand.Tech<FsReply>("/tech/fs/result", new RequestData { Transfer = listing })) != null; });
        Assert.Equal("factura.pdf", reply.Entries.Single().Name);

        // This listing is requested just before End and must stay unanswered, since ClientBrowser
        // is only ticked while a session is held.
        string late = Stand.Tech<RequestData>("/tech/fs", new RequestData { Session = session, Path = folder }).Transfer;
        client.End();
        for (int i = 0; i < 10; i++) {
            await client.Tick();
            await Task.Delay(100);
        }
        Assert.Null(Stand.Tech<FsReply>("/tech/fs/result", new RequestData { Transfer = late }));
        // End's background post reached the server, which now reports the session as ended.
        Assert.Equal("end", Stand.Tech<RequestData>("/tech/state", new RequestData { Session = session }).Decision);
    }

    [Fact]
    public async Task ReceivesAFileInTwoCheckedChunks() {
        var (client, session) = await Stand.Accepted();
        // This is one full 262144-byte chunk plus 3000 bytes, so the file goes over in two checked
        // chunks.
        var content = new byte[262144 + 3000];
        new Random(7).NextBytes(content);
        string folder = Stand.Folder(), target = Path.Combine(folder, "rebut.bin");
        string transfer = Stand.Tech<RequestData>("/tech/file", new RequestData { Session = session, Direction = "to-client", Name = "rebut.bin", Path = target, Data = Convert.ToBase64String(content) }).Transfer;
        await Stand.Until(client.Tick, delegate { return Stand.State(transfer) == "completada"; });
        Assert.Equal(content, File.ReadAllBytes(target));
        // No temporary part file remains once the file is completed.
        Assert.Empty(Directory.GetFiles(folder, "*.ixvilia-part"));
    }

    [Fact]
    public async Task SendsAFile() {
        var (client, session) = await Stand.Accepted();
        var content = new byte[5000];
        new Random(8).NextBytes(content);
        string source = Path.Combine(Stand.Folder(), "informe.bin");
        File.WriteAllBytes(source, content);
        // No Name is given for an upload, and the assertion expects the client to report the
        // source file's name.
        string transfer = Stand.Tech<RequestData>("/tech/file", new RequestData { Session = session, Direction = "from-client", Path = source }).Transfer;
        await Stand.Until(client.Tick, delegate { return Stand.State(transfer) == "completada"; });
        FileJob job = Stand.Tech<FileJob>("/tech/file/state", new RequestData { Transfer = transfer });
        Assert.Equal("informe.bin", job.Name);
        Assert.Equal(content, Convert.FromBase64String(job.Data));
    }

    [Fact]
    public async Task TheSessionButtonCutsATransfer() {
        var (client, session) = await Stand.Accepted();
        string folder = Stand.Folder(), target = Path.Combine(folder, "gran.bin");
        // Three full chunks; the wait below stops once ChunkOffset has moved past zero, so End
        // cuts the transfer midway.
        string transfer = Stand.Tech<RequestData>("/tech/file", new RequestData { Session = session, Direction = "to-client", Name = "gran.bin", Path = target, Data = Convert.ToBase64String(new byte[3 * 262144]) }).Transfer;
        await Stand.Until(client.Tick, delegate { return Stand.Tech<FileJob>("/tech/file/state", new RequestData { Transfer = transfer }).ChunkOffset > 0; });
        client.End();
        await Stand.Until(client.Tick, delegate { return Stand.State(transfer) == "cancel·lada"; });
        // Neither a partial nor a final file is left behind.
        Assert.Empty(Directory.GetFiles(folder));
    }

    [Fact]
    public async Task AChunkThatFailsItsHashStopsTheTransfer() {
        var (client, session) = await Stand.Accepted();
        // This wraps client.Post and replaces the hash of each offered chunk with 64 zeros, so no
        // chunk matches its hash.
        Func<string, RequestData, string> tampered = delegate(string route, RequestData body) {
            string reply = client.Post(route, body);
            if (route != "/agent/file/poll") {
                return reply;
            }
            FileInfoReply poll = Codec.Json.Deserialize<FileInfoReply>(reply);
            if (poll.transfer != null && poll.transfer.Data != null) {
                poll.transfer.ChunkHash = new string('0', 64);
            }
            return Codec.Json.Serialize(poll);
        };
        // A separate FileAgent with no owner form uses the tampered post, and its Allowed delegate
        // matches only this session.
        var agent = new FileAgent(null, tampered, delegate(string candidate) { return candidate == session; }, delegate { });
        string folder = Stand.Folder();
        string transfer = Stand.Tech<RequestData>("/tech/file", new RequestData { Session = session, Direction = "to-client", Name = "x.bin", Path = Path.Combine(folder, "x.bin"), Data = Convert.ToBase64String(new byte[4000]) }).Transfer;
        await Stand.Until(delegate { return agent.Tick(session); }, delegate { return Stand.State(transfer) == "cancel·lada"; });
        Assert.Empty(Directory.GetFiles(folder));
    }
}

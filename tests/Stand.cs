/*
 * Shared fixture for the session tests. Its static constructor points the client's data folder,
 * config folder and server address at a scratch folder and Origin, then starts the stub server
 * from server.json. The helpers create folders, call technician routes, build clients and tick
 * until a condition holds. The stub alias keeps the server's Codec and config types apart from the
 * client's types of the same name. Parallel test runs are turned off because all tests share one
 * server and one scratch folder.
 */
extern alias stub;
using System;
using System.IO;
using System.Net;
using System.Text;
using System.Threading.Tasks;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

// Starts the stand-in server once, on its own port, and keeps the client's identity in a scratch
// folder instead of the account's own.
static class Stand {
    public const string Origin = "http://127.0.0.1:9445";
    static readonly string Scratch = Path.Combine(Path.GetTempPath(), "ixvilia-tests-" + Guid.NewGuid().ToString("N"));

    static Stand() {
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", Path.Combine(Scratch, "data"));
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", Path.Combine(Scratch, "config"));
        Environment.SetEnvironmentVariable("IXVILIA_SERVER", Origin);
        // server.json is read relative to the working directory, and Listen gets the trailing
        // slash that HttpListener prefixes require.
        var config = stub::Codec.Read<stub::ServerConfig>("server.json");
        config.Listen = Origin + "/";
        config.PublicOrigin = Origin;
        new stub::StubServer(config).Start();
    }

    public static string Folder() {
        string folder = Path.Combine(Scratch, Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(folder);
        return folder;
    }

    public static T Tech<T>(string route, RequestData body) {
        // Every call carries the technician password, overwriting whatever the body held.
        body.Password = "tecnic-prova";
        using (var web = new WebClient { Encoding = Encoding.UTF8 }) {
            string reply = web.UploadString(Origin + route, Codec.Json.Serialize(body));
            // Routes with no result answer with the literal null, which becomes default(T), so
            // null for reference types.
            return reply == "null" ? default(T) : Codec.Json.Deserialize<T>(reply);
        }
    }

    public static ClientSession Client(ClientConfig config, Func<string, bool> ask) {
        // The client gets no owner form and a message delegate that drops all status text.
        return new ClientSession(null, config, ask, delegate { });
    }

    // A registered client whose user accepted a technician's session.
    public static async Task<(ClientSession client, string session)> Accepted() {
        var config = new ClientConfig { Server = Origin, Name = "Prova" };
        ClientSession client = Client(config, delegate { return true; });
        await client.Tick();
        string session = Tech<RequestData>("/tech/session", new RequestData { Device = config.Id, TechName = "Anna" }).Session;
        await client.Tick();
        return (client, session);
    }

    /// <summary>
    /// This runs at most 60 rounds of one tick plus 100 ms, so about 6 seconds plus tick time, then
    /// asserts done so that a timeout fails the test.
    /// </summary>
    public static async Task Until(Func<Task> tick, Func<bool> done) {
        for (int i = 0; i < 60 && !done(); i++) {
            await tick();
            await Task.Delay(100);
        }
        Assert.True(done());
    }

    public static string State(string transfer) {
        return Tech<FileJob>("/tech/file/state", new RequestData { Transfer = transfer }).State;
    }
}

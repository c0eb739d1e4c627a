/*
 * Starts the client window and drives its link with the support server. Main takes a profile from
 * ClientOverlay, or asks the user for a name and loads one through ClientBootstrap, then builds
 * the form and runs ClientSession.Tick every 300 ms. Each tick registers the device if it has no
 * Id yet, polls for a session request, asks the user and reports the answer, and runs FileAgent
 * and ClientBrowser side by side while a session is accepted. Both helpers receive Allowed, which
 * matches only the current session id, so clearing that id in End makes Allowed refuse the old
 * one.
 */
using System;
using System.Drawing;
using System.IO;
using System.Net;
using System.Text;
using System.Threading.Tasks;
using System.Windows.Forms;

static class Program {
    [STAThread]
    static void Main() {
        Application.EnableVisualStyles();
        ClientConfig config = null;
        try {
            config = ClientOverlay.ReadConfig();
        } catch (FileNotFoundException) { }
        if (config == null) {
            string name = ClientBootstrap.AskName();
            if (name == null) {
                // A null name ends the program before any window is built.
                return;
            }
            config = ClientBootstrap.Load(name);
        }
        using (var form = new Form()) {
            var card = ClientTheme.Build(form);
            var status = new Label { Text = "Esperant el tècnic…", Bounds = new Rectangle(30, 459, 560, 60), TextAlign = ContentAlignment.MiddleCenter, ForeColor = ClientTheme.Navy, BackColor = Color.Transparent };
            card.Controls.Add(status);
            // The modal Yes/No box blocks Tick until the user answers, and busy stays set
            // meanwhile, so timer ticks in between return at once.
            var client = new ClientSession(form, config, delegate(string tech) {
                return MessageBox.Show(form, "El tècnic " + tech + " vol accedir a aquest equip. Ho acceptes?", "IxviLia Informàtica", MessageBoxButtons.YesNo, MessageBoxIcon.Question) == DialogResult.Yes;
            }, delegate(string text) {
                status.Text = text;
            });
            var end = ClientTheme.ActionButton("Finalitzar la sessió", new Rectangle(180, 539, 260, 43));
            end.Click += delegate {
                client.End();
            };
            card.Controls.Add(end);
            // Ticks keep arriving while an earlier Tick awaits network calls; ClientSession.busy
            // turns those overlapping calls into no-ops.
            var timer = new Timer { Interval = 300 };
            timer.Tick += async delegate {
                await client.Tick();
            };
            timer.Start();
            Application.Run(form);
        }
    }
}

// Uneix el servidor, el consentiment de l'usuari, FileAgent i ClientBrowser.
sealed class ClientSession {
    readonly ClientConfig config;
    readonly Func<string, bool> ask;
    readonly Action<string> message;
    readonly FileAgent files;
    readonly ClientBrowser browser;
    /// <summary>
    /// session is the id the user accepted, or null. asked is the last id put to the user, so a
    /// request that keeps showing in later polls is not asked again.
    /// </summary>
    string session, asked;
    bool busy;

    public ClientSession(Form owner, ClientConfig config, Func<string, bool> ask, Action<string> message) {
        this.config = config;
        this.ask = ask;
        this.message = message;
        files = new FileAgent(owner, Post, Allowed, message);
        browser = new ClientBrowser(Post, Allowed);
    }

    /// <summary>
    /// A null session never matches, so with no session every candidate is refused.
    /// </summary>
    bool Allowed(string candidate) {
        return candidate != null && candidate == session;
    }

    /// <summary>
    /// Every route except registration gets the device id and secret written over the body's. The
    /// call is blocking and throws WebException on an error status, so Tick runs it through
    /// Task.Run and handles the exceptions.
    /// </summary>
    public string Post(string route, RequestData body) {
        if (route != "/agent/register") {
            body.Device = config.Id;
            body.Password = config.Secret;
        }
        using (var web = new WebClient { Encoding = Encoding.UTF8 }) {
            web.Headers[HttpRequestHeader.ContentType] = "application/json";
            return web.UploadString(config.Server + route, Codec.Json.Serialize(body));
        }
    }

    public async Task Tick() {
        if (busy) {
            return;
        }
        busy = true;
        try {
            // First run, or a forgotten identity: only Id and Secret are taken from the server's
            // reply, and Server and Name stay as configured.
            if (String.IsNullOrEmpty(config.Id)) {
                string reply = await Task.Run(() => Post("/agent/register", new RequestData { Name = config.Name }));
                ClientConfig issued = Codec.Json.Deserialize<ClientConfig>(reply);
                config.Id = issued.Id;
                config.Secret = issued.Secret;
                ClientBootstrap.Save(config);
                message("Equip registrat. Esperant el tècnic…");
            }
            RequestData poll = Codec.Json.Deserialize<RequestData>(await Task.Run(() => Post("/agent/poll", new RequestData())));
            string wanted = poll.Session;
            // If the server now names another session or none, for example after the technician
            // ended it, the local one is ended first.
            if (session != null && wanted != session) {
                End();
            }
            if (wanted != null && wanted != session && wanted != asked) {
                asked = wanted;
                bool accepted = ask(poll.TechName);
                await Task.Run(() => Post("/agent/decision", new RequestData { Session = wanted, Decision = accepted ? "accept" : "reject" }));
                // session changes only after the decision has been posted; if that post throws,
                // session stays null but asked already holds the id.
                session = accepted ? wanted : null;
                message(accepted ? "Sessió en curs amb " + poll.TechName + "." : "Sessió rebutjada.");
            }
            if (session != null) {
                // Both helpers run at the same time, and the tick ends only when both have
                // finished.
                await Task.WhenAll(files.Tick(session), browser.Tick(session));
            }
        } catch (WebException error) when (error.Response is HttpWebResponse && ((HttpWebResponse)error.Response).StatusCode == HttpStatusCode.Forbidden) {
            // El servidor no reconeix aquesta identitat: s'oblida i el pròxim tic en registra una de nova.
            ClientBootstrap.Forget();
            config.Id = null;
            config.Secret = null;
            message("Identitat rebutjada; es registra de nou.");
        } catch (Exception error) {
            // Any other failure, an unreachable server included, only shows on the status line,
            // and the next tick tries again.
            message("Sense connexió: " + error.Message);
        } finally {
            // Released in finally so that one failed tick does not block every later one.
            busy = false;
        }
    }

    // El botó de sessió: acaba la sessió i talla qualsevol transferència.
    public void End() {
        // The id is read and cleared before anything else so that Allowed refuses it at once, and
        // files.Cancel runs even when no session was active.
        string ending = session;
        session = null;
        files.Cancel();
        if (ending == null) {
            return;
        }
        message("Sessió finalitzada.");
        // The end notice is sent in the background and its failure is ignored, so the button
        // neither waits on the network nor throws.
        Task.Run(() => {
            try {
                Post("/agent/decision", new RequestData { Session = ending, Decision = "end" });
            } catch { }
        });
    }
}

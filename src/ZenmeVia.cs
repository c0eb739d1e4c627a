/*
 * Keeps this computer's client identity, draws the branded support window, and answers
 * folder-listing requests from the server. ClientBootstrap stores the identity as JSON encrypted
 * with DPAPI for the current user. It reuses that identity only if it belongs to the configured
 * server and has an Id and Secret. ClientTheme builds the fixed-size window and the name prompt.
 * ClientBrowser, driven by repeated Tick calls, polls for a listing job, runs it and posts the
 * result, checking the consent callback before each step.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.IO;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using System.Web.Script.Serialization;
using System.Windows.Forms;

// Identitat estable per computador. Si es torna a instal.lar, el mateix PC
// recupera la mateixa identitat i no surt duplicat a la consola d'Administració.
static class ClientBootstrap {
    /// <summary>
    /// The IXVILIA_SERVER environment variable overrides the built-in address. Load compares any
    /// stored identity against this value.
    /// </summary>
    public static readonly string Server = Environment.GetEnvironmentVariable("IXVILIA_SERVER") ?? "https://support.example:9443";
    static string FilePath {
        get {
            return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "IXVILIA", "Remot", "identity.bin");
        }
    }
    /// <summary>
    /// Any failure falls through to a fresh config with no Id or Secret. That includes a missing
    /// file, data encrypted by another user, bad JSON, or a null result whose c.Server throws. An
    /// identity saved for another server is treated the same way. The stored Name is always
    /// replaced by the argument.
    /// </summary>
    public static ClientConfig Load(string name) {
        try {
            byte[] plain = ProtectedData.Unprotect(File.ReadAllBytes(FilePath), null, DataProtectionScope.CurrentUser);
            var c = Codec.Json.Deserialize<ClientConfig>(Encoding.UTF8.GetString(plain));
            if (c.Server == Server && !String.IsNullOrEmpty(c.Id) && !String.IsNullOrEmpty(c.Secret)) {
                c.Name = name;
                return c;
            }
        } catch { }
        return new ClientConfig { Server = Server, Name = name };
    }
    /// <summary>
    /// Writes to a uniquely named temporary file and then swaps it in, so a failed write leaves the
    /// previous identity file in place.
    /// </summary>
    public static void Save(ClientConfig config) {
        Directory.CreateDirectory(Path.GetDirectoryName(FilePath));
        byte[] cipher = ProtectedData.Protect(Encoding.UTF8.GetBytes(Codec.Json.Serialize(config)), null, DataProtectionScope.CurrentUser);
        string temp = FilePath + "." + Guid.NewGuid().ToString("N") + ".tmp";
        try {
            File.WriteAllBytes(temp, cipher);
            if (File.Exists(FilePath)) {
                // File.Replace needs an existing target, hence the Move branch for the first save.
                File.Replace(temp, FilePath, null);
            } else {
                File.Move(temp, FilePath);
            }
        } finally {
            // The temp file is still present only if writing or swapping failed. The exception
            // still propagates after this cleanup.
            if (File.Exists(temp)) {
                File.Delete(temp);
            }
        }
    }
    /// <summary>
    /// Errors are swallowed, so a file that cannot be deleted stays and Load will read it again.
    /// </summary>
    public static void Forget() {
        try {
            if (File.Exists(FilePath)) {
                File.Delete(FilePath);
            }
        } catch { }
    }
    public static string AskName() {
        return ClientTheme.AskName();
    }
}

// Logo incorporat i paleta de colors.
static class ClientTheme {
    public static readonly Color Navy = Color.FromArgb(15, 39, 66);
    public static readonly Color Blue = Color.FromArgb(34, 113, 177);
    public static readonly Color Gold = Color.FromArgb(255, 192, 12);

    static Image logo;
    /// <summary>
    /// Loaded on first use from the embedded resource and cached. Throws if the resource is
    /// missing.
    /// </summary>
    public static Image Logo {
        get {
            if (logo == null) {
                using (var stream = Assembly.GetExecutingAssembly().GetManifestResourceStream("IxviLiaLogo")) {
                    if (stream == null) {
                        throw new InvalidDataException("Falta el logo incorporat.");
                    }
                    using (var image = Image.FromStream(stream)) {
                        // Copying into a new Bitmap lets the resource stream be disposed. An Image
                        // from FromStream needs its stream kept open.
                        logo = new Bitmap(image);
                    }
                }
            }
            return logo;
        }
    }

    /// <summary>
    /// Applies the look and fixed layout, then returns the white card on which callers add their
    /// own controls below the contact panel.
    /// </summary>
    public static Panel Build(Form form) {
        form.Text = "IxviLia Informàtica";
        form.Icon = Icon.ExtractAssociatedIcon(Assembly.GetExecutingAssembly().Location);
        form.ClientSize = new Size(660, 650);
        form.FormBorderStyle = FormBorderStyle.FixedSingle;
        form.MaximizeBox = false;
        form.StartPosition = FormStartPosition.CenterScreen;
        form.BackColor = ClientTheme.Navy;
        form.Font = new Font("Segoe UI", 11f);
        form.AutoScaleMode = AutoScaleMode.Dpi;
        form.Paint += delegate(object sender, PaintEventArgs e) {
            using (var brush = new LinearGradientBrush(form.ClientRectangle, ClientTheme.Navy, ClientTheme.Blue, 40f)) {
                e.Graphics.FillRectangle(brush, form.ClientRectangle);
            }
        };

        var card = new SoftCard { Location = new Point(20, 20), Size = new Size(620, 610), Fill = Color.White, Border = Color.FromArgb(230, 237, 244) };
        form.Controls.Add(card);

        var logoBox = new PictureBox { Image = Logo, SizeMode = PictureBoxSizeMode.Zoom, Location = new Point(188, 12), Size = new Size(244, 244), BackColor = Color.Transparent };
        card.Controls.Add(logoBox);
        ClientTheme.AddText(card, "IxviLia Informàtica", new Rectangle(25, 261, 570, 42), new Font("Segoe UI", 24f, FontStyle.Bold), ClientTheme.Navy);
        ClientTheme.AddText( card, "Servei Tècnic d'escriptori remot.", new Rectangle(25, 309, 570, 28), new Font("Segoe UI", 12f), ClientTheme.Blue);

        var contact = new SoftCard { Location = new Point(30, 357), Size = new Size(560, 87), Fill = Color.FromArgb(241, 247, 252), Border = Color.FromArgb(225, 235, 244) };
        card.Controls.Add(contact);
        ClientTheme.AddText(contact, "Tel/Whatsapp. 600000000", new Rectangle(10, 11, 540, 26), new Font("Segoe UI", 12f, FontStyle.Bold), ClientTheme.Navy);
        ClientTheme.AddText(contact, "Tel/Whatsapp. Assistència tècnica 600000001", new Rectangle(10, 46, 540, 26), new Font("Segoe UI", 11f, FontStyle.Bold), ClientTheme.Blue);
        var rule = new Panel { BackColor = ClientTheme.Gold, Location = new Point(280, 340), Size = new Size(60, 4) };
        card.Controls.Add(rule);
        return card;
    }
    static void AddText(Control parent, string text, Rectangle area, Font font, Color color) {
        parent.Controls.Add(new Label { Text = text, Bounds = area, TextAlign = ContentAlignment.MiddleCenter, Font = font, ForeColor = color, BackColor = Color.Transparent });
    }
    public static Button ActionButton(string text, Rectangle bounds) {
        return new Button { Text = text, Bounds = bounds, BackColor = ClientTheme.Gold, ForeColor = ClientTheme.Navy, FlatStyle = FlatStyle.Flat, Font = new Font("Segoe UI", 11f, FontStyle.Bold), Cursor = Cursors.Hand };
    }
    /// <summary>
    /// Shows the prompt modally. Returns the trimmed name, or null if the window closes any other
    /// way.
    /// </summary>
    public static string AskName() {
        using (var form = new Form()) {
            var card = Build(form);
            form.MinimizeBox = false;
            var name = new TextBox { Location = new Point(55, 489), Width = 510, MaxLength = 48, Font = new Font("Segoe UI", 13f) };
            card.Controls.Add(name);
            AddText(card, "El teu nom o empresa", new Rectangle(55, 459, 510, 25), new Font("Segoe UI", 10f), Navy);
            var ok = ActionButton("Demanar assistència", new Rectangle(180, 539, 260, 43));
            card.Controls.Add(ok);
            form.AcceptButton = ok;
            // Blank text, or text containing any control character, leaves the dialog open. Only
            // valid text sets DialogResult and closes it with OK.
            ok.Click += delegate {
                if (!String.IsNullOrWhiteSpace(name.Text)) {
                    foreach (char c in name.Text) {
                        if (Char.IsControl(c)) {
                            return;
                        }
                    }
                    form.DialogResult = DialogResult.OK;
                }
            };
            form.Shown += delegate {
                name.Focus();
            };
            if (form.ShowDialog() == DialogResult.OK) {
                return name.Text.Trim();
            }
            return null;
        }
    }
    sealed class SoftCard : Panel {
        public Color Fill, Border;
        public SoftCard() {
            DoubleBuffered = true;
            BackColor = Color.Transparent;
        }
        /// <summary>
        /// Fills a rounded rectangle with 22-pixel corner arcs and outlines it in Border. Using
        /// Width - 1 and Height - 1 keeps the outline inside the panel.
        /// </summary>
        protected override void OnPaintBackground(PaintEventArgs e) {
            base.OnPaintBackground(e);
            e.Graphics.SmoothingMode = SmoothingMode.AntiAlias;
            using (var path = new GraphicsPath()) {
                int r = 22, right = Width - 1, bottom = Height - 1;
                path.AddArc(0, 0, r, r, 180, 90);
                path.AddArc(right - r, 0, r, r, 270, 90);
                path.AddArc(right - r, bottom - r, r, r, 0, 90);
                path.AddArc(0, bottom - r, r, r, 90, 90);
                path.CloseFigure();
                using (var brush = new SolidBrush(Fill)) {
                    e.Graphics.FillPath(brush, path);
                }
                using (var pen = new Pen(Border)) {
                    e.Graphics.DrawPath(pen, path);
                }
            }
        }
    }
}

internal sealed class ClientBrowser {
    readonly Func<string, RequestData, string> post;
    readonly Func<string, bool> allowed;
    /// <summary>
    /// busy blocks overlapping ticks while a request is in flight. next spaces request starts at
    /// least 750 ms apart.
    /// </summary>
    bool busy;
    DateTime next = DateTime.MinValue;
    public ClientBrowser(Func<string, RequestData, string> call, Func<string, bool> consent) {
        post = call;
        allowed = consent;
    }

    /// <summary>
    /// Returns at once unless the browser is idle, permitted for this session and past the pause,
    /// so callers may invoke it as often as they like.
    /// </summary>
    public async System.Threading.Tasks.Task Tick(string session) {
        if (busy || !allowed(session) || DateTime.UtcNow < next) {
            return;
        }
        busy = true;
        // Set before the request, so the pause is measured from the start of this tick.
        next = DateTime.UtcNow.AddMilliseconds(750);
        try {
            // The blocking post runs on the thread pool so the caller's thread is not held.
            string json = await System.Threading.Tasks.Task.Run(() => post("/agent/fs/poll", new RequestData { Session = session }));
            var job = Codec.Json.Deserialize<FsReply>(json);
            // Consent is rechecked after each await, so withdrawing it mid-job stops the listing
            // from being produced or sent.
            if (job == null || !allowed(session)) {
                return;
            }
            var reply = await System.Threading.Tasks.Task.Run(() => FileBrowser.List(job.Path));
            if (!allowed(session)) {
                return;
            }
            await System.Threading.Tasks.Task.Run(() => post("/agent/fs/result", new RequestData { Session = session, Transfer = job.Id, Listing = reply }));
        } catch { } finally {
            busy = false;
        }
    }
}

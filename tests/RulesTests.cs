/*
 * Checks rules that need no running session. It covers how FileBrowser orders entries, reports
 * errors and caps a listing at 1000 entries, how Codec compares secrets and derives passwords, and
 * how ClientOverlay reads a profile appended to an executable. It also checks that
 * FileAgent.CommitFile refuses to replace a destination that changed after its length and write
 * time were noted.
 */
using System;
using System.IO;
using System.Linq;
using System.Text;
using Xunit;

public class RulesTests {
    [Fact]
    public void FileBrowserListsFoldersFirstAndReportsWhatItCannotRead() {
        string folder = Stand.Folder();
        Directory.CreateDirectory(Path.Combine(folder, "zeta"));
        File.WriteAllText(Path.Combine(folder, "beta.txt"), "b");
        File.WriteAllText(Path.Combine(folder, "Alfa.txt"), "hola");
        FsReply reply = FileBrowser.List(folder);
        Assert.True(reply.Done);
        Assert.Null(reply.Error);
        // Folders come first even though zeta sorts last by name.
        Assert.Equal(new[] { "zeta", "Alfa.txt", "beta.txt" }, reply.Entries.Select(e => e.Name));
        Assert.True(reply.Entries[0].Directory);
        Assert.Equal(Path.Combine(folder, "Alfa.txt"), reply.Entries[1].Path);
        // The length is the byte count of "hola".
        Assert.Equal(4, reply.Entries[1].Length);

        // A missing folder gives an Error and an empty Entries array, not an exception.
        FsReply missing = FileBrowser.List(Path.Combine(folder, "no-hi-és"));
        Assert.NotNull(missing.Error);
        Assert.Empty(missing.Entries);
        Assert.Throws<IOException>(() => FileBrowser.LocalPath("carpeta/relativa"));
        Assert.Throws<IOException>(() => FileBrowser.LocalPath(""));

        string crowded = Path.Combine(folder, "zeta");
        // This writes 1001 files, one over the cap, into a folder that already holds none.
        for (int i = 0; i < 1001; i++) {
            File.WriteAllText(Path.Combine(crowded, i + ".txt"), "");
        }
        FsReply truncated = FileBrowser.List(crowded);
        Assert.True(truncated.Truncated);
        Assert.Equal(1000, truncated.Entries.Length);
    }

    [Fact]
    public void CodecComparesSecretsAndDerivesPasswords() {
        Assert.True(Codec.Equal("secret", "secret"));
        Assert.False(Codec.Equal("secret", "secreT"));
        Assert.False(Codec.Equal("secret", "secret2"));
        Assert.False(Codec.Equal("secret2", "secret"));
        // Null on either side compares false instead of throwing.
        Assert.False(Codec.Equal(null, "secret"));
        Assert.False(Codec.Equal("secret", null));
        string salt = Convert.ToBase64String(Encoding.ASCII.GetBytes("sal de prova"));
        Assert.Equal(Codec.Derive("tecnic", salt), Codec.Derive("tecnic", salt));
        Assert.NotEqual(Codec.Derive("tecnic", salt), Codec.Derive("altre", salt));
    }

    [Fact]
    public void OverlayReadsOnlyAWellFormedProfile() {
        byte[] executable = Encoding.ASCII.GetBytes("MZ programa de prova");
        var profile = new ClientConfig { Server = "http://localhost:9443", Id = "equip", Secret = "secret", Name = "Botiga" };
        byte[] packed = ClientOverlay.Pack(executable, profile);
        ClientConfig read = ClientOverlay.Read(new MemoryStream(packed));
        Assert.Equal(new[] { profile.Server, "equip", "secret", "Botiga" }, new[] { read.Server, read.Id, read.Secret, read.Name });

        // A bare executable and a 5-byte stream both read as null, meaning no profile.
        Assert.Null(ClientOverlay.Read(new MemoryStream(executable)));
        Assert.Null(ClientOverlay.Read(new MemoryStream(new byte[5])));
        // This overwrites four bytes near the end of a valid pack, and Read must reject that as
        // damaged data rather than return the null used for streams with no profile.
        BitConverter.GetBytes(packed.Length).CopyTo(packed, packed.Length - 12);
        Assert.Throws<InvalidDataException>(() => ClientOverlay.Read(new MemoryStream(packed)));
        // An oversized profile is refused at Pack time.
        Assert.Throws<InvalidDataException>(() => ClientOverlay.Pack(executable, new ClientConfig { Name = new string('x', 5000) }));
    }

    [Fact]
    public void CommitFileRefusesADestinationChangedMeanwhile() {
        string folder = Stand.Folder();
        string destination = Path.Combine(folder, "document.txt"), part = Path.Combine(folder, ".x.ixvilia-part");
        File.WriteAllText(destination, "original");
        var before = new FileInfo(destination);
        File.WriteAllText(part, "nou");
        // The recorded length and time match the current destination, so the part file replaces
        // it.
        FileAgent.CommitFile(part, destination, true, before.Length, before.LastWriteTimeUtc);
        Assert.Equal("nou", File.ReadAllText(destination));

        var after = new FileInfo(destination);
        long length = after.Length;
        DateTime time = after.LastWriteTimeUtc;
        File.WriteAllText(part, "segon");
        // The destination is rewritten after its length and time were recorded, so CommitFile must
        // throw and leave the user's text untouched.
        File.WriteAllText(destination, "canviat per l'usuari");
        Assert.Throws<IOException>(() => FileAgent.CommitFile(part, destination, true, length, time));
        Assert.Equal("canviat per l'usuari", File.ReadAllText(destination));
    }
}

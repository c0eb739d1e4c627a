/*
 * Turns a path from the technician into a listing. An empty path lists the logical drives. Any
 * other path must pass LocalPath, which refuses paths that are not rooted, and then yields
 * subfolders first and files after, each group sorted by name ignoring case. Failures go into the
 * reply's Error text instead of escaping as exceptions, and a listing longer than MaxEntries is
 * cut to that count with Truncated set.
 */
using System;
using System.Collections.Generic;
using System.IO;

// Camins i llistats de carpetes que demana el tècnic.
static class FileBrowser {
    const int MaxEntries = 1000;

    public static string LocalPath(string path) {
        if (String.IsNullOrEmpty(path) || !Path.IsPathRooted(path)) {
            throw new IOException("Cal un camí complet");
        }
        return Path.GetFullPath(path);
    }

    public static FsReply List(string path) {
        // Done is set here and never cleared, so a failed listing still counts as finished;
        // callers tell failure apart by Error.
        var reply = new FsReply { Path = path, Done = true };
        var entries = new List<FsEntry>();
        try {
            if (String.IsNullOrEmpty(path)) {
                foreach (string root in Directory.GetLogicalDrives()) {
                    entries.Add(new FsEntry { Name = root, Path = root, Directory = true });
                }
            } else {
                var folder = new DirectoryInfo(LocalPath(path));
                DirectoryInfo[] directories = folder.GetDirectories();
                FileInfo[] files = folder.GetFiles();
                Comparison<FileSystemInfo> byName = delegate(FileSystemInfo a, FileSystemInfo b) { return StringComparer.OrdinalIgnoreCase.Compare(a.Name, b.Name); };
                Array.Sort<DirectoryInfo>(directories, byName);
                Array.Sort<FileInfo>(files, byName);
                foreach (DirectoryInfo directory in directories) {
                    entries.Add(new FsEntry { Name = directory.Name, Path = directory.FullName, Directory = true });
                }
                foreach (FileInfo file in files) {
                    entries.Add(new FsEntry { Name = file.Name, Path = file.FullName, Length = file.Length });
                }
            }
        } catch (Exception error) {
            // A failure such as a missing folder leaves Entries empty, because it happens before
            // any entry is added.
            reply.Error = error.Message;
        }
        // The cut happens after sorting, so with 1001 entries the one that sorts last is dropped.
        if (entries.Count > MaxEntries) {
            entries.RemoveRange(MaxEntries, entries.Count - MaxEntries);
            reply.Truncated = true;
        }
        reply.Entries = entries.ToArray();
        return reply;
    }
}

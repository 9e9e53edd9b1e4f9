/*
 * Finds VirtualDJ database files, matches each change in a change file to one of them by size and
 * SHA-256, and writes or restores databases with verified backups. Candidates lists the existing
 * database paths; Locate turns them into Target records, and Apply writes only a Ready one. Apply
 * and Restore name their backups through BackupName, and Backups lists them. Each write goes to a
 * temporary file beside the database, is hashed back, and only then replaces the database.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Security.Cryptography;
using Microsoft.Win32;

namespace Playproof.VdjHelper {
    internal static class Files {
        public const string Database = "database.xml";
        /// <summary>
        /// Backups and Restore recognise Playproof's own backups only by this prefix, a timestamp
        /// and BackupEnd.
        /// </summary>
        private const string BackupStart = "database.xml.playproof-";
        private const string BackupEnd = ".bak";

        public static string Sha256(byte[] bytes) {
            using (SHA256 sha = SHA256.Create()) {
                return Hex(sha.ComputeHash(bytes));
            }
        }

        /// <summary>
        /// Streams the file instead of loading it whole; FileShare.Read makes the open fail while
        /// another handle has the file open for writing.
        /// </summary>
        public static string Sha256File(string path) {
            using (SHA256 sha = SHA256.Create())
            using (FileStream stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read)) {
                return Hex(sha.ComputeHash(stream));
            }
        }

        /// <summary>
        /// Two lowercase digits per byte, so a 32-byte SHA-256 gives 64 characters and a byte of 10
        /// becomes "0a".
        /// </summary>
        private static string Hex(byte[] hash) {
            System.Text.StringBuilder sb = new System.Text.StringBuilder(hash.Length * 2);
            foreach (byte b in hash) sb.Append(b.ToString("x2"));
            return sb.ToString();
        }

        /// <summary>
        /// When set, VirtualDjRunning reports false without looking at processes, so Apply and
        /// Restore go ahead regardless.
        /// </summary>
        public static bool TestAssumeClosed;

        public static bool VirtualDjRunning() {
            if (TestAssumeClosed) return false;
            foreach (Process process in Process.GetProcesses())
                using (process) {
                    try {
                        // ProcessName throws InvalidOperationException for a process that has
                        // exited since the list was taken; that process is skipped.
                        if (process.ProcessName.StartsWith("virtualdj", StringComparison.OrdinalIgnoreCase))
                            return true;
                    } catch (InvalidOperationException) {
                    }
                }
            return false;
        }

        // Where VirtualDJ keeps its database: the folder named in the registry, then the two
        // usual places, then a VirtualDJ folder at the root of every ready hard drive.
        // `onlyThese` is used instead when given.
        public static List<string> Candidates(IEnumerable<string> onlyThese) {
            // Folder order sets result order, and a path found again later is dropped, so the
            // registry folder keeps first place.
            List<string> folders = new List<string>();
            if (onlyThese != null) {
                folders.AddRange(onlyThese);
            } else {
                try {
                    using (RegistryKey key = Registry.CurrentUser.OpenSubKey(@"Software\VirtualDJ")) {
                        string homeFolder = key == null ? null : key.GetValue("HomeFolder") as string;
                        if (!string.IsNullOrEmpty(homeFolder)) folders.Add(homeFolder);
                    }
                } catch (Exception) {
                }
                folders.Add(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "VirtualDJ"));
                folders.Add(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Personal), "VirtualDJ"));
                // Drives that are not ready, or are neither fixed nor removable, are skipped; an
                // IOException skips just that drive.
                foreach (DriveInfo drive in DriveInfo.GetDrives())
                    try {
                        if (drive.IsReady && (drive.DriveType == DriveType.Fixed || drive.DriveType == DriveType.Removable))
                            folders.Add(Path.Combine(drive.RootDirectory.FullName, "VirtualDJ"));
                    } catch (IOException) {
                    }
            }
            List<string> files = new List<string>();
            HashSet<string> seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (string folder in folders) {
                string whole;
                try { whole = Path.GetFullPath(Path.Combine(folder, Database)); }
                catch (Exception) { continue; }
                if (seen.Add(whole) && File.Exists(whole)) files.Add(whole);
            }
            return files;
        }

        /// <summary>
        /// Gives one Target per change, in change order, comparing size first so only files whose
        /// length fits get hashed. A file in the before state is taken at once and ends the search;
        /// an after-state file is recorded but the search goes on, so a later before-state file
        /// overrides it, and among several after-state files the last wins. With no match the
        /// Target stays NotFound with a null Path.
        /// </summary>
        public static List<Target> Locate(ChangeFile cf, List<string> candidates) {
            // Hashes are cached per path across all changes, so each candidate is read at most
            // once.
            Dictionary<string, string> sha = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            Func<string, string> hash = delegate(string path) {
                string value;
                if (!sha.TryGetValue(path, out value)) {
                    value = Sha256File(path);
                    sha[path] = value;
                }
                return value;
            };
            List<Target> targets = new List<Target>();
            foreach (Change change in cf.Items) {
                Target target = new Target { Change = change, State = Where.NotFound };
                foreach (string file in candidates) {
                    long size;
                    try { size = new FileInfo(file).Length; } catch (IOException) { continue; }
                    try {
                        if (size == change.SizeBefore && hash(file) == change.ShaBefore) {
                            target.State = Where.Ready;
                            target.Path = file;
                            break;
                        }
                        if (size == change.SizeAfter && hash(file) == change.ShaAfter) {
                            target.State = Where.AlreadyDone;
                            target.Path = file;
                        }
                    } catch (IOException) {
                    } catch (UnauthorizedAccessException) {
                    }
                }
                targets.Add(target);
            }
            return targets;
        }

        /// <summary>
        /// Starts from the second-resolution time and then tries -2, -3 and so on until no file of
        /// that name exists. The yyyyMMdd-HHmmss form makes name order follow time order for
        /// backups made in different seconds, which Backups sorts by.
        /// </summary>
        private static string BackupName(string folder, DateTime now) {
            string start = BackupStart + now.ToString("yyyyMMdd-HHmmss");
            string name = start + BackupEnd;
            for (int i = 2; File.Exists(Path.Combine(folder, name)); i++) name = start + "-" + i + BackupEnd;
            return name;
        }

        /// <summary>
        /// Returns the backup's name. Steps run in order: refuse unless the target is Ready and
        /// VirtualDJ is closed, build the new bytes, confirm the database still has the before
        /// hash, copy and verify the backup, write and verify a temporary file, check the database
        /// and VirtualDJ again, then swap the file in.
        /// </summary>
        public static string Apply(ChangeFile cf, Target target) {
            if (target.State != Where.Ready) throw new InvalidOperationException("That database is not ready to be written.");
            if (VirtualDjRunning()) throw new InvalidOperationException("VirtualDJ is open. Close it first: it would write its own copy of the database back when it closes.");
            Change change = target.Change;
            byte[] after = cf.NewBytes(change);
            string folder = Path.GetDirectoryName(target.Path);
            if (Sha256File(target.Path) != change.ShaBefore) throw new InvalidOperationException("VirtualDJ's database has changed since Playproof read it. Nothing was written. Load the database in Playproof again and make the change file again.");
            string backupName = BackupName(folder, DateTime.Now);
            string backupPath = Path.Combine(folder, backupName);
            File.Copy(target.Path, backupPath, false);
            if (Sha256File(backupPath) != change.ShaBefore) {
                try { File.Delete(backupPath); } catch (IOException) { }
                throw new IOException("The backup did not read back the same as the database. Nothing was written.");
            }
            string temp = Path.Combine(folder, Database + ".playproof-new");
            try {
                using (FileStream stream = new FileStream(temp, FileMode.Create, FileAccess.Write, FileShare.None)) {
                    stream.Write(after, 0, after.Length);
                    // Flush(true) pushes the bytes through to the disk before the file is hashed
                    // back and swapped in.
                    stream.Flush(true);
                }
                if (Sha256File(temp) != change.ShaAfter) throw new IOException("The new database did not read back as written. Nothing was changed; the backup " + backupName + " is beside the database.");
                // Repeated just before the swap because the database or VirtualDJ may have changed
                // while the backup and temporary file were written.
                if (Sha256File(target.Path) != change.ShaBefore) throw new InvalidOperationException("VirtualDJ's database changed while the backup was made. Nothing was written; the backup " + backupName + " is beside it.");
                if (VirtualDjRunning()) throw new InvalidOperationException("VirtualDJ was opened. Nothing was written; close it and try again.");
                File.Replace(temp, target.Path, null, true);
            } catch {
                try { if (File.Exists(temp)) File.Delete(temp); } catch (IOException) { }
                throw;
            }
            // If the swapped-in file hashes wrong, the backup is copied over it and hashed again
            // so the message can say whether the old database is back.
            if (Sha256File(target.Path) != change.ShaAfter) {
                File.Copy(backupPath, target.Path, true);
                bool restored = Sha256File(target.Path) == change.ShaBefore;
                throw new IOException(restored
                    ? "The database did not read back as written, so the old one was put back. Nothing has changed."
                    : "The database did not read back as written, and putting the old one back failed too. Rename " + backupName + " to database.xml in " + folder + " before you start VirtualDJ.");
            }
            return backupName;
        }

        // Playproof's own backups, newest first.
        public static List<FileInfo> Backups(string folder) {
            List<FileInfo> backups = new List<FileInfo>();
            if (!Directory.Exists(folder)) return backups;
            foreach (string name in Directory.GetFiles(folder, BackupStart + "*" + BackupEnd))
                backups.Add(new FileInfo(name));
            // Descending ordinal name order puts later timestamps first.
            backups.Sort(delegate(FileInfo a, FileInfo b) { return string.Compare(b.Name, a.Name, StringComparison.OrdinalIgnoreCase); });
            return backups;
        }

        /// <summary>
        /// Puts a Playproof backup back as the database and returns the name of the backup taken of
        /// the database it replaces. An empty result means either the database already matched the
        /// backup and nothing was written, or there was no database to back up.
        /// </summary>
        public static string Restore(string folder, string backupName) {
            if (VirtualDjRunning()) throw new InvalidOperationException("VirtualDJ is open. Close it first.");
            // Requiring the backup prefix and suffix and no path separators keeps the name from
            // pointing outside folder through a separator.
            if (!backupName.StartsWith(BackupStart, StringComparison.OrdinalIgnoreCase) ||
                !backupName.EndsWith(BackupEnd, StringComparison.OrdinalIgnoreCase) ||
                backupName.IndexOfAny(new[] { '\\', '/' }) >= 0) throw new InvalidOperationException("That is not one of Playproof's backups.");
            string backupPath = Path.Combine(folder, backupName);
            string databasePath = Path.Combine(folder, Database);
            byte[] bytes = File.ReadAllBytes(backupPath);
            // Only the first 600 bytes, or the whole file if shorter, are searched for the
            // database's root element name.
            string head = System.Text.Encoding.UTF8.GetString(bytes, 0, Math.Min(600, bytes.Length));
            if (head.IndexOf("<VirtualDJ_Database", StringComparison.Ordinal) < 0) throw new InvalidDataException("That backup is not a VirtualDJ database.");
            string backupSha = Sha256(bytes);
            string current = "";
            if (File.Exists(databasePath)) {
                string currentSha = Sha256File(databasePath);
                if (currentSha == backupSha) return "";
                // The current database is backed up and verified before being overwritten, so the
                // restore can itself be undone.
                current = BackupName(folder, DateTime.Now);
                File.Copy(databasePath, Path.Combine(folder, current), false);
                if (Sha256File(Path.Combine(folder, current)) != currentSha) throw new IOException("The database as it is now could not be backed up. Nothing was changed.");
            }
            string temp = Path.Combine(folder, Database + ".playproof-new");
            File.WriteAllBytes(temp, bytes);
            if (Sha256File(temp) != backupSha) { File.Delete(temp); throw new IOException("The backup could not be copied. Nothing was changed."); }
            // File.Replace needs an existing destination, so a missing database is created by
            // moving the temporary file instead.
            if (File.Exists(databasePath)) File.Replace(temp, databasePath, null, true);
            else File.Move(temp, databasePath);
            if (Sha256File(databasePath) != backupSha) throw new IOException("The database did not read back as the backup. Check " + folder + " before you start VirtualDJ.");
            return current;
        }
    }
}

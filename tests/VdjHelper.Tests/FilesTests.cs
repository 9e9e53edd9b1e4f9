/*
 * Tests how Files matches VirtualDJ databases against a change file, applies a change with a
 * backup, lists backups and restores one, each test working in its own temporary folder. A test
 * writes database bytes into the folder, builds a change file from before-and-after pairs through
 * Changes, runs Locate, Apply, Backups or Restore, and checks states, paths and file contents. The
 * constructor sets Files.TestAssumeClosed before any call, and Dispose deletes the folder with
 * everything in it.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using Xunit;

namespace Playproof.VdjHelper {
    public class FilesTests : IDisposable {
        /// <summary>
        /// xUnit makes a new instance for each test, so the Guid gives every test a separate
        /// folder.
        /// </summary>
        private readonly string folder = Path.Combine(Path.GetTempPath(), "vdjhelper-" + Guid.NewGuid().ToString("N"));
        private readonly string database;
        private readonly byte[] old = Db("old");
        private readonly byte[] now = Db("new");
        private readonly byte[] other = Db("other");

        public FilesTests() {
            Files.TestAssumeClosed = true;
            Directory.CreateDirectory(folder);
            database = Path.Combine(folder, Files.Database);
        }

        public void Dispose() {
            Directory.Delete(folder, true);
        }

        private static byte[] Db(string text) {
            return Encoding.UTF8.GetBytes("<VirtualDJ_Database Version=\"8\"><Song FilePath=\"" + text + "\" /></VirtualDJ_Database>");
        }

        // Pairs of databases, before and after, as a change file that ChangeFile.Load reads.
        private ChangeFile Changes(params byte[][] pairs) {
            StringBuilder xml = new StringBuilder("<Changes>");
            // Arguments are read two at a time, before then after, so callers pass an even count:
            // Changes(old, now, other, old) gives two Change elements.
            for (int i = 0; i < pairs.Length; i += 2)
                xml.AppendFormat("<Change SizeBefore=\"{0}\" ShaBefore=\"{1}\" SizeAfter=\"{2}\" ShaAfter=\"{3}\">{4}</Change>",
                    pairs[i].Length, Files.Sha256(pairs[i]), pairs[i + 1].Length, Files.Sha256(pairs[i + 1]), Convert.ToBase64String(pairs[i + 1]));
            string path = Path.Combine(folder, "change.xml");
            File.WriteAllText(path, xml.Append("</Changes>").ToString());
            return ChangeFile.Load(path);
        }

        private List<Target> Locate(ChangeFile cf) {
            return Files.Locate(cf, Files.Candidates(new[] { folder }));
        }

        [Fact]
        public void LocateTellsReadyAlreadyDoneAndNotFound() {
            File.WriteAllBytes(database, old);
            // With the database holding old: old to now matches the before state, so Ready; other
            // to old matches the after state, so AlreadyDone; other to now matches neither, so
            // NotFound with a null path.
            List<Target> targets = Locate(Changes(old, now, other, old, other, now));
            Assert.Equal(new[] { Where.Ready, Where.AlreadyDone, Where.NotFound }, targets.ConvertAll(delegate(Target t) { return t.State; }).ToArray());
            Assert.Equal(new[] { database, database, null }, targets.ConvertAll(delegate(Target t) { return t.Path; }));
        }

        [Fact]
        public void ApplyWritesTheNewDatabaseAndBacksUpTheOld() {
            File.WriteAllBytes(database, old);
            ChangeFile cf = Changes(old, now);
            string backup = Files.Apply(cf, Locate(cf)[0]);
            Assert.Equal(now, File.ReadAllBytes(database));
            Assert.Equal(old, File.ReadAllBytes(Path.Combine(folder, backup)));
            // The database now holds the after state, so applying the same change again must
            // throw.
            Assert.Throws<InvalidOperationException>(delegate { Files.Apply(cf, Locate(cf)[0]); });
        }

        [Fact]
        public void ApplyRefusesADatabaseChangedSinceItWasLocated() {
            File.WriteAllBytes(database, old);
            ChangeFile cf = Changes(old, now);
            Target target = Locate(cf)[0];
            // Changing the file between Locate and Apply must make Apply throw, leave the new
            // bytes as they are and write no backup.
            File.WriteAllBytes(database, Db("odd"));
            Assert.Throws<InvalidOperationException>(delegate { Files.Apply(cf, target); });
            Assert.Equal(Db("odd"), File.ReadAllBytes(database));
            Assert.Empty(Files.Backups(folder));
        }

        [Fact]
        public void BackupsListsOnlyPlayproofsNewestFirst() {
            // Only the two playproof timestamped .bak names count; the plain .bak, the
            // playproof-new file and the database itself are left out, and the later stamp comes
            // first.
            foreach (string name in new[] { "database.xml.playproof-20260101-000000.bak", "database.xml.playproof-20260102-000000.bak", "database.xml.bak", "database.xml.playproof-new", Files.Database })
                File.WriteAllBytes(Path.Combine(folder, name), old);
            Assert.Equal(new[] { "database.xml.playproof-20260102-000000.bak", "database.xml.playproof-20260101-000000.bak" },
                Files.Backups(folder).ConvertAll(delegate(FileInfo f) { return f.Name; }));
        }

        [Fact]
        public void RestorePutsTheBackupBackAndKeepsTheDatabaseAsItWas() {
            const string backup = "database.xml.playproof-20260101-000000.bak";
            File.WriteAllBytes(database, now);
            File.WriteAllBytes(Path.Combine(folder, backup), old);
            // Restore returns the name of the file that keeps the replaced database, which the
            // next assertion reads back.
            string kept = Files.Restore(folder, backup);
            Assert.Equal(old, File.ReadAllBytes(database));
            Assert.Equal(now, File.ReadAllBytes(Path.Combine(folder, kept)));
            Assert.Equal("", Files.Restore(folder, backup));
        }

        [Fact]
        public void RestoreRefusesWhatIsNotAPlayproofBackupOfADatabase() {
            File.WriteAllBytes(database, now);
            File.WriteAllBytes(Path.Combine(folder, "database.xml.playproof-20260101-000000.bak"), Encoding.UTF8.GetBytes("not a database"));
            // A name that is not a Playproof backup throws InvalidOperationException, while a
            // backup that is not a database throws InvalidDataException; neither touches the
            // database or the backup list.
            Assert.Throws<InvalidOperationException>(delegate { Files.Restore(folder, "change.xml"); });
            Assert.Throws<InvalidDataException>(delegate { Files.Restore(folder, "database.xml.playproof-20260101-000000.bak"); });
            Assert.Equal(now, File.ReadAllBytes(database));
            Assert.Single(Files.Backups(folder));
        }
    }
}

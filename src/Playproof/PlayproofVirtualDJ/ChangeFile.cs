using System;
using System.Collections.Generic;
using System.Xml.Linq;

namespace Playproof.VdjHelper {
    // One VirtualDJ database before and after Playproof's change: sizes in bytes, SHA-256 as Files.Sha256 writes it.
    internal class Change {
        public long SizeBefore;
        public long SizeAfter;
        public string ShaBefore;
        public string ShaAfter;
    }

    // Playproof's change file: <Changes><Change SizeBefore ShaBefore SizeAfter ShaAfter>base64 of the new database</Change></Changes>
    internal class ChangeFile {
        public List<Change> Items = new List<Change>();
        /// <summary>
        /// Keyed by reference, as Change does not override Equals, so only objects from Items are
        /// found, duplicates included.
        /// </summary>
        private readonly Dictionary<Change, string> newText = new Dictionary<Change, string>();

        public static ChangeFile Load(string path) {
            ChangeFile cf = new ChangeFile();
            foreach (XElement element in XDocument.Load(path).Root.Elements("Change")) {
                // A missing size attribute throws on the cast to long; a missing SHA attribute
                // leaves null.
                Change change = new Change {
                    SizeBefore = (long)element.Attribute("SizeBefore"),
                    ShaBefore = (string)element.Attribute("ShaBefore"),
                    SizeAfter = (long)element.Attribute("SizeAfter"),
                    ShaAfter = (string)element.Attribute("ShaAfter")
                };
                cf.Items.Add(change);
                cf.newText[change] = element.Value;
            }
            return cf;
        }

        public byte[] NewBytes(Change change) {
            // Decoded on each call; text that is not base64 throws FormatException.
            return Convert.FromBase64String(newText[change]);
        }
    }
}

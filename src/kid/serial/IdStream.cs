using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Text;

namespace kid.serial {
    /// <summary>
    /// Named blobs kept in one file. The file is a deflate stream of: a stream id, the count, then
    /// for each blob its id, its length and its bytes. Thread-safe.
    /// </summary>
    public class IdStream {
        private const UInt32 streamId = 0x1D5DA7A0;
        private object cs = new object();
        private string path;
        private Dictionary<string, byte[]> blobs = new Dictionary<string, byte[]>();

        public IdStream(string path) {
            this.path = path;
        }

        /// <summary>
        /// A fresh stream over a copy of the blob, at position 0, or null when id is absent.
        /// </summary>
        public MemoryStream Get(string id) {
            lock (cs) {
                byte[] data;
                if (!blobs.TryGetValue(id, out data)) { return null; }
                return new MemoryStream((byte[])data.Clone());
            }
        }

        /// <summary>
        /// Keeps a copy of the whole stream, whatever its Position; the stream itself is not kept.
        /// </summary>
        public void Set(string id, MemoryStream stream) {
            byte[] data = stream.ToArray();
            lock (cs) {
                blobs[id] = data;
            }
        }

        /// <summary>
        /// Replaces every blob with those of the file; null means the file named at construction.
        /// Throws when the file is missing or damaged, and then nothing is replaced.
        /// </summary>
        public void Load(string file) {
            var loaded = new Dictionary<string, byte[]>();
            using (var fs = new FileStream(file ?? path, FileMode.Open, FileAccess.Read))
            using (var ds = new DeflateStream(fs, CompressionMode.Decompress))
            using (var r = new BinaryReader(ds, Encoding.UTF8)) {
                if (r.ReadUInt32() != streamId) { throw new InvalidDataException(); }
                int count = r.ReadInt32();
                for (int i = 0; i < count; i++) {
                    string id = r.ReadString();
                    int length = r.ReadInt32();
                    byte[] data = r.ReadBytes(length);
                    if (data.Length != length) { throw new EndOfStreamException(); }
                    loaded[id] = data;
                }
            }
            lock (cs) {
                blobs = loaded;
            }
        }

        /// <summary>
        /// Writes every blob, compressed; null means the file named at construction.
        /// </summary>
        public void SaveCompression(string file) {
            lock (cs) {
                using (var fs = new FileStream(file ?? path, FileMode.Create, FileAccess.Write))
                using (var ds = new DeflateStream(fs, CompressionMode.Compress))
                using (var w = new BinaryWriter(ds, Encoding.UTF8)) {
                    w.Write(streamId);
                    w.Write(blobs.Count);
                    foreach (var pair in blobs) {
                        w.Write(pair.Key);
                        w.Write(pair.Value.Length);
                        w.Write(pair.Value);
                    }
                }
            }
        }
    }
}

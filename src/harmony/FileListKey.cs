/*
 * Pairs a folder id with a file name as a value key for hashed collections, where two keys match
 * only when both fields are equal.
 */
using System;

namespace harmony
{
    public struct FileListKey : IEquatable<FileListKey>
    {
        public uint folder_id;
        public string filename;

        public FileListKey(uint id, string name)
        {
            folder_id = id;
            filename = name;
        }

        public FileListKey(FileListKey key)
        {
            folder_id = key.folder_id;
            filename = key.filename;
        }

        public override int GetHashCode()
        {
            // A null name hashes to the folder id alone, matching Equals, which treats two null
            // names with the same id as equal.
            if (filename == null)
                return (int)folder_id;
            return (int)folder_id ^ filename.GetHashCode();
        }

        public override bool Equals (object obj)
        {
            return (obj is FileListKey) && Equals((FileListKey)obj);
        }

        public bool Equals (FileListKey p)
        {
            if (filename == null)
                return (folder_id == p.folder_id) && (p.filename == null);
            // string.Equals is ordinal and case-sensitive, and returns false when the other name
            // is null.
            return (folder_id == p.folder_id) && filename.Equals(p.filename);
        }
    }
}

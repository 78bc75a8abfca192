/*
 * xUnit tests for the kid library. They cover the C4 string tables loaded from embedded resources,
 * the text helpers, base64url through Trans64, the Adler-32 checksum and the IdStream file store.
 * They also test SmallData round trips through a stream, tool.Sort on an observable collection,
 * and TaskCore's stop and pause flags. The C4 tests also check the program's resources themselves:
 * both languages must carry the same keys with the same placeholders. The file-based tests write
 * to a unique temporary path and delete it in finally, even when an assertion fails.
 */
using System;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using System.Xml.Linq;
using kid;
using kid.crypto;
using kid.serial;
using kid.text;
using Xunit;

namespace harmony.Tests
{
    /// <summary>
    /// The tables are resources embedded in the assembly that holds C4.
    /// </summary>
    public class C4Tests
    {
        /// <summary>
        /// Loaded as App.Application_Startup loads them.
        /// </summary>
        private static C4 LoadProgramTables()
        {
            var c4 = new C4();
            // With overwrite 0 the first load of a key wins, so a later file cannot replace a text
            // already loaded for ja.
            c4.LoadAssembly("ja", "Resources.license.xml", 0);
            c4.LoadAssembly("ja", "Resources.strings-ja.xml", 0);
            c4.LoadAssembly("ja", "Resources.core-ja.xml", 0);
            c4.LoadAssembly("en", "Resources.strings-en.xml", 0);
            c4.LoadAssembly("en", "Resources.core-en.xml", 0);
            // With ja as the default, any key missing from en falls back to its ja text.
            c4.SetDefaultCulture("ja");
            return c4;
        }

        [Fact]
        public void CultureSwitchChangesTheTextAndFallsBackToTheDefaultCulture()
        {
            var c4 = LoadProgramTables();
            // One key gives a different text per culture, chosen by SetCulture.
            c4.SetCulture("ja");
            string ja = c4.Get("dialogos.exit");
            c4.SetCulture("en");
            string en = c4.Get("dialogos.exit");
            Assert.False(string.IsNullOrEmpty(ja));
            Assert.False(string.IsNullOrEmpty(en));
            Assert.NotEqual(ja, en);

            // license.* exist only in the default culture's table.
            Assert.Contains("NLog", c4.Get("license.nlog"));
            // GetCulture reports the current culture "en", not the default, because one is set.
            string culture;
            c4.GetCulture(out culture);
            Assert.Equal("en", culture);
        }

        [Fact]
        public void UnknownKeyIsNullForGetButNeverForTheIndexer()
        {
            var c4 = LoadProgramTables();
            // Get gives null for an unknown key, while the indexer gives the key itself.
            Assert.Null(c4.Get("no.such.key"));
            Assert.Equal("no.such.key", c4["no.such.key"]);
        }

        [Fact]
        public void BothLanguagesHoldTheSameKeysWithTheSamePlaceholders()
        {
            // For each table pair, both languages must hold the same keys, and each key must use
            // the same placeholders.
            foreach (var table in new[] { "strings", "core" })
            {
                var ja = ReadTable("Resources." + table + "-ja.xml");
                var en = ReadTable("Resources." + table + "-en.xml");
                Assert.Equal(ja.Keys.OrderBy(x => x), en.Keys.OrderBy(x => x));
                foreach (var key in ja.Keys)
                {
                    // The key is the assertion's message, so a failure names the entry.
                    Assert.True(Placeholders(ja[key]) == Placeholders(en[key]), key);
                }
            }
        }

        private static System.Collections.Generic.Dictionary<string, string> ReadTable(string name)
        {
            using (var stream = typeof(C4).Assembly.GetManifestResourceStream(name))
            {
                // ToDictionary throws on a repeated key, so a resource with duplicate keys fails
                // here.
                return XElement.Load(stream).Elements("item").ToDictionary(x => (string)x.Attribute("key"), x => x.Value);
            }
        }

        private static string Placeholders(string text)
        {
            // The placeholders are sorted before joining, so "{1} of {0}" gives "{0},{1}" and a
            // translation may reorder them.
            return string.Join(",", System.Text.RegularExpressions.Regex.Matches(text, @"\{\d+\}").Cast<System.Text.RegularExpressions.Match>().Select(m => m.Value).OrderBy(x => x));
        }
    }

    public class TextToolTests
    {
        [Fact]
        public void HexRoundTripAndBadHex()
        {
            var data = new byte[] { 0x00, 0x0f, 0xa0, 0xff };
            // Output is in lower case.
            Assert.Equal("000fa0ff", tool.ByteToHex(data));
            // Input in upper case is accepted.
            Assert.Equal(data, tool.HexToByte("000FA0FF"));
            // An odd length throws.
            Assert.ThrowsAny<Exception>(() => tool.HexToByte("abc"));
            // A non-hex digit throws.
            Assert.ThrowsAny<Exception>(() => tool.HexToByte("zz"));
        }

        [Fact]
        public void FolderPathsLoseQuotesSpacesAndTrailingBackslashes()
        {
            // Trim(' ', '"') turns ` "C:\data\" ` into `C:\data\`, then TrimEnd removes the
            // backslash, giving `C:\data`.
            Assert.Equal(@"C:\data", tool.TrimDoubleQuotesAndSpaceAndBackslash(" \"C:\\data\\\" "));
            // A drive root loses its backslash as well, so "C:\" becomes "C:".
            Assert.Equal(@"C:", tool.TrimDoubleQuotesAndSpaceAndBackslash(@"C:\"));
            // Only trailing backslashes go; the leading pair of a UNC path stays.
            Assert.Equal(@"\\server\share", tool.TrimDoubleQuotesAndSpaceAndBackslash(@"\\server\share\"));
            Assert.Null(tool.TrimDoubleQuotesAndSpaceAndBackslash(null));
        }

        [Fact]
        public void LicenceNamesAreTrimmedAndKanaFolded()
        {
            // The ideographic space U+3000 is trimmed like an ordinary space.
            Assert.Equal("山田", tool.TrimWhiteSpace("\u3000山田 "));
            // ｶ and ﾞ join into one ガ, and the ASCII part is unchanged.
            Assert.Equal("ガキ Taro", Kana.FormatKana("ｶﾞｷ Taro"));
        }

        [Fact]
        public void Trans64RoundTripAndTheProgramsPublicKey()
        {
            // All 256 byte values; 256 mod 3 is 1, so plain Base64 would end in "==", which must
            // be dropped.
            var data = Enumerable.Range(0, 256).Select(x => (byte)x).ToArray();
            string text = Trans64.ByteToString(data);
            Assert.DoesNotContain("=", text);
            Assert.DoesNotContain("+", text);
            Assert.DoesNotContain("/", text);
            Assert.Equal(data, Trans64.StringToByte(text));

            // The maker's public key in HarmonyLicense: an ECC public blob for P-256.
            byte[] key = Trans64.StringToByte("RUNTMSAAAABkLbLkCNLfah5KvKV6iT9Xptwusiv4PC51CsLxxB2B4rg_J1xKgt2wmLXSm8_pWfBGJOAZ-4wvpo8bYLNgXKit");
            // 72 bytes: an 8-byte header, then the two 32-byte P-256 coordinates.
            Assert.Equal(72, key.Length);
            // The first four bytes are the blob's magic, in ASCII.
            Assert.Equal("ECS1", Encoding.ASCII.GetString(key, 0, 4));

            // A length of 1 mod 4 cannot come from any byte count.
            Assert.ThrowsAny<FormatException>(() => Trans64.StringToByte("a"));
            // '+' and '/' are refused, although standard Base64 allows them.
            Assert.ThrowsAny<FormatException>(() => Trans64.StringToByte("ab+/"));
        }
    }

    public class Adler32Tests
    {
        [Fact]
        public void KnownValueFromAStreamAndFromPartOfAnArray()
        {
            var adler = new Adler32();
            // The stream overload hashes the whole stream.
            byte[] hash = adler.ComputeHash(new MemoryStream(Encoding.ASCII.GetBytes("Wikipedia")));
            Assert.Equal(new byte[] { 0x11, 0xE6, 0x03, 0x98 }, hash);
            // The same instance starts afresh, and an offset skips the bytes before it.
            byte[] padded = Encoding.ASCII.GetBytes("xxxxWikipedia");
            // The same instance is reused, since HashFinal resets the sums. Offset 4 and count 9
            // skip "xxxx", so the hash must match.
            Assert.Equal(hash, adler.ComputeHash(padded, 4, padded.Length - 4));
        }
    }

    public class IdStreamTests
    {
        [Fact]
        public void BlobsSurviveTheFileAndAbsentIdsGiveNull()
        {
            // A unique temporary path, so parallel runs never share a file.
            string path = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N") + ".data");
            try
            {
                // As HarmonySaver does: an item's SmallData goes into the stream under its name.
                var small = new SmallData(256);
                small.Set("Task 1\tconfirmation", true);
                // SmallData is given a numeric id with a long value as well as a string id.
                small.Set(3734832641u, 123456789L);
                var store = new IdStream(path);
                using (var ms = new MemoryStream())
                {
                    small.Save(ms);
                    // Set copies the bytes, so disposing ms afterwards loses nothing.
                    store.Set("harmony one", ms);
                }
                using (var ms = new MemoryStream())
                {
                    // Callers hand over streams positioned at their end.
                    ms.Write(new byte[] { 1, 2, 3 }, 0, 3);
                    store.Set("settings", ms);
                    // This byte comes after Set copied the stream, so it is not stored; the store
                    // keeps 1, 2, 3.
                    ms.WriteByte(4);
                }
                // Null selects the path given to the constructor.
                store.SaveCompression(null);

                var loaded = new IdStream(path);
                // A second instance reads the same file, so the data must come from disk.
                loaded.Load(null);
                Assert.Null(loaded.Get("missing"));
                Assert.Equal(new byte[] { 1, 2, 3 }, loaded.Get("settings").ToArray());

                var back = new SmallData(256);
                // Get's stream starts at position 0, so it goes to SmallData.Load without
                // rewinding.
                back.Load(loaded.Get("harmony one"));
                bool flag;
                long date;
                Assert.True(back.Get("Task 1\tconfirmation", out flag) && flag);
                Assert.True(back.Get(3734832641u, out date) && date == 123456789L);

                // Each Get is a fresh stream at position 0.
                var first = loaded.Get("settings");
                first.ReadByte();
                // Reading from one returned stream does not move a later one.
                Assert.Equal(0, loaded.Get("settings").Position);
            }
            finally
            {
                File.Delete(path);
            }
        }

        [Fact]
        public void LoadOfAMissingOrDamagedFileThrows()
        {
            string path = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N") + ".data");
            // A file that does not exist throws from Load.
            Assert.ThrowsAny<Exception>(() => new IdStream(path).Load(null));
            try
            {
                // Text that is not a store throws either in decompression or at the stream id
                // check.
                File.WriteAllText(path, "not a store");
                Assert.ThrowsAny<Exception>(() => new IdStream(path).Load(null));
            }
            finally
            {
                File.Delete(path);
            }
        }
    }

    public class SmallDataTests
    {
        [Fact]
        public void AnEmptyListSavesAndLoadsWithoutLosingLaterEntries()
        {
            // As the engine stores them after a run with no destination: an empty folder list,
            // then the harmony's place in the list.
            var small = new SmallData(256);
            // The numeric id holds an empty list, followed by a string-keyed int.
            small.Set(3302581699u, new System.Collections.Generic.List<string>());
            small.Set("h1", 2);
            var back = new SmallData(256);
            using (var ms = new MemoryStream())
            {
                small.Save(ms);
                // Load is given the stream straight after Save, without rewinding.
                back.Load(ms);
            }
            System.Collections.Generic.List<string> folders;
            int index;
            // This passes whether the empty list loads as empty or is not stored at all.
            Assert.False(back.Get(3302581699u, out folders) && folders.Count != 0);
            // The entry written after the empty list must come back intact.
            Assert.True(back.Get("h1", out index) && index == 2);
        }

        [Fact]
        public void SavingOverLongerDataLeavesNoOldTail()
        {
            var longer = new SmallData(256);
            longer.Set("h1", 1);
            longer.Set("h2", 2);
            var shorter = new SmallData(256);
            shorter.Set("h1", 5);
            var back = new SmallData(256);
            using (var ms = new MemoryStream())
            {
                longer.Save(ms);
                // The second Save goes into the same stream. Only its single entry may load back,
                // so h2 from the longer save must be gone.
                shorter.Save(ms);
                back.Load(ms);
            }
            int index;
            Assert.True(back.Get("h1", out index) && index == 5);
            Assert.False(back.Get("h2", out index));
        }
    }

    public class SortTests
    {
        [Fact]
        public void EqualItemsStaySortedInPlace()
        {
            var items = new System.Collections.ObjectModel.ObservableCollection<int> { 3, 1, 2, 1, 3, 2 };
            // The comparer a - b sorts ascending. The collection itself is reordered, with equal
            // values side by side.
            tool.Sort(items, (a, b) => a - b);
            Assert.Equal(new[] { 1, 1, 2, 2, 3, 3 }, items);
        }
    }

    public class TaskCoreTests
    {
        [Fact]
        public void StopAndTerminateAbortAndInitializeClears()
        {
            var core = new TaskCore();
            // A fresh TaskCore does not abort.
            Assert.False(core.Abort);
            core.Stop = true;
            Assert.True(core.Abort);
            core.Stop = false;
            // Terminate alone also aborts.
            core.Terminate = true;
            Assert.True(core.Abort);
            // Initialize clears all three flags.
            core.Initialize();
            Assert.False(core.Abort);
        }

        [Fact]
        public async Task PausedCheckStopReturnsOnceContinuedOrStopped()
        {
            var core = new TaskCore();
            core.Pause = true;
            // CheckStop runs on another thread, polling every 100 ms while paused.
            var wait = Task.Run(() => core.CheckStop());
            // After 300 ms it is still waiting.
            Assert.NotSame(wait, await Task.WhenAny(wait, Task.Delay(300)));
            core.Pause = false;
            // Clearing Pause lets it return within a polling interval; 5 s is a generous upper
            // bound.
            Assert.Same(wait, await Task.WhenAny(wait, Task.Delay(5000)));

            core.Pause = true;
            wait = Task.Run(() => core.CheckStop());
            Assert.NotSame(wait, await Task.WhenAny(wait, Task.Delay(300)));
            // Stop releases it even though Pause is still true, because the loop also exits on
            // Abort.
            core.Stop = true;
            Assert.Same(wait, await Task.WhenAny(wait, Task.Delay(5000)));
        }
    }
}

/*
 * xUnit tests for the harmony engine's lists and parser. SetList keeps named sets in insertion
 * order and refuses repeats. ParseStateNode reads option, source and destination nodes into a
 * HarmonyState. FolderList and FileList key folders and files without regard to case. The
 * ConfirmationList tests follow the engine's question-and-answer cycle: Prepare and Request queue
 * one question per confirm item, Reply answers one item or a whole folder, kind or run, and
 * GetReply hands the answers back until it reports Requesting, Complete or Abort.
 */
using System.Collections.Generic;
using System.Linq;
using System.Xml.Linq;
using Xunit;

namespace harmony.Tests
{
    /// <summary>
    /// SetList is keyed by set name and enumerates in the order the names were added.
    /// </summary>
    public class SetListTests
    {
        [Fact]
        public void KeepsDocumentOrderAndRefusesARepeatedName()
        {
            var list = new SetList();
            var b = new XElement("set", new XAttribute("name", "b"));
            Assert.True(list.Add("b", b));
            Assert.True(list.Add("a", new XElement("set")));
            // A repeated name makes Add return false and leaves the first entry in place.
            Assert.False(list.Add("b", new XElement("set")));
            // The order is b then a, the insertion order, not alphabetical order.
            Assert.Equal(new[] { "b", "a" }, list.Select(x => x.Key));

            SetItem item;
            Assert.True(list.TryGetValue("b", out item));
            // The element passed to Add is kept by reference.
            Assert.Same(b, item.Element);
            // A new item starts with the result None.
            Assert.Equal(HarmonyCoreResult.None, item.Result);

            // InvalidateAll sets InvalidFlag on every item, and Clear then empties the list.
            list.InvalidateAll();
            Assert.All(list, x => Assert.True(x.Value.InvalidFlag));
            list.Clear();
            Assert.False(list.TryGetValue("b", out item));
        }
    }

    public class ParseStateNodeTests
    {
        /// <summary>
        /// The helper asserts that ParseStateNode claims the node as state, then returns its error
        /// key, which is null when the node was accepted.
        /// </summary>
        private static string Parse(string xml, HarmonyState state)
        {
            string error;
            Assert.True(new HarmonyCore().ParseStateNode(null, XElement.Parse(xml), state, out error));
            return error;
        }

        [Fact]
        public void OptionsTakeTrueAndFalse()
        {
            var state = new HarmonyState();
            // Values are matched without regard to case or surrounding spaces, so "False" and "
            // true " are both accepted.
            Assert.Null(Parse("<option name=\"confirmdelete\">False</option>", state));
            Assert.Null(Parse("<option name=\"confirmoverwrite\"> true </option>", state));
            Assert.False(state.ConfirmDelete);
            Assert.True(state.ConfirmOverwrite);
            // "1" and "0" are accepted as well and overwrite the earlier values.
            Assert.Null(Parse("<option name=\"confirmdelete\">1</option>", state));
            Assert.Null(Parse("<option name=\"confirmoverwrite\">0</option>", state));
            Assert.True(state.ConfirmDelete);
            Assert.False(state.ConfirmOverwrite);
        }

        [Fact]
        public void BadOptionValueAndUnknownOptionNameAreErrors()
        {
            var state = new HarmonyState();
            // A bad value yields the value error and leaves ConfirmDelete at true.
            Assert.Equal("core.xml.invalidoption.value", Parse("<option name=\"confirmdelete\">maybe</option>", state));
            Assert.True(state.ConfirmDelete);
            // An unknown name and a missing name attribute both give the name error.
            Assert.Equal("core.xml.invalidoption.name", Parse("<option name=\"confirmall\">true</option>", state));
            Assert.Equal("core.xml.invalidoption.name", Parse("<option>true</option>", state));
        }

        [Fact]
        public void SourceAndDestinationAreTrimmedAndOtherNodesAreNotState()
        {
            var state = new HarmonyState();
            // White space around the folder is trimmed.
            Assert.Null(Parse("<source> C:\\src </source>", state));
            // The newline and spaces go, but the trailing backslash stays: "D:\dst\" is kept with
            // it.
            Assert.Null(Parse("<destination>\n D:\\dst\\\n</destination>", state));
            Assert.Equal("C:\\src", state.SourceFolder);
            Assert.Equal("D:\\dst\\", state.DestinationFolder);

            string error;
            // A node that is not state makes ParseStateNode return false with no error, so the
            // caller handles that node some other way.
            Assert.False(new HarmonyCore().ParseStateNode(null, XElement.Parse("<file>x</file>"), state, out error));
            Assert.Null(error);
        }
    }

    public class FileListTests
    {
        [Fact]
        public void FolderIdsAndFileKeysIgnoreCaseAndTheTrailingBackslash()
        {
            // Folder ids ignore case and a trailing backslash. GetFolder returns the first
            // spelling with a backslash appended.
            var folders = new FolderList();
            uint id = folders.GetId("C:\\Data");
            Assert.Equal(id, folders.GetId("c:\\data\\"));
            // "c:\data2" gets its own id; sharing a prefix with another folder does not make two
            // folders match.
            Assert.NotEqual(id, folders.GetId("c:\\data2"));
            Assert.Equal("C:\\Data\\", folders.GetFolder(id));

            var files = new FileList();
            // The arguments are the key, the parent item, the file name, the folder id, the set
            // name and the state.
            var item = files.CreateItem(files.GetKey(id, "Read Me.TXT"), null, "Read Me.TXT", id, "set", new HarmonyState());
            // The name part of the key ignores case as well.
            Assert.Same(item, files.GetItem(files.GetKey(id, "read me.txt")));
            // A null name keys the folder's own item, and none was created here.
            Assert.Null(files.GetItem(files.GetKey(id, null)));
            // GetDestName joins the item's folder path to its file name.
            Assert.Equal("C:\\Data\\Read Me.TXT", folders.GetDestName(item));
        }
    }

    /// <summary>
    /// xUnit makes a new instance for each test, so these fields start empty every time.
    /// </summary>
    public class ConfirmationListTests
    {
        private FolderList folders = new FolderList();
        private FileList files = new FileList();
        private FileListItem a, b, c, d, e;

        /// <summary>
        /// dst\ holds a.txt, b.txt (overwrite questions) and c.txt (delete question); dst\sub\ holds
        /// d.txt (overwrite) and e.txt (delete).
        /// </summary>
        private ConfirmationList Build()
        {
            var state = new HarmonyState();
            // The folder items, keyed with a null name, form the tree that folder-wide replies
            // follow: the sub item's parent is the root item.
            uint root = folders.GetId("D:\\dst\\");
            uint sub = folders.GetId("D:\\dst\\sub\\");
            var rootItem = files.CreateItem(files.GetKey(root, null), null, null, 0, "set", state);
            var subItem = files.CreateItem(files.GetKey(sub, null), rootItem, null, 0, "set", state);
            a = File(root, rootItem, "a.txt", FileListTask.CopyConfirm);
            b = File(root, rootItem, "b.txt", FileListTask.CopyConfirm);
            c = File(root, rootItem, "c.txt", FileListTask.DeleteConfirm);
            d = File(sub, subItem, "d.txt", FileListTask.CopyConfirm);
            e = File(sub, subItem, "e.txt", FileListTask.DeleteConfirm);
            var list = new ConfirmationList();
            // The first Request queues the five confirm items; the second finds nothing new and
            // returns false.
            list.Prepare(folders, files);
            Assert.True(list.Request(folders, files));
            Assert.False(list.Request(folders, files));
            Assert.Equal(5, list.NumberOfRequest);
            return list;
        }

        private FileListItem File(uint folder, FileListItem parent, string name, FileListTask task)
        {
            var item = files.CreateItem(files.GetKey(folder, name), parent, name, 0, "set", new HarmonyState());
            // CopyConfirm asks whether to overwrite; DeleteConfirm asks whether to delete.
            item.task = task;
            return item;
        }

        /// <summary>
        /// Drains the answers as HarmonyCore.processSet2_request does, up to the first state that
        /// is not Replyed.
        /// </summary>
        private static List<string> Replies(ConfirmationList list, out ConfirmationListState last)
        {
            var result = new List<string>();
            FileListKey key;
            ConfirmationListReply reply;
            // The loop stops at the first state that is not Replyed, and last keeps that state.
            while ((last = list.GetReply(out key, out reply)) == ConfirmationListState.Replyed)
            {
                // Entries read as the file name and the reply, for example "a.txt:Yes".
                result.Add(key.filename + ":" + reply);
            }
            return result;
        }

        [Fact]
        public void YesAndNoAnswerOneItemInAnswerOrder()
        {
            var list = Build();
            // Answers come back in the order they were given, c before a, not in list order.
            list.Reply(c.key, ConfirmationListReply.No);
            list.Reply(a.key, ConfirmationListReply.Yes);
            ConfirmationListState last;
            Assert.Equal(new[] { "c.txt:No", "a.txt:Yes" }, Replies(list, out last));
            // b, d and e are still open, so the list is Requesting.
            Assert.Equal(ConfirmationListState.Requesting, last);
            FileListItem next;
            // The next question is b.txt, since a has been answered.
            list.GetRequest(out next);
            Assert.Equal("b.txt", next.key.filename);
        }

        [Fact]
        public void FolderWideReplyReachesTheFolderAndItsSubfoldersForTheSameKindOnly()
        {
            var list = Build();
            // YesFolder on a.txt reaches b (same folder) and d (subfolder). It does not reach c or
            // e, which are delete questions.
            list.Reply(a.key, ConfirmationListReply.YesFolder);
            ConfirmationListState last;
            var replies = Replies(list, out last);
            // The order among answers spread by one reply is not fixed, so they are sorted before
            // the comparison.
            Assert.Equal(new[] { "a.txt:YesFolder", "b.txt:YesFolder", "d.txt:YesFolder" }, replies.OrderBy(x => x));
            Assert.Equal(ConfirmationListState.Requesting, last);
            // The two left are the delete questions, c and e.
            Assert.Equal(2, list.NumberOfRequest);
        }

        [Fact]
        public void AllWideReplyReachesOnlyTheSameKindAndThenAllIsComplete()
        {
            var list = Build();
            // NoAll on e.txt reaches c.txt in another folder, but only delete questions.
            list.Reply(e.key, ConfirmationListReply.NoAll);
            ConfirmationListState last;
            Assert.Equal(new[] { "c.txt:NoAll", "e.txt:NoAll" }, Replies(list, out last).OrderBy(x => x));
            Assert.Equal(ConfirmationListState.Requesting, last);
            list.Reply(b.key, ConfirmationListReply.YesAll);
            // Once all five are answered, the final state is Complete.
            Assert.Equal(new[] { "a.txt:YesAll", "b.txt:YesAll", "d.txt:YesAll" }, Replies(list, out last).OrderBy(x => x));
            Assert.Equal(ConfirmationListState.Complete, last);
        }

        [Fact]
        public void AbortWinsOverQueuedAnswers()
        {
            var list = Build();
            list.Reply(a.key, ConfirmationListReply.Yes);
            // An Abort makes GetReply report Abort at once; the queued Yes for a is not delivered.
            list.Reply(b.key, ConfirmationListReply.Abort);
            ConfirmationListState last;
            Assert.Empty(Replies(list, out last));
            Assert.Equal(ConfirmationListState.Abort, last);
            // The engine clears and reuses the same list for its next run.
            list.Clear();
            // Once cleared, nothing is pending, so the first GetReply reports Complete.
            Assert.Empty(Replies(list, out last));
            Assert.Equal(ConfirmationListState.Complete, last);
        }
    }
}

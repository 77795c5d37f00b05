/*
 * Runs the shared data access layer against a real SQLite database, made anew in a temporary
 * folder for each test. The constructor moves the current folder there and creates the QuickScan
 * database for partition 2048; Dispose moves back and deletes the folder. Inserts and deletes are
 * queued and reach the database only on commitTransaction, or once the queue reaches
 * _TransactionSize, so most tests commit before they read. Reads come back as DataSets, and only
 * their first table is checked, by column name.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SQLite;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using StorageDAL;
using TORTEZA.FileSystemItems;
using Xunit;

// The class is one shared instance that builds its database path from the current folder.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace StorageDAL.Tests
{
    /// <summary>
    /// xUnit builds a new instance for each test, so the constructor and Dispose wrap every test.
    /// </summary>
    public class DataAccessLayerClassTests : IDisposable
    {
        /// <summary>
        /// Partition 2048 names the file Storage/2048_QuickScan.sqlite, which the insert test also
        /// opens directly.
        /// </summary>
        private static readonly PartitionId Partition = new PartitionId { PartitionIdOrOffset = 2048, ReaderId = "disk0" };
        private static readonly DateTime Day = new DateTime(2024, 1, 10);
        /// <summary>
        /// Captured before the constructor changes folder, so Dispose can return to it.
        /// </summary>
        private readonly string _previousFolder = Directory.GetCurrentDirectory();
        private readonly string _folder = Path.Combine(Path.GetTempPath(), "StorageDAL.Tests." + Guid.NewGuid());
        /// <summary>
        /// Instance hands back one shared object, so a setting that one test changes on it stays
        /// for the next test.
        /// </summary>
        private readonly DataAccessLayerClass _dal = DataAccessLayerClass.Instance();
        /// <summary>
        /// Docs is node 5, the number the folder-mark test passes to updateFolderTable and
        /// InsertIntoFolderItem; both folders sit under node 1.
        /// </summary>
        private readonly SysFolder _docs = new SysFolder { FolderID = new FolderID { FolderNodeNumber = 5, PartitionID = Partition }, ParentFolderID = 1, Name = "Docs", FolderPath = "/Docs" };
        private readonly SysFolder _music = new SysFolder { FolderID = new FolderID { FolderNodeNumber = 6, PartitionID = Partition }, ParentFolderID = 1, Name = "Music", FolderPath = "/Music" };
        /// <summary>
        /// Kept so the first test can check that the database was new.
        /// </summary>
        private readonly bool _created;

        public DataAccessLayerClassTests()
        {
            Directory.CreateDirectory(_folder);
            Directory.SetCurrentDirectory(_folder);
            // Reset on every run because single tests lower the size to 3 or raise it to
            // int.MaxValue.
            _dal._TransactionSize = 1000;
            // CreateDataBase also makes the new database the one that later calls use.
            _created = _dal.CreateDataBase(Partition, ScanType.QuickScan);
        }

        public void Dispose()
        {
            // Leaves the folder before deleting it, so the next test does not capture a deleted
            // folder as its previous one.
            Directory.SetCurrentDirectory(_previousFolder);
            Directory.Delete(_folder, true);
        }

        /// <summary>
        /// Makes a file of the given folder. Created is the day, LastAccess one day later and
        /// Modified two days later, so each date search sees a different range.
        /// </summary>
        private static SysFile MakeFile(long node, SysFolder folder, string name, DateTime day, List<DataRunAttribute> runs = null)
        {
            // With a run list the file is non-resident and carries the list in VMReaderStream;
            // without one it is resident.
            return new SysFile { FileID = new FileID { FileNodeNumber = node, ParentFolderID = folder.FolderID }, Name = name, FolderPath = folder.FolderPath, IsDataResident = null == runs, VMReaderStream = runs, ActualSize = 5000, SizeOnDisk = 5000, Created = day, LastAccess = day.AddDays(1), Modified = day.AddDays(2) };
        }

        /// <summary>
        /// Checks that a database is only created once per partition and scan type, that a second
        /// scan type gets its own file, and that reopening switches back.
        /// </summary>
        [Fact]
        public void CreateDataBaseBuildsTheSchemaOnceAndGetDataBaseConnectionReopens()
        {
            Assert.True(_created);
            Assert.Empty(_dal.getAllFoldersFromDatabase().Tables[0].Rows);
            _dal.Insert(_docs, null);
            _dal.commitTransaction();

            // The file already exists, so the call returns false and the committed folder is kept.
            Assert.False(_dal.CreateDataBase(Partition, ScanType.QuickScan));
            Assert.Single(_dal.getAllFoldersFromDatabase().Tables[0].Rows);

            // DeepScan gets its own file and becomes current, so no folders show.
            Assert.True(_dal.CreateDataBase(Partition, ScanType.DeepScan));
            Assert.True(File.Exists(Path.Combine("Storage", "2048_DeepScan.sqlite")));
            Assert.Empty(_dal.getAllFoldersFromDatabase().Tables[0].Rows);

            // Switches back without rebuilding the file, and the Docs row reappears.
            _dal.getDataBaseConnection(Partition, ScanType.QuickScan);
            Assert.Single(_dal.getAllFoldersFromDatabase().Tables[0].Rows);
        }

        [Fact]
        public void InsertAndCommitWriteRowsAndLinkTheDataRuns()
        {
            // The quote in the label and the three boot bytes check how text and bytes are stored.
            _dal.Insert(new PartitionInfo { PartitionID = Partition, BootSector = new byte[] { 0xEB, 0x52, 0x90 }, PartitionLabel = "O'Data", FileSystemType = FileSystemType.FAT32 }, null);
            _dal.Insert(_docs, null);
            List<DataRunAttribute> runs = new List<DataRunAttribute> { new DataRunAttribute { Index = 10 }, new DataRunAttribute { Index = 20 }, new DataRunAttribute { Index = 30 } };
            _dal.Insert(MakeFile(21, _docs, "Archive.zip", Day, runs), null);
            _dal.Insert(MakeFile(22, _docs, "readme.txt", Day), null);
            _dal.commitTransaction();

            // A separate connection reads the raw columns, to see the stored form rather than what
            // the DAL returns.
            using (SQLiteConnection connection = new SQLiteConnection("Data Source=" + Path.Combine("Storage", "2048_QuickScan.sqlite")))
            {
                connection.Open();
                SQLiteCommand command = new SQLiteCommand("select BootSector, PartitionLabel, FileSystemType from PartitionInfo", connection);
                using (SQLiteDataReader reader = command.ExecuteReader())
                {
                    Assert.True(reader.Read());
                    // The boot sector is kept as Base64 text.
                    Assert.Equal(new byte[] { 0xEB, 0x52, 0x90 }, Convert.FromBase64String(reader.GetString(0)));
                    Assert.Equal("O'Data", reader.GetString(1));
                    // FAT32 is stored as its ordinal, 1.
                    Assert.Equal(1, reader.GetInt32(2));
                }
            }
            Assert.Equal("Docs", _dal.getAllFoldersFromDatabase().Tables[0].Rows[0]["Name"]);

            // Found by node number alone; ParentFolderID is left null.
            DataRow file = _dal.getFileFromDataBase(new FileID { FileNodeNumber = 21 }).Tables[0].Rows[0];
            // The start index is the first run's Index, 10.
            Assert.Equal(10L, Convert.ToInt64(file["DataRunAttributeStartIndex"]));
            Assert.Equal(4L, file["SizeOnDisk"]);
            DataRowCollection stored = _dal.getDataRunAttributesFromDataBase(file["CompleteId"].ToString()).Tables[0].Rows;
            // Each run stores its neighbours' indexes, -1 where there is none: run 20 points back
            // to 10 and on to 30. The strings are sorted so the row order does not matter.
            Assert.Equal(new[] { "10:-1:20", "20:10:30", "30:20:-1" }, stored.Cast<DataRow>().Select(r => r["StartIndex"] + ":" + r["PreviousIndex"] + ":" + r["NextIndex"]).OrderBy(s => s));
            Assert.Equal(2, _dal.getItemCount(_docs.FolderID));
        }

        [Fact]
        public void InsertCommitsWhenTheQueueReachesTheTransactionSize()
        {
            // With a size of 3, two inserts stay queued (count 0), and the third reaches the size
            // and commits all three, which empties _lstInsertQuery.
            _dal._TransactionSize = 3;
            _dal.Insert(MakeFile(21, _docs, "a.txt", Day), null);
            _dal.Insert(MakeFile(22, _docs, "b.txt", Day), null);
            Assert.Equal(0, _dal.getItemCount(_docs.FolderID));

            _dal.Insert(MakeFile(23, _docs, "c.txt", Day), null);
            Assert.Equal(3, _dal.getItemCount(_docs.FolderID));
            Assert.Empty(_dal._lstInsertQuery);
        }

        [Fact]
        public void DeleteRemovesTheFileAlsoWhenItsNameHasAQuote()
        {
            // The quote in the name must not stop the delete; keep.txt shows that only node 21
            // goes.
            _dal.Insert(MakeFile(21, _docs, "O'Brien.txt", Day), null);
            _dal.Insert(MakeFile(22, _docs, "keep.txt", Day), null);
            _dal.commitTransaction();

            _dal.Delete(MakeFile(21, _docs, "O'Brien.txt", Day), null);
            _dal.commitTransaction();

            Assert.Empty(_dal.getFileFromDataBase(new FileID { FileNodeNumber = 21 }).Tables[0].Rows);
            Assert.Single(_dal.getFileFromDataBase(new FileID { FileNodeNumber = 22 }).Tables[0].Rows);

            _dal.Insert(_docs, null);
            _dal.Insert(_music, null);
            _dal.commitTransaction();
            // Deleting Docs leaves Music as the single folder.
            _dal.Delete(_docs, null);
            _dal.commitTransaction();
            Assert.Equal("Music", Assert.Single(_dal.getAllFoldersFromDatabase().Tables[0].Rows.Cast<DataRow>())["Name"]);
        }

        [Fact]
        public async Task StoptransactionEndsOnlyTheRunningBatchEarly()
        {
            // 50000 rows make the commit run long enough to be stopped partway.
            const int queued = 50000;
            // int.MaxValue keeps Insert from committing on its own.
            _dal._TransactionSize = int.MaxValue;
            for (int i = 0; i < queued; i++)
                _dal.Insert(MakeFile(100 + i, _docs, "f" + i, Day), null);

            // The batch resets the flag as it starts, so a stop is sent only once it has.
            _dal.blStoptransaction = true;
            // The commit runs on a pool thread, so this thread stays free to send the stop.
            Task commit = Task.Run(() => _dal.commitTransaction());
            // Waits until the batch has cleared the flag, which means it has started, or has
            // already finished; Volatile.Read forces a fresh read of the field on each pass.
            while (Volatile.Read(ref _dal.blStoptransaction) && !commit.IsCompleted)
                Thread.Yield();
            // Sent after the batch has begun, so the batch's own reset at start cannot undo it.
            _dal.Stoptransaction();
            await commit;

            int kept = _dal.getItemCount(_docs.FolderID);
            // Only part of the rows arrive, yet the queue is empty: the rows still waiting are
            // dropped, not kept for later.
            Assert.True(kept < queued, kept + " of " + queued + " rows were kept");
            Assert.Empty(_dal._lstInsertQuery);

            // Node 1 does not clash with nodes 100 and up; kept + 1 shows that the next commit
            // runs in full and the dropped rows do not return.
            _dal.Insert(MakeFile(1, _docs, "later.txt", Day), null);
            _dal.commitTransaction();
            Assert.Equal(kept + 1, _dal.getItemCount(_docs.FolderID));
        }

        [Fact]
        public void FolderMarksAreQueuedAndRunOnMinus100()
        {
            _dal.Insert(_docs, null);
            _dal.Insert(_music, null);
            _dal.commitTransaction();

            // Both calls only queue statements for node 5, so FolderItem is still empty right
            // after them.
            _dal.updateFolderTable(5);
            _dal.InsertIntoFolderItem(5);
            Assert.Empty(_dal.getAllFolderItemContent(Partition, ScanType.QuickScan).Tables[0].Rows);
            // -100 flushes the queued statements instead of marking a node.
            _dal.updateFolderTable(-100);

            DataRowCollection folders = _dal.getAllFoldersFromDatabase().Tables[0].Rows;
            // Only Docs, node 5, is marked as holding items.
            Assert.Equal(new[] { "Docs:True", "Music:False" }, folders.Cast<DataRow>().Select(r => r["Name"] + ":" + r["IsContainsItem"]).OrderBy(s => s));
            DataRowCollection items = _dal.getAllFolderItemContent(Partition, ScanType.QuickScan).Tables[0].Rows;
            Assert.Equal(5L, Assert.Single(items.Cast<DataRow>())["ContainsItem"]);

            // Each flush clears the list, so a later flush runs none of its statements again.
            _dal.InsertIntoFolderItem(8);
            // Here -100 is queued as a plain value, which is why -100 shows up as a row below.
            _dal.InsertIntoFolderItem(-100);
            _dal.updateFolderTable(-100);
            items = _dal.getAllFolderItemContent(Partition, ScanType.QuickScan).Tables[0].Rows;
            // Node 5 appears once, since the first flush cleared its statement.
            Assert.Equal(new[] { -100L, 5L, 8L }, items.Cast<DataRow>().Select(r => (long)r["ContainsItem"]).OrderBy(n => n));
        }

        [Fact]
        public void GetFileFromDataBaseFindsByNodeAndPath()
        {
            // One run with ClusterLength 3, so the file is non-resident.
            List<DataRunAttribute> runs = new List<DataRunAttribute> { new DataRunAttribute { Index = 7, ClusterLength = 3 } };
            _dal.Insert(MakeFile(21, _docs, "Archive.zip", Day, runs), null);
            _dal.commitTransaction();

            DataRow file = Assert.Single(_dal.getFileFromDataBase(new FileID { FileNodeNumber = 21 }).Tables[0].Rows.Cast<DataRow>());
            Assert.Equal("Archive.zip", file["Name"]);
            // A path that matches keeps the row; a different path finds nothing.
            Assert.Single(_dal.getFileFromDataBase(new FileID { FileNodeNumber = 21 }, "/Docs").Tables[0].Rows);
            Assert.Empty(_dal.getFileFromDataBase(new FileID { FileNodeNumber = 21 }, "/Music").Tables[0].Rows);
            DataRow run = Assert.Single(_dal.getDataRunAttributesFromDataBase(file["CompleteId"].ToString()).Tables[0].Rows.Cast<DataRow>());
            Assert.Equal(3L, run["ClusterLength"]);
        }

        [Fact]
        public void FolderListingsPagesAndCounts()
        {
            // Music is never inserted as a folder, yet its file is still stored; it must not show
            // in Docs.
            _dal.Insert(_docs, null);
            _dal.Insert(MakeFile(21, _docs, "beta.txt", Day), null);
            _dal.Insert(MakeFile(22, _docs, "Alpha.txt", Day), null);
            _dal.Insert(MakeFile(23, _docs, "gamma.txt", Day), null);
            _dal.Insert(MakeFile(24, _music, "song.mp3", Day), null);
            _dal.commitTransaction();
            Func<DataSet, string> names = ds => string.Join(",", ds.Tables[0].Rows.Cast<DataRow>().Select(r => r["Name"]));

            Assert.Equal(3, _dal.getFolderFilesFromDataBase(_docs.FolderID).Tables[0].Rows.Count);
            Assert.Equal(3, _dal.getFolderFilesFromDataBase(_docs.FolderID, "/Docs").Tables[0].Rows.Count);
            Assert.Empty(_dal.getFolderFilesFromDataBase(_docs.FolderID, "/Other").Tables[0].Rows);
            Assert.Equal(3, _dal.getAllPageOfFilesForFolder(_docs.FolderID).Tables[0].Rows.Count);
            Assert.Equal(3, _dal.getItemCount(_docs.FolderID));
            // The first argument acts as a row offset: with three files, offset 1 and size 5 leave
            // two rows.
            Assert.Equal(2, _dal.getPageOfFilesForFolder(1, 5, _docs.FolderID).Tables[0].Rows.Count);
            // Descending by Name is gamma, beta, Alpha, and size 2 keeps the first two.
            Assert.Equal("gamma.txt,beta.txt", names(_dal.getPageOfFilesForFolder(0, 2, _docs.FolderID, "Name", "desc")));
            // An unknown direction sorts ascending (Alpha, beta, gamma), and offset 1 with size 2
            // gives beta and gamma.
            Assert.Equal("beta.txt,gamma.txt", names(_dal.getPageOfFilesForFolder(1, 2, _docs.FolderID, "Name", "sideways")));
        }

        [Fact]
        public void GetAllFoldersFromDatabaseReturnsEveryFolder()
        {
            _dal.Insert(_docs, null);
            _dal.Insert(_music, null);
            _dal.commitTransaction();

            DataRowCollection folders = _dal.getAllFoldersFromDatabase().Tables[0].Rows;
            Assert.Equal(new[] { "/Docs", "/Music" }, folders.Cast<DataRow>().Select(r => (string)r["FolderPath"]).OrderBy(s => s));
        }

        [Fact]
        public void SearchFormsAgreeForEachFilter()
        {
            // Notes2.txt lies in Music and Photo.jpg lacks the text, so neither may match, even
            // when the dates fit.
            _dal.Insert(MakeFile(21, _docs, "Notes.txt", Day), null);
            _dal.Insert(MakeFile(22, _docs, "notebook.doc", Day.AddDays(10)), null);
            _dal.Insert(MakeFile(23, _docs, "Photo.jpg", Day), null);
            _dal.Insert(MakeFile(24, _music, "Notes2.txt", Day), null);
            _dal.commitTransaction();
            // Sorts descending while ignoring case, so Notes.txt comes before notebook.doc because
            // s follows b.
            Func<DataSet, string> names = ds => string.Join(",", ds.Tables[0].Rows.Cast<DataRow>().Select(r => r["Name"]).OrderByDescending(n => n.ToString(), StringComparer.OrdinalIgnoreCase));

            // Created is Day, LastAccess Day+1 and Modified Day+2; each range is one day, To excluded.
            var cases = new[]
            {
                (SearchFilterType.SearchByTitle, Day, Day, "Notes.txt,notebook.doc"),
                (SearchFilterType.SearchByCreated, Day, Day.AddDays(1), "Notes.txt"),
                (SearchFilterType.SearchByCreated, Day.AddDays(1), Day.AddDays(2), ""),
                (SearchFilterType.SearchByLastAccessed, Day.AddDays(1), Day.AddDays(2), "Notes.txt"),
                (SearchFilterType.SearchByModified, Day.AddDays(2), Day.AddDays(3), "Notes.txt"),
            };
            foreach (var (filter, from, to, expected) in cases)
            {
                // " NOTE " with spaces and capitals is expected to match Notes.txt and
                // notebook.doc, so the text is trimmed and compared without case.
                SearchReaderParams search = new SearchReaderParams { FoldersToSearch = new List<Object> { _docs }, FilterType = filter, TextToSearch = " NOTE ", From = from, To = to };
                // The filter name prefixes each side, so a failed case shows which filter it was.
                string found = filter + ":" + expected;
                Assert.Equal(found, filter + ":" + names(_dal.getPageOfFilesForFolder(search)));
                Assert.Equal(found, filter + ":" + names(_dal.getPageOfFilesForFolder(0, 10, search)));
                // No LINQ sort here: the database's own descending order must already give the
                // same list.
                Assert.Equal(found, filter + ":" + string.Join(",", _dal.getPageOfFilesForFolder(0, 10, search, "Name", "DESC").Tables[0].Rows.Cast<DataRow>().Select(r => r["Name"])));
                // RemoveEmptyEntries makes the empty expectation count 0 rather than 1.
                Assert.Equal(expected.Split(',', StringSplitOptions.RemoveEmptyEntries).Length, _dal.getItemCount(search));
            }

            // An empty folder list gives no rows and a count of 0.
            SearchReaderParams nowhere = new SearchReaderParams { FoldersToSearch = new List<Object>(), FilterType = SearchFilterType.SearchByTitle, TextToSearch = "note" };
            Assert.Empty(_dal.getPageOfFilesForFolder(nowhere).Tables[0].Rows);
            Assert.Equal(0, _dal.getItemCount(nowhere));

            // A failed read is logged and returns null or 0 instead of throwing.
            SearchReaderParams badList = new SearchReaderParams { FoldersToSearch = new List<SysFolder> { _docs }, FilterType = SearchFilterType.SearchByTitle, TextToSearch = "note" };
            // The only change from the earlier searches is the list's element type, SysFolder
            // instead of Object.
            Assert.Null(_dal.getPageOfFilesForFolder(badList));
            Assert.Equal(0, _dal.getItemCount(badList));
        }
    }
}

/*
 * Creates the SQLite database for one partition and scan type, and fills it only when
 * CreateDataBase reports it new. The folder, two files and partition data are queued by Insert and
 * written on commitTransaction. The reads that follow count and page the folder's files, search
 * their titles, and follow one file's CompleteId to its stored data runs.
 */
using System;
using System.Collections.Generic;
using System.Data;
using StorageDAL;
using TORTEZA.FileSystemItems;

// Indexes one small partition into Storage/2048_QuickScan.sqlite under the current folder, then
// reads it back. A second run reopens the same database and prints the same.
DataAccessLayerClass dal = DataAccessLayerClass.Instance();
// The id or offset 2048 and the QuickScan type give the file name 2048_QuickScan.sqlite.
PartitionId partition = new PartitionId { PartitionIdOrOffset = 2048, ReaderId = "disk0" };
FolderID folderId = new FolderID { FolderNodeNumber = 5, PartitionID = partition };
SysFolder folder = new SysFolder { FolderID = folderId, ParentFolderID = 0, Name = "Docs", FolderPath = "/Docs" };
DateTime when = new DateTime(2024, 5, 1, 12, 0, 0);

// Nothing is queued on a second run, so the reads show what the first run committed.
if (dal.CreateDataBase(partition, ScanType.QuickScan))
{
    dal.Insert(new PartitionInfo { PartitionID = partition, BootSector = new byte[512], BytesPerCluster = 4096, FileSystemType = FileSystemType.NTFS, PartitionLabel = "DATA" }, null);
    dal.Insert(folder, null);
    dal.Insert(new SysFile { FileID = new FileID { FileNodeNumber = 20, ParentFolderID = folderId }, Name = "readme.txt", FolderPath = "/Docs", IsDataResident = true, ActualSize = 300, Created = when, LastAccess = when, Modified = when }, null);
    List<DataRunAttribute> runs = new List<DataRunAttribute>
    {
        new DataRunAttribute { Index = 10, LogicalClusterLength = 8, ClusterLength = 8 },
        new DataRunAttribute { Index = 20, LogicalClusterLength = 4, ClusterLength = 4 },
        new DataRunAttribute { Index = 30, LogicalClusterLength = 2, ClusterLength = 2 }
    };
    // Not resident, so its three runs are stored with it; the tests expect each run linked to its
    // neighbours, with -1 at either end.
    dal.Insert(new SysFile { FileID = new FileID { FileNodeNumber = 21, ParentFolderID = folderId }, Name = "Archive.zip", FolderPath = "/Docs", IsDataResident = false, VMReaderStream = runs, ActualSize = 50000, SizeOnDisk = 57344, Created = when, LastAccess = when, Modified = when }, null);
    // Flushes every queued insert, since none of the four reaches the transaction size.
    dal.commitTransaction();
}

Console.WriteLine("Files in /Docs: " + dal.getItemCount(folderId));
// The first two arguments are a row offset and a page size: 0 and 10 return both files.
foreach (DataRow row in dal.getPageOfFilesForFolder(0, 10, folderId, "Name", "ASC").Tables[0].Rows)
    Console.WriteLine("  " + row["Name"] + " (" + row["ActualSize"] + " bytes)");

// FoldersToSearch must be a List<Object>; the tests expect a List<SysFolder> to give null.
SearchReaderParams search = new SearchReaderParams { FoldersToSearch = new List<Object> { folder }, FilterType = SearchFilterType.SearchByTitle, TextToSearch = "zip" };
foreach (DataRow row in dal.getPageOfFilesForFolder(search).Tables[0].Rows)
    Console.WriteLine("Search 'zip': " + row["Name"]);

// CompleteId is the key under which the file's data runs were stored.
string completeId = dal.getFileFromDataBase(new FileID { FileNodeNumber = 21, ParentFolderID = folderId }).Tables[0].Rows[0]["CompleteId"].ToString();
foreach (DataRow row in dal.getDataRunAttributesFromDataBase(completeId).Tables[0].Rows)
    Console.WriteLine("Run " + row["StartIndex"] + ": previous " + row["PreviousIndex"] + ", next " + row["NextIndex"] + ", " + row["ClusterLength"] + " clusters");

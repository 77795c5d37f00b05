/*
 * Holds one file's record: its id within a parent folder, path, sizes, dates and flags. When
 * IsDataResident is false, VMReaderStream carries the data runs that are stored with the file. The
 * test helper leaves it null for resident files.
 */
using System;

namespace TORTEZA.FileSystemItems
{
    public class SysFile
    {
        public long ActualSize { get; set; }
        public int Attributes { get; set; }
        public DateTime Created { get; set; }
        public bool Deleted { get; set; }
        public FileID FileID { get; set; }
        public string FolderPath { get; set; }
        public bool IsDataResident { get; set; }
        public DateTime LastAccess { get; set; }
        public DateTime Modified { get; set; }
        public string Name { get; set; }
        public string ShortName { get; set; }
        public long SizeOnDisk { get; set; }
        /// <summary>
        /// A List&lt;DataRunAttribute&gt; for a file whose data is not resident.
        /// </summary>
        public object VMReaderStream { get; set; }
        public long? ReaderStream { get; set; }
    }
}

/*
 * Identifies a file by node number within its parent folder.
 */
namespace TORTEZA.FileSystemItems
{
    public class FileID
    {
        public long FileNodeNumber { get; set; }
        public FolderID ParentFolderID { get; set; }
    }
}

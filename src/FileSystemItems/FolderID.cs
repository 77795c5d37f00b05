/*
 * Identifies a folder by node number within one partition.
 */
namespace TORTEZA.FileSystemItems
{
    public class FolderID
    {
        public long FolderNodeNumber { get; set; }
        public PartitionId PartitionID { get; set; }
    }
}

namespace TORTEZA.FileSystemItems
{
    /// <summary>
    /// Identifies one partition: its id or offset names the database file.
    /// </summary>
    public class PartitionId
    {
        public long PartitionIdOrOffset { get; set; }
        public string ReaderId { get; set; }
    }
}

/*
 * Describes one partition's geometry, device and labels, keyed by PartitionID. The tests expect
 * BootSector to be stored as Base64 text and FileSystemType as its ordinal. The example fills only
 * the id, boot sector, cluster size, type and label, and leaves every other field at its default.
 */
namespace TORTEZA.FileSystemItems
{
    public class PartitionInfo
    {
        public byte[] BootSector { get; set; }
        public long BytesPerCluster { get; set; }
        public long BytesPerSectors { get; set; }
        public string DeviceID { get; set; }
        public string DeviceMediaType { get; set; }
        public string DeviceModel { get; set; }
        public long DeviceSize { get; set; }
        public FileSystemType FileSystemType { get; set; }
        public long FreeSpace { get; set; }
        public long Offset { get; set; }
        public long OffsetInSectors { get; set; }
        public PartitionId PartitionID { get; set; }
        public string PartitionLabel { get; set; }
        public string PartitionLabelWMI { get; set; }
        public string PartitionLetter { get; set; }
        public long SectorsPerCluster { get; set; }
        public long TotalSpace { get; set; }
    }
}

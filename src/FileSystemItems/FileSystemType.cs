/*
 * Partition file systems, stored as ordinals: NTFS 0, FAT32 1.
 */
namespace TORTEZA.FileSystemItems
{
    public enum FileSystemType
    {
        NTFS,
        FAT32
    }
}

namespace TORTEZA.FileSystemItems
{
    /// <summary>
    /// The kind of scan; it is part of the database file name.
    /// </summary>
    public enum ScanType
    {
        QuickScan,
        DeepScan
    }
}

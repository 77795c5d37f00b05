namespace TORTEZA.FileSystemItems
{
    /// <summary>
    /// One data run of a file that is not resident.
    /// </summary>
    public class DataRunAttribute
    {
        public long Index { get; set; }
        public long PreviousIndex { get; set; }
        public long NextIndex { get; set; }
        public long LogicalVCNOffsetInCluster { get; set; }
        public long VCNOffset { get; set; }
        public long LogicalClusterLength { get; set; }
        public long ClusterLength { get; set; }
        public int OffsetRealtiveToPreviousOperation { get; set; }
    }
}

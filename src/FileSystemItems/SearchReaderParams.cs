using System;

namespace TORTEZA.FileSystemItems
{
    public class SearchReaderParams
    {
        /// <summary>
        /// A List&lt;Object&gt; of the SysFolder items to search in.
        /// </summary>
        public object FoldersToSearch { get; set; }
        public SearchFilterType FilterType { get; set; }
        public string TextToSearch { get; set; }
        public DateTime From { get; set; }
        public DateTime To { get; set; }
    }
}

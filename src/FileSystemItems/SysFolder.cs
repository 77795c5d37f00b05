/*
 * Holds one folder's record. FolderID gives node and partition, but the parent is a bare node
 * number. The tests delete a folder by passing its object back and read folders by Name and
 * FolderPath.
 */
using System;

namespace TORTEZA.FileSystemItems
{
    public class SysFolder
    {
        public int Attributes { get; set; }
        public DateTime Created { get; set; }
        public bool Deleted { get; set; }
        public FolderID FolderID { get; set; }
        public string FolderPath { get; set; }
        public DateTime LastAccess { get; set; }
        public DateTime Modified { get; set; }
        public string Name { get; set; }
        /// <summary>
        /// The parent folder's node number.
        /// </summary>
        public long ParentFolderID { get; set; }
        public string ShortName { get; set; }
    }
}

/*
 * Chooses which field a search matches: title or one date.
 */
namespace TORTEZA.FileSystemItems
{
    public enum SearchFilterType
    {
        SearchByTitle,
        SearchByCreated,
        SearchByLastAccessed,
        SearchByModified
    }
}

/*
 * Defines a sort direction choice; its default zero value is Unsorted.
 */
namespace CadTools
{
    public enum SortOrder
    {
        Unsorted,
        Ascending,
        Descending
    }
}

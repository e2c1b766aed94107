/*
 * Defines a panel display mode; its default zero value is None, and panels start in Standard.
 * The datum converter reads the same two values as the UTM hemisphere (Hemisphere): North, South.
 */
namespace CadTools
{
    public enum ViewMode
    {
        None,
        Standard,
        North = None,
        South = Standard
    }
}

/*
 * Defines a panel display mode; its default zero value is None, and panels start in Standard.
 */
namespace CadTools
{
    public enum ViewMode
    {
        None,
        Standard
    }
}

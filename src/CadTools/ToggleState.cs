/*
 * Defines an on/off switch whose default zero value is Off.
 */
namespace CadTools
{
    public enum ToggleState
    {
        Off,
        On
    }
}

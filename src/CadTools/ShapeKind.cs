/*
 * Defines what a flattened drawing shape is: an open path, a filled area or a text. The plotting
 * code and the preview form name the same three kinds differently, so the second names are
 * aliases of the first.
 */
namespace CadTools
{
    public enum ShapeKind
    {
        Path,
        Fill,
        Text,
        Polyline = Path,
        Polygon = Fill,
        Label2 = Text
    }
}

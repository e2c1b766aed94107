/*
 * Holds a shape as a label, a kind and a list of point arrays; the list starts empty, and the
 * length of each array is not checked here.
 */
using Resources;

namespace CadTools
{
    public sealed class ShapeData
    {
        public string Label
        {
            get;
            set;
        } = ResourceStrings.C();
        public string Kind
        {
            get;
            set;
        } = ResourceStrings.C();
        public System.Collections.Generic.List<double[]> Points
        {
            get;
            set;
        } = new System.Collections.Generic.List<double[]>();
    }
}

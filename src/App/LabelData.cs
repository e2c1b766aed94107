/*
 * Mutable record of one drawing label's texts, 2D outline, size, origin and entity id, with no
 * logic of its own.
 */
using System.Collections.Generic;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;

namespace App
{
    [CadTools.BuildTier((byte)1)]
    [CadTools.Tag((byte)0)]
    public sealed class LabelData
    {
        /// <summary>
        /// Title, Subtitle and Note share one resource method for their start text; Footer and
        /// Author each use another.
        /// </summary>
        public string Title { get; set; } = Resources.ResourceStrings.C();
        public string Subtitle { get; set; } = Resources.ResourceStrings.C();
        public string Note { get; set; } = Resources.ResourceStrings.C();
        public string Footer { get; set; } = Resources.ResourceStrings.Iy();
        public string Author { get; set; } = Resources.ResourceStrings.jU();
        /// <summary>
        /// Starts as an empty list rather than null.
        /// </summary>
        public List<Autodesk.AutoCAD.Geometry.Point2d> Outline { get; set; } = new List<Autodesk.AutoCAD.Geometry.Point2d>();
        public double Height { get; set; }
        public double Width { get; set; }
        public Point3d Origin { get; set; }
        /// <summary>
        /// Starts as ObjectId.Null, so a new label refers to no entity.
        /// </summary>
        public ObjectId EntityId { get; set; } = ObjectId.Null;
    }
}

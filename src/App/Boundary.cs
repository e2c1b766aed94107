/*
 * Carries the measured shape of one drawing entity: its database ids, sizes, start and end points,
 * rotation, a corner pair, a flat vertex list and nested point loops. No field is derived from
 * another, so callers must keep the corners, vertices and loops consistent themselves.
 */
using System.Collections.Generic;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;

namespace App
{
    public sealed class Boundary
    {
        public ObjectId EntityId { get; set; }

        public ObjectId ParentId { get; set; }

        public double Length { get; set; }

        public double Width { get; set; }

        public double Height { get; set; }

        public double Depth { get; set; }

        public double Elevation { get; set; }

        public Point2d StartPoint { get; set; }

        public Point2d EndPoint { get; set; }

        public bool IsClosed { get; set; }

        public double Rotation { get; set; }

        public Point2d MinCorner { get; set; }

        public Point2d MaxCorner { get; set; }

        public List<Point2d> Vertices { get; set; } = new List<Point2d>();

        /// <summary>
        /// Each inner list is one separate loop of points, so a single boundary can describe
        /// several loops.
        /// </summary>
        public List<List<Point2d>> Loops { get; set; } = new List<List<Point2d>>();
    }
}

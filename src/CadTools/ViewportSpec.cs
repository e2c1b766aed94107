/*
 * Holds one viewport layout's settings as plain mutable data: each property reads and writes its
 * own private field with no checks, so callers can set any value in any order. Nothing ties the
 * fields together; for example, MinCorner need not lie below MaxCorner, and Rows, Columns and
 * Spacing stay 0 until set.
 */
using System.Collections.Generic;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using Application = Autodesk.AutoCAD.ApplicationServices.Application;

namespace CadTools
{
    public sealed class ViewportSpec
    {
        private ToggleState _frame;
        private Point3d _minCorner;
        private Point3d _maxCorner;
        /// <summary>
        /// Starts as an empty list, so Handles is never null on a new spec unless a caller assigns
        /// null.
        /// </summary>
        private List<ObjectId> _handles = new List<ObjectId>();
        private int _columns;
        private int _rows;
        private int _spacing;
        private double _width;
        private double _height;
        /// <summary>
        /// This initializer runs for every new instance, before any setter can change Label.
        /// </summary>
        private string _label = Resources.ResourceStrings.C();

        public ToggleState Frame
        {
            get { return _frame; }
            set { _frame = value; }
        }

        public Point3d MinCorner
        {
            get { return _minCorner; }
            set { _minCorner = value; }
        }

        public Point3d MaxCorner
        {
            get { return _maxCorner; }
            set { _maxCorner = value; }
        }

        /// <summary>
        /// The getter returns the stored list itself, so Add or Clear on the result changes this
        /// spec directly.
        /// </summary>
        public List<ObjectId> Handles
        {
            get { return _handles; }
            set { _handles = value; }
        }

        public int Columns
        {
            get { return _columns; }
            set { _columns = value; }
        }

        public int Rows
        {
            get { return _rows; }
            set { _rows = value; }
        }

        public int Spacing
        {
            get { return _spacing; }
            set { _spacing = value; }
        }

        public double Width
        {
            get { return _width; }
            set { _width = value; }
        }

        public double Height
        {
            get { return _height; }
            set { _height = value; }
        }

        public string Label
        {
            get { return _label; }
            set { _label = value; }
        }
    }
}

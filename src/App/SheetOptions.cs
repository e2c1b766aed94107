/*
 * Holds sheet export settings as plain mutable data: every property wraps one private field whose
 * initializer supplies the default, and setters store values unchanged. A new instance starts with
 * all five bool flags true, Priority 17, Weight 35, both corners at the Point3d default of (0,0,0)
 * and an empty Entities list. Nothing checks Origin against Extent or bounds the integers, so
 * negative values pass through.
 */
using System.Collections.Generic;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using CadTools;
using Application = Autodesk.AutoCAD.ApplicationServices.Application;

namespace App
{
    public sealed class SheetOptions
    {
        private string _title = Resources.ResourceStrings.ql();

        public string Title
        {
            get { return _title; }
            set { _title = value; }
        }

        private int _priority = 17;

        public int Priority
        {
            get { return _priority; }
            set { _priority = value; }
        }

        private bool _isVisible = true;

        public bool IsVisible
        {
            get { return _isVisible; }
            set { _isVisible = value; }
        }

        private string _description = Resources.ResourceStrings.qM();

        public string Description
        {
            get { return _description; }
            set { _description = value; }
        }

        /// <summary>
        /// This field has no initializer, so it holds its type's default until assigned.
        /// </summary>
        private ToggleState _viewport;

        public ToggleState Viewport
        {
            get { return _viewport; }
            set { _viewport = value; }
        }

        private Point3d _origin;

        public Point3d Origin
        {
            get { return _origin; }
            set { _origin = value; }
        }

        private Point3d _extent;

        public Point3d Extent
        {
            get { return _extent; }
            set { _extent = value; }
        }

        private List<ObjectId> _entities = new List<ObjectId>();

        /// <summary>
        /// The getter returns the stored list instance, so changes made through it show up in these
        /// options; assigning null replaces the list with null.
        /// </summary>
        public List<ObjectId> Entities
        {
            get { return _entities; }
            set { _entities = value; }
        }

        private bool _isLocked = true;

        public bool IsLocked
        {
            get { return _isLocked; }
            set { _isLocked = value; }
        }

        private bool _isPlottable = true;

        public bool IsPlottable
        {
            get { return _isPlottable; }
            set { _isPlottable = value; }
        }

        private int _weight = 35;

        public int Weight
        {
            get { return _weight; }
            set { _weight = value; }
        }

        private bool _isReadOnly = true;

        public bool IsReadOnly
        {
            get { return _isReadOnly; }
            set { _isReadOnly = value; }
        }

        private bool _isEnabled = true;

        public bool IsEnabled
        {
            get { return _isEnabled; }
            set { _isEnabled = value; }
        }
    }
}

/*
 * Describes one placed note: its text, its X and Y offsets, its scale and height, and the ids of
 * its text style and layer.
 */
using System.Collections.Generic;
using Autodesk.AutoCAD.DatabaseServices;
using Resources;

namespace App
{
    public sealed class Annotation
    {
        public string Text { get; set; } = ResourceStrings.C();

        public double OffsetX { get; set; }

        public double OffsetY { get; set; }

        public double Scale { get; set; }

        public double Height { get; set; }

        public ObjectId TextStyleId { get; set; }

        public ObjectId LayerId { get; set; }

        /// <summary>
        /// Tags has no setter, so callers fill or clear the one list that each note owns.
        /// </summary>
        public List<string> Tags { get; } = new List<string>();
    }
}

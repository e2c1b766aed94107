/*
 * Writes a lot's number inside its outline, on the lot-number layer: the number is centred in the label frame of ComputeLotFrame, turned along the lot's longest edge and sized to
 * fit the frame.
 */
using System;
using System.Globalization;
using Autodesk.AutoCAD.DatabaseServices;

namespace App {
  public static partial class LotTools {
    internal static void NumberLot(ObjectId polylineId, int number) {
      var db = polylineId.Database;
      using (var tr = db.TransactionManager.StartTransaction()) {
        var lot = (Polyline)tr.GetObject(polylineId, OpenMode.ForRead);
        var (ctr, w, h, ang) = ComputeLotFrame(GetPolylineVertices(lot, 8), lot.GeometricExtents);
        string text = number.ToString(CultureInfo.InvariantCulture);
        // The height fills at most half the frame's height and keeps the digits inside its width.
        double height = Math.Max(0.1, Math.Min(h * 0.5, w / (0.9 * text.Length + 0.5)));
        var mts = (BlockTableRecord)tr.GetObject(SymbolUtilityServices.GetBlockModelSpaceId(db), OpenMode.ForWrite);
        AddText(db, mts, tr, text, ctr, height, ang, 152, LotNumberLayer, GetTextStyleId(db, tr, "CYLAVEL_SERPAR"),
          TextHorizontalMode.TextCenter, TextVerticalMode.TextVerticalMid);
        tr.Commit();
      }
    }
  }
}

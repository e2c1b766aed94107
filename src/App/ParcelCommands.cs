/*
 * Builds land-parcel drawings from a closed polyline, which is either the one returned by
 * DrawingSettings.FirstLayerId(), a settings anchor, or one the user picks. The public commands
 * read their options from DrawingSettings or the loaded config and then open the polyline in a
 * transaction. GetVertices reduces it to distinct straight-edge vertices, and SignedArea gives the
 * winding. The commands then append entities to the current layout's block record or to model
 * space: an outline, hatches, texts, angular dimensions, tables or MText. They commit only when
 * everything is built. TryOrientPolyline rewrites the vertex order from a picked start and
 * direction and tags the polyline with xdata. EnsureParcelXData reorients only untagged polylines,
 * so the table commands that call it first keep a user-chosen order.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.Colors;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Geometry;
using CadTools;
using Application = Autodesk.AutoCAD.ApplicationServices.Core.Application;
using Polyline = Autodesk.AutoCAD.DatabaseServices.Polyline;
using Table = Autodesk.AutoCAD.DatabaseServices.Table;
using ResourceStrings = Resources.ResourceStrings;
namespace App;

/// <summary>
/// Comandos de dibujo para predios: contornos a escala, rótulos, cotas y tablas de vértices.
/// </summary>
[BuildTier(1)]
[Tag(0)]
public static partial class ParcelCommands
{
    private const string PredioKey = "CYLAVEL_PREDIO";
    private const string TextosKey = "CYLAVEL_TEXTOS";
    private const string TablasKey = "CYLAVEL_TABLAS";
    public const string AcotadoModeloTag = "CYLAVEL_ACOTADO_MODELO";
    public const string SentidoCustomTag = "CYLAVEL_SENTIDO_CUSTOM";

    /// <summary>Rotula la polilínea activa con el modo, prefijo y decimales configurados.</summary>
    public static void LabelPolylineVertices()
    {
        TextAndTableSetup.BuildDrawingStandards();
        ObjectId polylineId = DrawingSettings.FirstLayerId();
        // A null or erased id ends the command silently, with nothing drawn and no message.
        if (polylineId.IsNull || polylineId.IsErased) return;

        TORRINOR.ConfigSflp config = StandardsManager.LoadConfig(null);
        // The value of DrawingSettings.FolderPath() doubles as the vertex label mode when it is
        // not blank. Otherwise the config default applies, and the prefix below follows the same
        // rule with Category().
        string modoVertice = string.IsNullOrWhiteSpace(DrawingSettings.FolderPath())
            ? config.ModoVerticeDefault
            : DrawingSettings.FolderPath();

        string prefijoVertice = string.IsNullOrWhiteSpace(DrawingSettings.Category())
            ? config.PrefijoVerticeDefault
            : DrawingSettings.Category();
        // Only a positive CopyCount() is used as the area decimals. Zero or a negative count falls
        // back to 2.
        int decimalesSuperficie = DrawingSettings.CopyCount() > 0
            ? DrawingSettings.CopyCount()
            : 2;
        // DrawingSettings.DefaultWidth() is passed as the label height. Both the boolean result
        // and the out message are discarded, so a failed labelling gives no feedback here.
        AnnotateParcel(polylineId, DrawingSettings.DefaultWidth(), modoVertice, prefijoVertice,
            decimalesSuperficie, out string _, ResourceStrings.C(), false);
    }

    /// <summary>Dibuja el contorno escalado y sombreado en la ventana gráfica indicada.</summary>
    public static void CreateParcelAreaLabel()
    {
        // Draws in the viewport from FourthLayerId(), with MaxLength() as the scale denominator.
        // DrawScaledParcel turns that into factor = 1000 / scale, so a scale of 500 draws the
        // parcel at twice its model size.
        DrawScaledParcel(DrawingSettings.FourthLayerId(), DrawingSettings.MaxLength(),
                    5, 0.2, ResourceStrings.Ha(), 0.2,
                    22, 10.0, null);
    }

    /// <summary>Dibuja el contorno escalado y sombreado en la ventana gráfica indicada.</summary>
    public static void CreatePerimeterLabel()
    {
        // Same drawing as CreateParcelAreaLabel, but in the viewport from FifthLayerId() and with
        // MinLength() as the scale denominator.
        DrawScaledParcel(DrawingSettings.FifthLayerId(), DrawingSettings.MinLength(),
                    5, 0.2, ResourceStrings.Ha(), 0.2,
                    22, 10.0, null);
    }

    /// <summary>Dibuja el contorno escalado y sombreado en la ventana gráfica indicada.</summary>
    public static void CreateBoundaryLabel()
    {
        // Uses ThirdLayerId() and DefaultWidth() as viewport and scale, with a thicker outline of
        // 0.4 and a hatch scale of 0.8 instead of 0.2.
        DrawScaledParcel(DrawingSettings.ThirdLayerId(), DrawingSettings.DefaultWidth(),
                    5, 0.4, ResourceStrings.Ha(), 0.8,
                    22, 10.0, null);
    }

    /// <summary>Dibuja el contorno escalado con medidas, vértices y ángulos.</summary>
    public static void CreateParcelSummaryLabel()
    {
        // Does nothing until DrawingSettings reports ready, so the settings read below are never
        // taken from an unprepared state.
        if (!DrawingSettings.IsReady()) return;

        TextAndTableSetup.BuildDrawingStandards();
        // useViewport is false, so the outline is centred on the fixed point (OffsetZ, Tolerance)
        // rather than on a viewport centre. drawLabels is true, so each side also gets the second
        // text line.
        DrawAnnotatedParcel(
            false, ObjectId.Null, new Point3d(DrawingSettings.OffsetZ(), DrawingSettings.Tolerance(), 0),
            DrawingSettings.DefaultWidth(), DrawingSettings.FolderPath(), DrawingSettings.Category(),
            DrawingSettings.ResolveLabel(DrawingSettings.CopyCount()),
            5, 0.5, ResourceStrings.hn(), 0.75,
            22, 10.0, null, true);
    }

    /// <summary>Inserta la nota de superficie y perímetro de la polilínea activa.</summary>
    public static void CreateAreaNote()
    {
        // Both guards return before any transaction starts, so nothing is created when the
        // settings are not ready or no polyline is set.
        if (!DrawingSettings.IsReady()) return;
        if (DrawingSettings.FirstLayerId().IsNull) return;

        Document doc = Application.DocumentManager.MdiActiveDocument;
        if (doc == null) return;

        Database db = doc.Database;
        // The perimeter uses the format resolved from CopyCount(). The area always uses the fixed
        // format from ResourceStrings.jF().
        string format = DrawingSettings.ResolveLabel(DrawingSettings.CopyCount());

        using Transaction tr = db.TransactionManager.StartTransaction();
        // If the id does not open as a Polyline, the using block disposes the transaction without
        // a commit and nothing is added.
        if (tr.GetObject(DrawingSettings.FirstLayerId(), OpenMode.ForRead) is not Polyline pl)
            return;

        // Both numbers use CultureInfo.InvariantCulture, so the decimal separator is a point
        // whatever the Windows locale is.
        string areaText = ResourceStrings.UK()
            + pl.Area.ToString(ResourceStrings.jF(), CultureInfo.InvariantCulture)
            + ResourceStrings.Uk()
            + pl.Length.ToString(format, CultureInfo.InvariantCulture)
            + ResourceStrings.oB();

        // MiddleCenter attachment makes (OffsetZ, Tolerance) the centre of the 80-unit-wide note,
        // which is drawn at height 2.5 with colour 5.
        AddMText(db, tr, areaText,
            new Point3d(DrawingSettings.OffsetZ(), DrawingSettings.Tolerance(), 0), 80, 2.5,
            5, ResourceStrings.Gm(), AttachmentPoint.MiddleCenter);

        tr.Commit();
    }

    /// <summary>Inserta la tabla de vértices en formato amplio.</summary>
    public static void CreateDescriptionLabel()
    {
        if (!DrawingSettings.IsReady()) return;

        TextAndTableSetup.BuildDrawingStandards();
        // Requests the wide layout (compact = false) with table style PZ. Labels come from
        // FolderPath()/Category(), distances use the format resolved from CopyCount() and
        // coordinates the one from RetryCount().
        InsertVertexTable(ResourceStrings.PZ(),
                    DrawingSettings.FolderPath(), DrawingSettings.Category(),
                    DrawingSettings.ResolveLabel(DrawingSettings.CopyCount()),
                    DrawingSettings.ResolveLabel(DrawingSettings.RetryCount()),
                    false);
    }

    /// <summary>Rotula la polilínea activa con el segundo juego de opciones de vértices.</summary>
    public static void LabelVerticesAlternate()
    {
        TextAndTableSetup.BuildDrawingStandards();
        ObjectId polylineId = DrawingSettings.FirstLayerId();
        if (polylineId.IsNull || polylineId.IsErased) return;

        TORRINOR.ConfigSflp config = StandardsManager.LoadConfig(null);
        // Same fallback rules as LabelPolylineVertices, but the second option set supplies the
        // values: Code() for the mode, Identifier() for the prefix and InitialCount() for the
        // decimals.
        string modoVertice = string.IsNullOrWhiteSpace(DrawingSettings.Code())
            ? config.ModoVerticeDefault
            : DrawingSettings.Code();
        string prefijoVertice = string.IsNullOrWhiteSpace(DrawingSettings.Identifier())
            ? config.PrefijoVerticeDefault
            : DrawingSettings.Identifier();
        int decimalesSuperficie = DrawingSettings.InitialCount() > 0
            ? DrawingSettings.InitialCount()
            : 2;
        AnnotateParcel(polylineId, DrawingSettings.DefaultWidth(), modoVertice, prefijoVertice,
            decimalesSuperficie, out string _, ResourceStrings.C(), false);
    }

    /// <summary>Pide una polilínea en el modelo y la rotula con la configuración predeterminada.</summary>
    public static void LabelPickedPolyline()
    {
        Document doc = Application.DocumentManager.MdiActiveDocument;
        if (doc == null)
            return;

        Editor ed = doc.Editor;
        LayoutManager lm = LayoutManager.Current;
        // Switches to the layout named by ResourceStrings.ak() before prompting, comparing names
        // without regard to case. The layout then stays current after the command.
        if (!lm.CurrentLayout.Equals(ResourceStrings.ak(), StringComparison.OrdinalIgnoreCase))
            lm.CurrentLayout = ResourceStrings.ak();

        PromptEntityOptions peo = new PromptEntityOptions(ResourceStrings.UL());
        peo.SetRejectMessage(ResourceStrings.Ul());
        // With exactMatch = true, only entities whose type is exactly Polyline can be picked. The
        // reject message is shown for anything else.
        peo.AddAllowedClass(typeof(Polyline), true);
        PromptEntityResult per = ed.GetEntity(peo);
        if (per.Status != PromptStatus.OK)
            return;

        TORRINOR.ConfigSflp config = StandardsManager.LoadConfig(null);
        // A positive DefaultWidth() is used as the label height. Otherwise
        // TableCommands.CalculateScale derives one from the picked polyline.
        double altura = DrawingSettings.DefaultWidth() > 0
            ? DrawingSettings.DefaultWidth()
            : TableCommands.CalculateScale(per.ObjectId);
        // Config defaults give the mode and prefix, and the area decimals are fixed at 2. The same
        // out message is shown as info on success and as an error on failure.
        if (AnnotateParcel(
            per.ObjectId, altura, config.ModoVerticeDefault, config.PrefijoVerticeDefault,
            2, out string error, ResourceStrings.C(), false))
        {
            LotTools.ShowInfo(error);
            return;
        }

        LotTools.ShowError(error);
    }

    /// <summary>Asigna al objeto los datos extendidos del predio con el valor indicado.</summary>
    private static void SetParcelXData(Entity entity, string value)
    {
        // Replaces the entity's xdata with an application-name entry (group 1001) and one string
        // (group 1000). AutoCAD accepts this only if that application name is already registered
        // in the RegAppTable.
        entity.XData = new ResultBuffer(
            new TypedValue(1001, ResourceStrings.UP()),
            new TypedValue(1000, value));
    }

    /// <summary>
    /// Creates, styles, appends and registers a single-line text and returns it. It matches AddText
    /// except that a failing AdjustAlignment is ignored instead of thrown.
    /// </summary>
    private static DBText CreateText(Database db, BlockTableRecord btr, Transaction t,
        string text, Point3d pos, double height, double rotation, short color,
        string layer, ObjectId styleId, TextHorizontalMode hMode, TextVerticalMode vMode)
    {
        DBText txt = new DBText
        {
            TextString = text,
            Height = height,
            Rotation = rotation,
            ColorIndex = color,
            Layer = layer,
            Position = pos,
            HorizontalMode = hMode,
            VerticalMode = vMode
        };

        if (!styleId.IsNull)
            txt.TextStyleId = styleId;

        // Any justification other than left/baseline places the text by AlignmentPoint, so it gets
        // the same point as Position. Left/baseline text is placed by Position alone.
        if (hMode != TextHorizontalMode.TextLeft || vMode != TextVerticalMode.TextBase)
            txt.AlignmentPoint = pos;

        btr.AppendEntity(txt);
        t.AddNewlyCreatedDBObject(txt, true);
        // AdjustAlignment needs the text to be database-resident, so it runs after AppendEntity
        // and AddNewlyCreatedDBObject. It recomputes Position from the alignment point.
        try { txt.AdjustAlignment(db); } catch { }
        return txt;
    }

    /// <summary>Dibuja el contorno escalado con sombreado semitransparente.</summary>
    public static void CreateHatchedAreaLabel()
    {
        // Uses the Hv pattern, for which AddHatch skips the pattern scale and angle, so the 1.0
        // and 0.0 here have no effect. The byte 127 is the Transparency alpha, roughly half way
        // between clear (0) and opaque (255).
        DrawScaledParcel(DrawingSettings.FourthLayerId(), DrawingSettings.MaxLength(),
                    162, 0.2, ResourceStrings.Hv(), 1.0,
                    41, 0.0, (byte)127);
    }

    /// <summary>Inserta la nota de superficie en m² y hectáreas y el perímetro.</summary>
    public static void CreateAreaNoteHectares()
    {
        // Unlike CreateAreaNote, this is guarded by IsLoaded() rather than IsReady(), and the
        // perimeter format is resolved from InitialCount().
        if (!DrawingSettings.IsLoaded()) return;
        if (DrawingSettings.FirstLayerId().IsNull) return;

        Document doc = Application.DocumentManager.MdiActiveDocument;
        if (doc == null) return;

        Database db = doc.Database;
        string format = DrawingSettings.ResolveLabel(DrawingSettings.InitialCount());

        using Transaction tr = db.TransactionManager.StartTransaction();
        if (tr.GetObject(DrawingSettings.FirstLayerId(), OpenMode.ForRead) is not Polyline pl)
            return;

        // The area appears twice: raw with the jF format, then divided by 10,000 with the jf
        // format. An area of 25,000 prints 2.5 as the second figure, which is hectares when
        // drawing units are metres.
        string areaText = ResourceStrings.Uv()
            + pl.Area.ToString(ResourceStrings.jF(), CultureInfo.InvariantCulture)
            + ResourceStrings.UW()
            + (pl.Area / 10000.0).ToString(ResourceStrings.jf(), CultureInfo.InvariantCulture)
            + ResourceStrings.Uw()
            + pl.Length.ToString(format, CultureInfo.InvariantCulture)
            + ResourceStrings.oB();

        // Placed 17 units below the Y used by CreateAreaNote, at text height 3.0, so both notes
        // can coexist at the same settings point.
        AddMText(db, tr, areaText,
            new Point3d(DrawingSettings.OffsetZ(), DrawingSettings.Tolerance() - 17, 0), 80, 3.0,
            5, ResourceStrings.Gm(), AttachmentPoint.MiddleCenter);

        tr.Commit();
    }

    /// <summary>Inserta la tabla de vértices en formato compacto.</summary>
    public static void CreateLegendLabel()
    {
        if (!DrawingSettings.IsLoaded()) return;

        TextAndTableSetup.BuildDrawingStandards();
        // Requests the compact layout with table style pA. Labels come from Code()/Identifier(),
        // distances use the format from InitialCount() and coordinates the one from MaxCount().
        InsertVertexTable(ResourceStrings.pA(),
                    DrawingSettings.Code(), DrawingSettings.Identifier(),
                    DrawingSettings.ResolveLabel(DrawingSettings.InitialCount()),
                    DrawingSettings.ResolveLabel(DrawingSettings.MaxCount()),
                    true);
    }

    /// <summary>Inserta la tabla de lados y coordenadas con los totales del predio.</summary>
    public static void CreateVertexTable()
    {
        if (!DrawingSettings.IsLoaded()) return;

        TextAndTableSetup.BuildDrawingStandards();
        if (DrawingSettings.FirstLayerId().IsNull) return;

        Document doc = Application.DocumentManager.MdiActiveDocument;
        if (doc == null) return;

        Database db = doc.Database;
        string format = DrawingSettings.ResolveLabel(DrawingSettings.InitialCount());
        string coordFormat = DrawingSettings.ResolveLabel(DrawingSettings.MaxCount());

        using Transaction tr = db.TransactionManager.StartTransaction();
        if (tr.GetObject(DrawingSettings.FirstLayerId(), OpenMode.ForRead) is not Polyline pl)
            return;

        List<Point2d> verts = GetVertices(pl);
        int n = verts.Count;
        // Fewer than three distinct vertices cannot form a parcel. The method returns inside the
        // using block, so the transaction is discarded.
        if (n < 3) return;

        BlockTableRecord btr = GetCurrentSpace(db, tr);
        // Both lookups return ObjectId.Null when the named style is absent. The IsNull checks
        // below then leave the table and cell defaults in place.
        ObjectId tableStyleId = GetTableStyleId(db, tr, ResourceStrings.pA());
        ObjectId textStyleId = GetTextStyleId(db, tr, ResourceStrings.GN());

        Table table = new Table();
        if (!tableStyleId.IsNull) {
            table.TableStyle = tableStyleId;
        }

        // Rows hold a title, a merged subtitle, a header row, one row per side and three total
        // rows. Four vertices give 4 + 6 = 10 rows by 5 columns.
        table.SetSize(n + 6, 5);
        table.Position = new Point3d(DrawingSettings.Width(), DrawingSettings.Radius(), 0);
        table.Layer = ResourceStrings.GQ();
        table.ColorIndex = 250;

        table.Cells[0, 0].TextString = ResourceStrings.UX();
        table.Cells[1, 0].TextString = ResourceStrings.Ux();
        // Merges the subtitle across all five columns, 0 to 4.
        table.MergeCells(CellRange.Create(table, 1, 0, 1, 4));
        table.Cells[2, 0].TextString = ResourceStrings.jA();
        table.Cells[2, 1].TextString = ResourceStrings.FE();
        table.Cells[2, 2].TextString = ResourceStrings.ja();
        table.Cells[2, 3].TextString = ResourceStrings.jb();
        table.Cells[2, 4].TextString = ResourceStrings.bG();

        // Side i runs from vertex i to vertex (i + 1) % n, so the last row closes the polygon back
        // to vertex 0. Data rows start at row 3, after the title, subtitle and headers.
        for (int i = 0; i < n; i++)
        {
            Point2d p0 = verts[i];
            Point2d p1 = verts[(i + 1) % n];
            double dist = p0.GetDistanceTo(p1);

            string lbl0 = VertexLabel(DrawingSettings.Code(), DrawingSettings.Identifier(), i);
            string lbl1 = VertexLabel(DrawingSettings.Code(), DrawingSettings.Identifier(), (i + 1) % n);

            int r = i + 3;
            table.Cells[r, 0].TextString = lbl0;
            table.Cells[r, 1].TextString = lbl0 + ResourceStrings.jC() + lbl1;
            // Lengths and coordinates are raw polyline values in drawing units, with no scale
            // factor applied. They use separate formats, from InitialCount() and MaxCount().
            table.Cells[r, 2].TextString = dist.ToString(format, CultureInfo.InvariantCulture);
            table.Cells[r, 3].TextString = p0.X.ToString(coordFormat, CultureInfo.InvariantCulture);
            table.Cells[r, 4].TextString = p0.Y.ToString(coordFormat, CultureInfo.InvariantCulture);
        }

        // The three total rows follow directly after the n data rows. Five vertices put them at
        // rows 8, 9 and 10.
        int rTitleArea = n + 3;
        int rArea = n + 4;
        int rPerimeter = n + 5;

        table.Cells[rTitleArea, 0].TextString = ResourceStrings.UY();
        // Each total row merges columns 0–2 for its caption and 3–4 for its value. The value is
        // written into column 3, the anchor cell of the right-hand merge.
        table.MergeCells(CellRange.Create(table, rTitleArea, 0, rTitleArea, 2));
        table.MergeCells(CellRange.Create(table, rTitleArea, 3, rTitleArea, 4));
        // The first total row shows the number returned by DrawingSettings.Opacity(), formatted
        // like the area. The two rows after it show the polyline's own Area and Length.
        table.Cells[rTitleArea, 3].TextString = DrawingSettings.Opacity().ToString(ResourceStrings.jF(), CultureInfo.InvariantCulture);

        table.Cells[rArea, 0].TextString = ResourceStrings.Uy();
        table.MergeCells(CellRange.Create(table, rArea, 0, rArea, 2));
        table.MergeCells(CellRange.Create(table, rArea, 3, rArea, 4));
        table.Cells[rArea, 3].TextString = pl.Area.ToString(ResourceStrings.jF(), CultureInfo.InvariantCulture);

        table.Cells[rPerimeter, 0].TextString = ResourceStrings.UZ();
        table.MergeCells(CellRange.Create(table, rPerimeter, 0, rPerimeter, 2));
        table.MergeCells(CellRange.Create(table, rPerimeter, 3, rPerimeter, 4));
        table.Cells[rPerimeter, 3].TextString = pl.Length.ToString(ResourceStrings.jF(), CultureInfo.InvariantCulture);

        // The five column widths sum to 100 drawing units.
        double[] cw = { 15, 20, 20, 22.5, 22.5 };
        for (int c = 0; c < cw.Length; c++)
            table.Columns[c].Width = cw[c];

        for (int r = 0; r < n + 6; r++)
        {
            // The first two rows (title and subtitle) are 5 units high and all other rows 4. Every
            // cell gets text height 2, centred.
            table.Rows[r].Height = r <= 1 ? 5.0 : 4.0;
            for (int c = 0; c < 5; c++)
            {
                if (!textStyleId.IsNull)
                    table.Cells[r, c].TextStyleId = textStyleId;

                table.Cells[r, c].TextHeight = 2;
                table.Cells[r, c].Alignment = CellAlignment.MiddleCenter;
            }
        }

        // GenerateLayout runs after the sizes and contents are set and before the table is
        // appended, so the table enters the drawing already laid out.
        table.GenerateLayout();
        btr.AppendEntity(table);
        tr.AddNewlyCreatedDBObject(table, true);

        tr.Commit();
    }

    /// <summary>Inserta la tabla de linderos con los cuatro tramos configurados.</summary>
    public static void CreateBoundaryTable()
    {
        if (!DrawingSettings.IsLoaded()) return;
        if (DrawingSettings.FirstLayerId().IsNull) return;

        Document doc = Application.DocumentManager.MdiActiveDocument;
        if (doc == null) return;

        Database db = doc.Database;

        using Transaction tr = db.TransactionManager.StartTransaction();
        if (tr.GetObject(DrawingSettings.FirstLayerId(), OpenMode.ForRead) is not Polyline pl)
            return;

        List<Point2d> verts = GetVertices(pl);
        // A degenerate polyline leaves the boundary table undrawn.
        if (verts.Count < 3) return;

        // Each boundary length is the polygon path between two 1-based vertex numbers taken from
        // DrawingSettings. An out-of-range pair yields 0, as PathLength shows.
        double length1 = PathLength(verts, DrawingSettings.MajorVersion(), DrawingSettings.MinorVersion());
        double length2 = PathLength(verts, DrawingSettings.BuildNumber(), DrawingSettings.RevisionNumber());
        double length3 = PathLength(verts, DrawingSettings.SortOrder(), DrawingSettings.Priority());
        double length4 = PathLength(verts, DrawingSettings.Rank(), DrawingSettings.Level());

        BlockTableRecord btr = GetCurrentSpace(db, tr);
        ObjectId tableStyleId = GetTableStyleId(db, tr, ResourceStrings.pA());
        ObjectId textStyleId = GetTextStyleId(db, tr, ResourceStrings.GN());

        // X is moved 110 to the left of Precision(), which is the sum of the column widths set
        // below, and Y is moved 26 up from Threshold().
        Point3d insertPoint = new Point3d(DrawingSettings.Precision() - 110.0, DrawingSettings.Threshold() + 26.0, 0);

        // Tabla pequeña: 1 fila de título, 1 de encabezados y 4 de datos.
        Table table = new Table();
        if (!tableStyleId.IsNull) {
            table.TableStyle = tableStyleId;
        }

        table.SetSize(6, 4);
        table.Position = insertPoint;
        table.Layer = ResourceStrings.GQ();
        table.ColorIndex = 250;

        // Fila 0: Título
        table.Cells[0, 0].TextString = ResourceStrings.Uz();

        // Fila 1: Encabezados
        table.Cells[1, 0].TextString = ResourceStrings.lH();
        table.Cells[1, 1].TextString = ResourceStrings.uA();
        table.Cells[1, 2].TextString = ResourceStrings.ua();
        table.Cells[1, 3].TextString = ResourceStrings.uB();

        // Filas 2-5: un tramo por lindero
        var data = new (string Side, string From, string To, double Length, string Neighbor)[]
        {
            (ResourceStrings.bG(), DrawingSettings.PrimaryLabel(), DrawingSettings.SecondaryLabel(), length1, DrawingSettings.Description()),
            (ResourceStrings.ub(), DrawingSettings.TertiaryLabel(), DrawingSettings.Caption(), length2, DrawingSettings.Comment()),
            (ResourceStrings.jb(), DrawingSettings.Footer(), DrawingSettings.Header(), length3, DrawingSettings.Notes()),
            (ResourceStrings.uC(), DrawingSettings.Prefix(), DrawingSettings.Suffix(), length4, DrawingSettings.Summary())
        };

        for (int i = 0; i < data.Length; i++)
        {
            int r = i + 2;
            table.Cells[r, 0].TextString = data[i].Side;
            // The from and to values are setting strings, not labels derived from vertex indices.
            // Changing the vertex order therefore does not change this column.
            table.Cells[r, 1].TextString = data[i].From + ResourceStrings.jC() + data[i].To;
            table.Cells[r, 2].TextString = data[i].Length.ToString(ResourceStrings.jF(), CultureInfo.InvariantCulture);
            // A null neighbour string is replaced by ResourceStrings.C(), so the cell is always
            // given a string.
            table.Cells[r, 3].TextString = data[i].Neighbor ?? ResourceStrings.C();
        }

        // Ancho total = 110
        double[] cw = { 15, 15, 15, 65 };
        for (int c = 0; c < cw.Length; c++)
            table.Columns[c].Width = cw[c];

        // Formatear celdas
        for (int r = 0; r < 6; r++)
        {
            table.Rows[r].Height = r <= 1 ? 5.0 : 4.0;
            for (int c = 0; c < 4; c++)
            {
                if (!textStyleId.IsNull)
                    table.Cells[r, c].TextStyleId = textStyleId;

                table.Cells[r, c].TextHeight = 2;
                table.Cells[r, c].Alignment = CellAlignment.MiddleCenter;
            }
        }

        table.GenerateLayout();

        btr.AppendEntity(table);
        tr.AddNewlyCreatedDBObject(table, true);
        tr.Commit();
    }

    /// <summary>Dibuja el contorno escalado en el centro de la ventana gráfica y lo sombrea.</summary>
    private static void DrawScaledParcel(ObjectId viewportId, double scale, short outlineColor, double outlineWidth,
        string hatchPattern, double hatchScale, short hatchColor, double hatchAngle, byte? hatchTransparency)
    {
        // scale <= 0 is rejected here because it becomes the divisor in factor = 1000 / scale.
        if (DrawingSettings.FirstLayerId().IsNull || viewportId.IsNull || scale <= 0)
            return;

        Document doc = Application.DocumentManager.MdiActiveDocument;
        if (doc == null) return;

        Database db = doc.Database;

        using Transaction tr = db.TransactionManager.StartTransaction();
        if (tr.GetObject(DrawingSettings.FirstLayerId(), OpenMode.ForRead) is not Polyline pl)
            return;
        // The id must open as a Viewport, whose centre becomes the drawing target. Any other
        // object ends the command without drawing.
        if (tr.GetObject(viewportId, OpenMode.ForRead) is not Viewport viewport)
            return;

        List<Point2d> verts = GetVertices(pl);
        if (verts.Count < 3) return;

        BlockTableRecord btr = GetCurrentSpace(db, tr);
        // The factor is the inverse of the scale over 1000. Scale 500 gives 2, scale 1000 gives 1
        // and scale 2000 gives 0.5.
        double factor = 1000.0 / scale;
        // The settings point (OffsetX, OffsetY) is the source point that lands on the viewport
        // centre. Parcel geometry is placed relative to it, not to its own extents.
        Point3d basePoint = new Point3d(DrawingSettings.OffsetX(), DrawingSettings.OffsetY(), 0);
        Point3d center = new Point3d(viewport.CenterPoint.X, viewport.CenterPoint.Y, 0);

        Polyline outline = CreateScaledPolyline(verts, basePoint, center, factor, outlineColor, outlineWidth);
        btr.AppendEntity(outline);
        tr.AddNewlyCreatedDBObject(outline, true);
        // The hatch is added after the outline has an ObjectId, because AddHatch builds its loop
        // from the boundary's database id.
        AddHatch(db, btr, tr, outline.ObjectId, hatchPattern, hatchScale, hatchColor, hatchAngle, hatchTransparency);

        tr.Commit();
    }

    /// <summary>Dibuja el contorno escalado con medidas de lados, marcas y rótulos de vértices y cotas angulares.</summary>
    private static void DrawAnnotatedParcel(bool useViewport, ObjectId viewportId, Point3d origin, double scale,
        string labelMode, string labelPrefix, string distanceFormat, short outlineColor, double outlineWidth,
        string hatchPattern, double hatchScale, short hatchColor, double hatchAngle, byte? hatchTransparency,
        bool drawLabels)
    {
        if (DrawingSettings.FirstLayerId().IsNull || scale <= 0)
            return;

        Document doc = Application.DocumentManager.MdiActiveDocument;
        if (doc == null) return;

        Database db = doc.Database;
        // Two system variables, named by resource strings, are set before the transaction. They
        // are not restored afterwards, so they stay changed for the rest of the session.
        Application.SetSystemVariable(ResourceStrings.UN(), 1);
        Application.SetSystemVariable(ResourceStrings.Un(), 1.0);

        using Transaction tr = db.TransactionManager.StartTransaction();
        if (tr.GetObject(DrawingSettings.FirstLayerId(), OpenMode.ForRead) is not Polyline pl)
            return;

        // The fixed origin is used unless useViewport is true. In that case the viewport centre
        // replaces it, and an unusable viewport id aborts the drawing.
        Point3d center = origin;
        if (useViewport)
        {
            if (viewportId.IsNull || tr.GetObject(viewportId, OpenMode.ForRead) is not Viewport viewport)
                return;

            center = new Point3d(viewport.CenterPoint.X, viewport.CenterPoint.Y, 0);
        }

        List<Point2d> sourceVerts = GetVertices(pl);
        int n = sourceVerts.Count;
        if (n < 3) return;

        BlockTableRecord btr = GetCurrentSpace(db, tr);
        ObjectId textStyleId = GetTextStyleId(db, tr, ResourceStrings.GN());
        double factor = 1000.0 / scale;
        Point3d basePoint = new Point3d(DrawingSettings.OffsetX(), DrawingSettings.OffsetY(), 0);

        Polyline outline = CreateScaledPolyline(sourceVerts, basePoint, center, factor, outlineColor, outlineWidth);
        btr.AppendEntity(outline);
        tr.AddNewlyCreatedDBObject(outline, true);
        AddHatch(db, btr, tr, outline.ObjectId, hatchPattern, hatchScale, hatchColor, hatchAngle, hatchTransparency);

        // Vertices are re-read from the scaled outline, so every label position below is in drawn
        // coordinates. The loops still use n, the count from the source polyline.
        List<Point2d> verts = GetVertices(outline);
        // The winding of the drawn outline steers the offset fallback. Uniform scaling and
        // displacement do not change its sign.
        bool isCW = SignedArea(verts) < 0;
        // Inner points, 3.5 units inside, later carry the angle dimension text. Outer points, 3.5
        // units outside, carry the vertex names.
        List<Point2d> innerPoints = OffsetVertices(outline, verts, 3.5, true, isCW);
        List<Point2d> outerPoints = OffsetVertices(outline, verts, 3.5, false, isCW);

        // --- MEDIDAS DE LADOS Y MARCAS DE VÉRTICES ---
        for (int i = 0; i < n; i++)
        {
            Point2d pCurrent = verts[i];
            Point2d pNext = verts[(i + 1) % n];
            // Drawn distances are divided by the factor to report the real side length. A drawn
            // side of 20 at factor 2 prints as 10.
            double dist = pCurrent.GetDistanceTo(pNext) / factor;

            double angle = Math.Atan2(pNext.Y - pCurrent.Y, pNext.X - pCurrent.X);
            // Atan2 returns (−π, π], so adding 2π maps the direction into [0, 2π). A side pointing
            // south becomes 270° rather than −90°.
            if (angle < 0) angle += 2 * Math.PI;
            double rawDegrees = angle * 180 / Math.PI;

            // Orientación legible del texto
            double viewDegrees = rawDegrees >= 0 && rawDegrees <= 90
                ? 90 - rawDegrees
                : 450 - rawDegrees;
            if (viewDegrees >= 360) viewDegrees -= 360;

            Point2d mid = new Point2d((pCurrent.X + pNext.X) / 2.0, (pCurrent.Y + pNext.Y) / 2.0);
            // textAngle is the heading minus 90°, so sin and cos give an offset perpendicular to
            // the side. An eastward side (heading 90°) puts the label 5 units above its midpoint,
            // and a westward side (heading 270°) puts it 5 units below.
            double textAngle = (viewDegrees - 90.0) * Math.PI / 180.0;
            Point3d labelPt = new Point3d(
                mid.X + 5.0 * Math.Sin(textAngle),
                mid.Y + 5.0 * Math.Cos(textAngle), 0);
            Point3d qtyPt = new Point3d(
                mid.X + 15.0 * Math.Sin(textAngle),
                mid.Y + 15.0 * Math.Cos(textAngle), 0);

            // Headings from 180° to 360° cover raw side directions in (90°, 270°]. Their text is
            // turned by −π so it does not read upside down: a westward side drawn at 180° gets
            // rotation 0.
            bool isFlipped = viewDegrees >= 180 && viewDegrees <= 360;
            double finalAngle = isFlipped ? angle - Math.PI : angle;

            // Flipping the text also switches its vertical mode from top to bottom. The text then
            // stays on the labelPt side of its anchor after the 180° turn.
            AddText(db, btr, tr, dist.ToString(distanceFormat, CultureInfo.InvariantCulture) + ResourceStrings.Gh(),
                labelPt, 3.0, finalAngle, 250, ResourceStrings.Gm(), textStyleId,
                TextHorizontalMode.TextCenter,
                isFlipped ? TextVerticalMode.TextBottom : TextVerticalMode.TextTop);

            if (drawLabels)
            {
                // The second text uses the same rotation but always TextTop. It sits 15 units from
                // the midpoint, 10 beyond the length label.
                AddText(db, btr, tr, ResourceStrings.uc(), qtyPt,
                    3.0, finalAngle, 112,
                    ResourceStrings.Gm(), textStyleId,
                    TextHorizontalMode.TextCenter,
                    TextVerticalMode.TextTop);
            }

            // Each vertex gets a radius-1 circle, filled by a hatch in colour 1 with the Hv
            // pattern and no transparency.
            Circle startPointMarker = new Circle(new Point3d(pCurrent.X, pCurrent.Y, 0),
                Vector3d.ZAxis, 1.0)
            {
                Layer = ResourceStrings.PS(),
                ColorIndex = 6
            };
            btr.AppendEntity(startPointMarker);
            tr.AddNewlyCreatedDBObject(startPointMarker, true);
            AddHatch(db, btr, tr, startPointMarker.ObjectId,
                        ResourceStrings.Hv(), 1.0, 1, 0.0,
                        null);
        }

        // --- RÓTULOS DE VÉRTICES (EXTERIORES) ---
        for (int i = 0; i < n; i++)
        {
            string labelText = VertexLabel(labelMode, labelPrefix, i);
            Point3d pt = new Point3d(outerPoints[i].X, outerPoints[i].Y, 0);

            // Vertex names are always horizontal (rotation 0), at height 3.5, with middle
            // justification at the outer offset point. The label prefix matters only in the
            // numbered mode of VertexLabel.
            AddText(db, btr, tr, labelText, pt,
                        3.5, 0, 250,
                        ResourceStrings.Gm(), textStyleId,
                        TextHorizontalMode.TextMid,
                        TextVerticalMode.TextBase);
        }

        // --- ÁNGULOS ---
        for (int i = 0; i < n; i++)
        {
            Point3d vertex = new Point3d(verts[i].X, verts[i].Y, 0);
            Point3d next = new Point3d(verts[(i + 1) % n].X, verts[(i + 1) % n].Y, 0);
            Point3d prev = new Point3d(verts[(i - 1 + n) % n].X, verts[(i - 1 + n) % n].Y, 0);
            Point3d textPt = new Point3d(innerPoints[i].X, innerPoints[i].Y, 0);

            double startAngle = Math.Atan2(textPt.Y - vertex.Y, textPt.X - vertex.X);
            if (startAngle < 0) startAngle += 2 * Math.PI;

            // The dimension has its centre at the vertex and arms toward the next and previous
            // vertices. Passing the inner point as the arc point makes it measure the angle on the
            // interior side.
            Point3AngularDimension ad = new Point3AngularDimension(
                vertex, next, prev, textPt,
                ResourceStrings.C(), db.Dimstyle)
            {
                Layer = ResourceStrings.PS(),
                ColorIndex = 250,
                Dimtxt = 1.5,
                Dimasz = 1.0,
                Dimgap = 1.0,
                Dimse1 = true,
                Dimse2 = true,
                Dimtad = startAngle < Math.PI ? 1 : 4,
                Dimtih = false,
                Dimtix = true,
                Dimaunit = 1,
                Dimadec = 4
            };

            if (!textStyleId.IsNull)
            {
                ad.TextStyleId = textStyleId;
            }

            btr.AppendEntity(ad);
            tr.AddNewlyCreatedDBObject(ad, true);
        }

        tr.Commit();
    }

    /// <summary>Inserta la tabla de vértices con ángulos internos y la nota de superficie.</summary>
    private static void InsertVertexTable(string tableStyleName, string labelMode, string labelPrefix,
        string distanceFormat, string coordFormat, bool compact)
    {
        if (DrawingSettings.FirstLayerId().IsNull) return;

        Document doc = Application.DocumentManager.MdiActiveDocument;
        if (doc == null) return;

        Database db = doc.Database;

        using Transaction tr = db.TransactionManager.StartTransaction();
        if (tr.GetObject(DrawingSettings.FirstLayerId(), OpenMode.ForRead) is not Polyline pl)
            return;

        List<Point2d> verts = GetVertices(pl);
        int n = verts.Count;
        if (n < 3) return;

        // The winding is computed once and passed to InteriorAngle, so every angle is measured on
        // the inside of the polygon whichever way it was drawn.
        bool isCW = SignedArea(verts) < 0;
        BlockTableRecord btr = GetCurrentSpace(db, tr);
        ObjectId tableStyleId = GetTableStyleId(db, tr, tableStyleName);
        ObjectId textStyleId = GetTextStyleId(db, tr, ResourceStrings.GN());
        Point3d insertPoint = new Point3d(DrawingSettings.Width(), DrawingSettings.Radius(), 0);

        Table table = new Table();
        if (!tableStyleId.IsNull)
        {
            table.TableStyle = tableStyleId;
        }

        // The table has a title row, a header row, n side rows and one total row, with 6 columns.
        // Four vertices give 7 rows.
        table.SetSize(n + 3, 6);
        table.Position = insertPoint;
        table.Layer = ResourceStrings.GQ();
        table.ColorIndex = 250;

        table.Cells[0, 0].TextString = ResourceStrings.uD();
        table.Cells[1, 0].TextString = ResourceStrings.jA();
        table.Cells[1, 1].TextString = ResourceStrings.FE();
        table.Cells[1, 2].TextString = ResourceStrings.ja();
        table.Cells[1, 3].TextString = ResourceStrings.ud();
        table.Cells[1, 4].TextString = ResourceStrings.jb();
        table.Cells[1, 5].TextString = ResourceStrings.bG();

        for (int i = 0; i < n; i++)
        {
            Point2d pPrev = verts[(i - 1 + n) % n];
            Point2d pCurr = verts[i];
            Point2d pNext = verts[(i + 1) % n];
            double dist = pCurr.GetDistanceTo(pNext);
            double interior = InteriorAngle(pPrev, pCurr, pNext, isCW);

            string lbl0 = VertexLabel(labelMode, labelPrefix, i);
            string lbl1 = VertexLabel(labelMode, labelPrefix, (i + 1) % n);

            int r = i + 2;
            table.Cells[r, 0].TextString = lbl0;
            table.Cells[r, 1].TextString = lbl0 + ResourceStrings.jC() + lbl1;
            table.Cells[r, 2].TextString = dist.ToString(distanceFormat, CultureInfo.InvariantCulture);
            // FormatDms shows each interior angle in degrees, minutes and seconds. Exact right
            // angles get their own fixed text.
            table.Cells[r, 3].TextString = FormatDms(interior);
            table.Cells[r, 4].TextString = pCurr.X.ToString(coordFormat, CultureInfo.InvariantCulture);
            table.Cells[r, 5].TextString = pCurr.Y.ToString(coordFormat, CultureInfo.InvariantCulture);
        }

        int rPerimTotal = n + 2;
        table.Cells[rPerimTotal, 0].TextString = ResourceStrings.jG();
        table.MergeCells(CellRange.Create(table, rPerimTotal, 0, rPerimTotal, 1));
        // The total row holds the polyline's Length followed by the uE suffix. Its label spans
        // columns 0–1, and columns 4–5 are merged and left blank.
        table.Cells[rPerimTotal, 2].TextString = pl.Length.ToString(distanceFormat, CultureInfo.InvariantCulture) + ResourceStrings.uE();
        // The expected interior-angle sum is (n − 2) × 180. A pentagon gives 540, which acts as a
        // check against the angles listed above.
        table.Cells[rPerimTotal, 3].TextString = string.Format(ResourceStrings.ue(), (n - 2) * 180);
        table.MergeCells(CellRange.Create(table, rPerimTotal, 4, rPerimTotal, 5));

        if (compact)
        {
            // In compact mode the widths sum to 105, the first two rows are 5 units high and the
            // rest 4, with text height 2 in every cell.
            double[] cw = { 15, 15, 15, 20, 20, 20 };
            for (int c = 0; c < 6; c++)
                table.Columns[c].Width = cw[c];

            for (int r = 0; r < n + 3; r++)
            {
                table.Rows[r].Height = r <= 1 ? 5.0 : 4.0;
                for (int c = 0; c < 6; c++)
                {
                    if (!textStyleId.IsNull)
                        table.Cells[r, c].TextStyleId = textStyleId;

                    table.Cells[r, c].TextHeight = 2;
                    table.Cells[r, c].Alignment = CellAlignment.MiddleCenter;
                }
            }
        }
        else
        {
            // In the wide layout the widths sum to 260 and every row is 10 units high. The title
            // gets text height 6 and the other rows 4.5.
            double[] cw = { 30, 40, 40, 50, 50, 50 };
            for (int c = 0; c < 6; c++)
                table.Columns[c].Width = cw[c];

            for (int r = 0; r < n + 3; r++)
            {
                table.Rows[r].Height = 10.0;
                for (int c = 0; c < 6; c++)
                {
                    if (!textStyleId.IsNull)
                        table.Cells[r, c].TextStyleId = textStyleId;

                    table.Cells[r, c].TextHeight = r == 0 ? 6.0 : 4.5;
                    table.Cells[r, c].Alignment = CellAlignment.MiddleCenter;
                }
            }
        }

        table.GenerateLayout();

        // Only the wide table is scaled, about its insertion point, by Pitch / 260. Because its
        // widths sum to 260, its final width equals Pitch(): Pitch 130 halves it to 130 units. A
        // zero or negative Pitch leaves it unscaled.
        if (!compact && DrawingSettings.Pitch() > 0)
        {
            double tableScale = DrawingSettings.Pitch() / 260.0;
            table.TransformBy(Matrix3d.Scaling(tableScale, insertPoint));
        }

        btr.AppendEntity(table);
        tr.AddNewlyCreatedDBObject(table, true);

        // The compact note adds the area divided by 10,000 (25,000 becomes 2.5). The wide note
        // shows only the raw area and the perimeter.
        string summaryText = compact
            ? ResourceStrings.uG()
                + pl.Area.ToString(ResourceStrings.jF(), CultureInfo.InvariantCulture)
                + ResourceStrings.UW()
                + (pl.Area / 10000.0).ToString(ResourceStrings.jf(), CultureInfo.InvariantCulture)
                + ResourceStrings.Uw()
                + pl.Length.ToString(distanceFormat, CultureInfo.InvariantCulture)
                + ResourceStrings.oB()
            : ResourceStrings.uF()
                + pl.Area.ToString(ResourceStrings.jF(), CultureInfo.InvariantCulture)
                + ResourceStrings.uf()
                + pl.Length.ToString(distanceFormat, CultureInfo.InvariantCulture)
                + ResourceStrings.oB();

        // TopLeft attachment pins the note's upper-left corner at (Diameter, Length). Unlike the
        // area-note commands, it goes on layer GQ.
        AddMText(db, tr, summaryText,
            new Point3d(DrawingSettings.Diameter(), DrawingSettings.Length(), 0), 80, 2.5,
            5, ResourceStrings.GQ(), AttachmentPoint.TopLeft);

        tr.Commit();
    }

    /// <summary>Orienta la polilínea en sentido antihorario si aún no tiene datos de sentido.</summary>
    public static void EnsureParcelXData(ObjectId polylineId)
    {
        if (polylineId.IsNull || polylineId.IsErased)
            return;

        Document doc = Application.DocumentManager.MdiActiveDocument;
        if (doc == null)
            return;

        // hasXData is true only when the polyline opens, is not erased and already carries xdata
        // for application ug. TryOrientPolyline writes exactly that tag.
        bool hasXData = false;
        using (Transaction tr = doc.Database.TransactionManager.StartTransaction())
        {
            if (tr.GetObject(polylineId, OpenMode.ForRead) is Polyline pl && !pl.IsErased)
            {
                using (ResultBuffer rb = pl.GetXDataForApplication(ResourceStrings.ug()))
                {
                    hasXData = rb != null;
                }
            }

            // The transaction only reads, so committing leaves the drawing unchanged and closes it
            // before the orientation call below opens its own.
            tr.Commit();
        }

        // Untagged polylines are reoriented counter-clockwise. A tagged polyline keeps the order
        // and direction the user chose in TryOrientPolyline.
        if (!hasXData)
            TextAndTableSetup.OrientPolylineCounterClockwise(polylineId);
    }

    /// <summary>Reordena los vértices a partir del vértice y el sentido que indica el usuario.</summary>
    public static bool TryOrientPolyline(ObjectId polylineId, out string message)
    {
        // Every return path, including the catch, overwrites message, so callers always get text
        // matching the boolean result.
        message = ResourceStrings.C();
        if (polylineId.IsNull || polylineId.IsErased)
        {
            message = ResourceStrings.uH();
            return false;
        }

        Document doc = Application.DocumentManager.MdiActiveDocument;
        if (doc == null)
        {
            message = ResourceStrings.Um();
            return false;
        }

        Database db = doc.Database;
        Editor ed = doc.Editor;

        try
        {
            LabelTools.FocusAutoCad();
            // The document lock covers the layout switch, both prompts and the write transaction.
            // The read transaction is committed before the prompts start, so no transaction is
            // open while the user picks.
            using (doc.LockDocument())
            {
                LayoutManager lm = LayoutManager.Current;
                if (!lm.CurrentLayout.Equals(ResourceStrings.ak(), StringComparison.OrdinalIgnoreCase))
                    lm.CurrentLayout = ResourceStrings.ak();

                List<Point2d> verts;
                using (Transaction tr = db.TransactionManager.StartTransaction())
                {
                    // Fewer than three raw vertices fail here. The check after GetVertices catches
                    // polylines that fall below three only once repeated points are removed.
                    if (tr.GetObject(polylineId, OpenMode.ForRead) is not Polyline pl || pl.NumberOfVertices < 3)
                    {
                        message = ResourceStrings.uh();
                        return false;
                    }

                    verts = GetVertices(pl);
                    tr.Commit();
                }

                int n = verts.Count;
                if (n < 3)
                {
                    message = ResourceStrings.uI();
                    return false;
                }

                PromptPointResult startResult = ed.GetPoint(new PromptPointOptions(ResourceStrings.ui()));
                if (startResult.Status != PromptStatus.OK)
                {
                    message = ResourceStrings.TI();
                    return false;
                }

                Point2d picked = new Point2d(startResult.Value.X, startResult.Value.Y);
                int startIndex = 0;
                double bestDistance = double.MaxValue;
                // Picks the vertex nearest the picked point. On equal distances the earlier index
                // is kept because the comparison is strict.
                for (int i = 0; i < n; i++)
                {
                    double d = verts[i].GetDistanceTo(picked);
                    if (d < bestDistance)
                    {
                        bestDistance = d;
                        startIndex = i;
                    }
                }

                Point2d start = verts[startIndex];
                Point2d next = verts[(startIndex + 1) % n];
                Point2d prev = verts[(startIndex - 1 + n) % n];

                // A dashed rubber band from the start vertex guides the second pick. AllowNone
                // lets Enter through as PromptStatus.None, while Esc and other statuses fail
                // below.
                PromptPointOptions directionOptions = new PromptPointOptions(ResourceStrings.uJ())
                {
                    BasePoint = new Point3d(start.X, start.Y, 0),
                    UseBasePoint = true,
                    UseDashedLine = true,
                    AllowNone = true
                };
                PromptPointResult directionResult = ed.GetPoint(directionOptions);
                if (directionResult.Status != PromptStatus.OK && directionResult.Status != PromptStatus.None)
                {
                    message = ResourceStrings.TI();
                    return false;
                }

                bool isCW = SignedArea(verts) < 0;
                bool forward;
                if (directionResult.Status == PromptStatus.None)
                {
                    // Without a direction, forward equals isCW: a clockwise list keeps its order
                    // and a counter-clockwise one is reversed. The result is therefore always
                    // clockwise, starting at the picked vertex.
                    forward = isCW;
                }
                else
                {
                    Vector2d direction = new Vector2d(directionResult.Value.X - start.X, directionResult.Value.Y - start.Y);
                    // A pick within 1e-6 of the start vertex has no usable direction and is
                    // treated like Enter.
                    if (direction.Length < 1e-6)
                    {
                        forward = isCW;
                    }
                    else
                    {
                        direction = direction.GetNormal();
                        Vector2d toNext = (next - start).GetNormal();
                        Vector2d toPrev = (prev - start).GetNormal();
                        // The direction is compared with the unit vectors toward the next and
                        // previous vertices, and the larger projection wins. An exact tie counts
                        // as forward.
                        forward = direction.DotProduct(toNext) >= direction.DotProduct(toPrev);
                    }
                }

                List<Point2d> reordered = new List<Point2d>(n);
                for (int j = 0; j < n; j++)
                {
                    // Adding 2n keeps the backward index non-negative before the modulo. With n =
                    // 4 and startIndex = 1, backward gives 1, 0, 3, 2.
                    int index = forward ? (startIndex + j) % n : (startIndex - j + n * 2) % n;
                    reordered.Add(verts[index]);
                }

                // The winding of the new order decides which string is written to the xdata and
                // which word the final message uses.
                bool reorderedCW = SignedArea(reordered) < 0;
                using (Transaction tr = db.TransactionManager.StartTransaction())
                {
                    if (tr.GetObject(polylineId, OpenMode.ForWrite) is Polyline pl)
                    {
                        int count = pl.NumberOfVertices;
                        int shared = Math.Min(count, reordered.Count);
                        for (int k = 0; k < shared; k++)
                        {
                            // Existing vertices are overwritten in place and every bulge is set to
                            // 0, so any arc segment of the polyline becomes a straight side.
                            pl.SetPointAt(k, reordered[k]);
                            pl.SetBulgeAt(k, 0);
                        }

                        for (int k = count; k < reordered.Count; k++)
                            pl.AddVertexAt(k, reordered[k], 0, 0, 0);

                        // Trailing vertices beyond the deduplicated count are removed. This
                        // happens when GetVertices dropped repeated or closing points; the loop
                        // never goes below one vertex.
                        while (pl.NumberOfVertices > reordered.Count && pl.NumberOfVertices > 1)
                            pl.RemoveVertexAt(pl.NumberOfVertices - 1);

                        // The polyline is forced closed, because the reordered list no longer
                        // repeats its first point at the end.
                        pl.Closed = true;
                        // The application name must be in the RegAppTable before xdata using it is
                        // assigned, otherwise AutoCAD rejects the assignment.
                        TORRINOR.VinculoNorteGrilla.AsegurarRegApp(db, tr, ResourceStrings.ug());
                        pl.XData = new ResultBuffer(
                            new TypedValue(1001, ResourceStrings.ug()),
                            new TypedValue(1000, reorderedCW ? ResourceStrings.jT() : ResourceStrings.kb()));
                    }

                    tr.Commit();
                }

                // Refreshes the display after the commit so the new start vertex is visible at
                // once.
                ed.UpdateScreen();
                ed.Regen();
                string sense = reorderedCW ? ResourceStrings.uK() : ResourceStrings.uj();
                message = ResourceStrings.uk() + sense + ResourceStrings.uL();
                LotTools.ShowInfo(message);
                return true;
            }
        }
        catch (System.Exception ex)
        {
            message = ResourceStrings.ul() + ex.Message;
            return false;
        }
    }

    /// <summary>Inserta en el modelo la tabla de vértices de la polilínea de la página indicada.</summary>
    public static bool TryLabelPolylineWithTable(PageSettings settings, out string message)
    {
        message = ResourceStrings.C();
        if (settings.Anchor.IsNull || settings.Anchor.IsErased)
        {
            message = ResourceStrings.uH();
            return false;
        }

        Document doc = Application.DocumentManager.MdiActiveDocument;
        if (doc == null)
        {
            message = ResourceStrings.Um();
            return false;
        }

        try
        {
            LabelTools.FocusAutoCad();
            using (doc.LockDocument())
            {
                Database db = doc.Database;
                Editor ed = doc.Editor;
                LayoutManager lm = LayoutManager.Current;
                if (!lm.CurrentLayout.Equals(ResourceStrings.ak(), StringComparison.OrdinalIgnoreCase))
                    lm.CurrentLayout = ResourceStrings.ak();

                TextAndTableSetup.BuildDrawingStandards();
                // Orientation runs before the vertices are read in the transaction below, so the
                // table follows the final order. An untagged anchor is reoriented
                // counter-clockwise.
                EnsureParcelXData(settings.Anchor);

                PromptPointResult ppr = ed.GetPoint(new PromptPointOptions(ResourceStrings.uM()));
                if (ppr.Status != PromptStatus.OK)
                {
                    message = ResourceStrings.um();
                    return false;
                }

                // A positive MinimumLength() is the scale. Otherwise Enabled() picks 1000 or 200,
                // and the factor below becomes 1 or 0.2.
                double scale = settings.MinimumLength > 0
                    ? settings.MinimumLength
                    : settings.Enabled ? 1000.0 : 200.0;
                // Here the factor is scale / 1000, the reverse of DrawScaledParcel: scale 200
                // gives 0.2 and shrinks all table dimensions to a fifth.
                double factor = scale / 1000.0;
                string distanceFormat = DrawingSettings.ResolveLabel(settings.Width);
                string coordFormat = DrawingSettings.ResolveLabel(settings.Height);

                using (Transaction tr = db.TransactionManager.StartTransaction())
                {
                    if (tr.GetObject(settings.Anchor, OpenMode.ForRead) is not Polyline pl || pl.NumberOfVertices < 3)
                    {
                        message = ResourceStrings.uN();
                        return false;
                    }

                    List<Point2d> verts = GetVertices(pl);
                    int n = verts.Count;
                    bool isCW = SignedArea(verts) < 0;
                    double area = pl.Area;
                    double perimeter = pl.Length;

                    // The table always goes to model space, whatever layout is current, unlike the
                    // helpers that use GetCurrentSpace.
                    BlockTableRecord modelSpace = (BlockTableRecord)tr.GetObject(
                        SymbolUtilityServices.GetBlockModelSpaceId(db), OpenMode.ForWrite);
                    TORRINOR.ConfigSflp config = StandardsManager.LoadConfig(null);
                    ObjectId textStyleId = StandardsManager.EnsureTextStyle(db, tr, config.EstiloDistancias, config.FuenteDistancias, false, false);
                    ObjectId tableStyleId = TitleBlockDrawer.GetOrCreateTableStyle(db, tr, null, null);

                    Table table = new Table();
                    // SetDatabaseDefaults takes layer, colour and similar defaults from the
                    // database before the explicit style, layer and colour overrides.
                    table.SetDatabaseDefaults(db);
                    if (!tableStyleId.IsNull)
                        table.TableStyle = tableStyleId;

                    table.Position = ppr.Value;
                    table.Layer = ResourceStrings.GQ();
                    table.ColorIndex = 250;
                    modelSpace.AppendEntity(table);
                    tr.AddNewlyCreatedDBObject(table, true);

                    // The table has a title, headers, n side rows, a totals row and a merged area
                    // row. Five vertices give 9 rows.
                    int rows = n + 4;
                    table.SetSize(rows, 6);

                    double[] cw = { 16, 19, 22, 26, 30, 30 };
                    // The base widths sum to 143 and are multiplied by the factor. At factor 0.2
                    // the table is 28.6 units wide.
                    for (int c = 0; c < 6; c++)
                        table.Columns[c].Width = cw[c] * factor;

                    table.Cells[0, 0].TextString = ResourceStrings.un() + settings.Mode;
                    string[] headers =
                    {
                        ResourceStrings.Fd(), ResourceStrings.FE(), ResourceStrings.Fe(),
                        ResourceStrings.Le(), ResourceStrings.Ff(), ResourceStrings.FG()
                    };
                    for (int c = 0; c < 6; c++)
                        table.Cells[1, c].TextString = headers[c];

                    for (int i = 0; i < n; i++)
                    {
                        Point2d pPrev = verts[(i - 1 + n) % n];
                        Point2d pCurr = verts[i];
                        Point2d pNext = verts[(i + 1) % n];
                        double dist = pCurr.GetDistanceTo(pNext);
                        double interior = InteriorAngle(pPrev, pCurr, pNext, isCW);
                        string lbl0 = VertexLabel(settings.Identifier, settings.Reference, i);
                        string lbl1 = VertexLabel(settings.Identifier, settings.Reference, (i + 1) % n);

                        int r = i + 2;
                        table.Cells[r, 0].TextString = lbl0;
                        table.Cells[r, 1].TextString = lbl0 + ResourceStrings.jC() + lbl1;
                        table.Cells[r, 2].TextString = dist.ToString(distanceFormat, CultureInfo.InvariantCulture);
                        table.Cells[r, 3].TextString = FormatDms(interior);
                        table.Cells[r, 4].TextString = pCurr.X.ToString(coordFormat, CultureInfo.InvariantCulture);
                        table.Cells[r, 5].TextString = pCurr.Y.ToString(coordFormat, CultureInfo.InvariantCulture);
                    }

                    int rTotal = n + 2;
                    table.Cells[rTotal, 0].TextString = ResourceStrings.jG();
                    table.MergeCells(CellRange.Create(table, rTotal, 0, rTotal, 1));
                    table.Cells[rTotal, 2].TextString = perimeter.ToString(distanceFormat, CultureInfo.InvariantCulture) + ResourceStrings.oB();
                    table.Cells[rTotal, 3].TextString = string.Format(ResourceStrings.uO(), (n - 2) * 180);
                    table.MergeCells(CellRange.Create(table, rTotal, 4, rTotal, 5));
                    // The merged columns 4–5 of the totals row show the vertex count n through the
                    // uo format.
                    table.Cells[rTotal, 4].TextString = string.Format(ResourceStrings.uo(), n);

                    int rArea = n + 3;
                    table.MergeCells(CellRange.Create(table, rArea, 0, rArea, 5));
                    // With Enabled() the area row uses a format with three arguments: area /
                    // 10,000, the raw area and the formatted perimeter. Otherwise it uses a format
                    // with the raw area and perimeter only.
                    table.Cells[rArea, 0].TextString = settings.Enabled
                        ? string.Format(ResourceStrings.up(), area / 10000.0, area, perimeter.ToString(distanceFormat, CultureInfo.InvariantCulture))
                        : string.Format(ResourceStrings.uP(), area, perimeter.ToString(distanceFormat, CultureInfo.InvariantCulture));

                    // Text height is the larger of 1.8 and 85% of the config's distance height,
                    // times the factor. With 2.5 and factor 0.5: max(1.8, 2.125) × 0.5 = 1.0625,
                    // so rows are 2.284 high.
                    double textHeight = Math.Max(1.8, config.AlturaDistMm * 0.85) * factor;
                    double rowHeight = textHeight * 2.15;
                    for (int r = 0; r < rows; r++)
                    {
                        // The title row is 25% taller than the others and its text 15% larger.
                        table.Rows[r].Height = r == 0 ? rowHeight * 1.25 : rowHeight;
                        for (int c = 0; c < 6; c++)
                        {
                            if (!textStyleId.IsNull)
                                table.Cells[r, c].TextStyleId = textStyleId;

                            table.Cells[r, c].TextHeight = r == 0 ? textHeight * 1.15 : textHeight;
                            table.Cells[r, c].Alignment = CellAlignment.MiddleCenter;
                        }
                    }

                    table.GenerateLayout();
                    tr.Commit();
                    ed.UpdateScreen();
                    ed.Regen();
                    // The message reports the vertex count and the scale that was actually used,
                    // including a fallback of 1000 or 200.
                    message = string.Format(ResourceStrings.uQ(), n, scale);
                    LotTools.ShowInfo(message);
                    return true;
                }
            }
        }
        catch (System.Exception ex)
        {
            message = ResourceStrings.uq() + ex.Message;
            return false;
        }
    }

    /// <summary>Crea una polilínea cerrada desplazada al punto destino y escalada sobre él.</summary>
    private static Polyline CreateScaledPolyline(List<Point2d> verts, Point3d basePoint, Point3d targetPoint,
        double factor, short color, double width)
    {
        // Segments are straight and zero-width, because only point positions are copied. Arcs in
        // the source are lost.
        Polyline pl = new Polyline(verts.Count);
        for (int i = 0; i < verts.Count; i++)
            pl.AddVertexAt(i, verts[i], 0, 0, 0);

        pl.Closed = true;
        // Moving first puts basePoint on the target, then scaling about the target enlarges the
        // shape around it. A vertex at basePoint + (10, 0) with factor 2 ends at target + (20, 0).
        pl.TransformBy(Matrix3d.Displacement(targetPoint - basePoint));
        pl.TransformBy(Matrix3d.Scaling(factor, targetPoint));
        pl.Layer = ResourceStrings.PS();
        pl.ColorIndex = color;
        pl.ConstantWidth = width;
        return pl;
    }

    private static void AddHatch(Database db, BlockTableRecord btr, Transaction t,
            ObjectId boundaryId, string hatchPattern, double hatchScale,
            short hatchColor, double hatchAngle, byte? hatchTransparency)
    {
        // The hatch is appended and registered before its properties and loop are set, because an
        // associative loop built from ObjectIds needs a database-resident hatch.
        Hatch hatch = new Hatch();
        btr.AppendEntity(hatch);
        t.AddNewlyCreatedDBObject(hatch, true);
        hatch.SetDatabaseDefaults(db);
        hatch.Layer = ResourceStrings.PS();
        hatch.ColorIndex = hatchColor;
        hatch.Associative = true;

        // Scale and angle are applied only when the pattern is not Hv, and before SetHatchPattern,
        // which reads them. The angle arrives in degrees: 10 becomes about 0.1745 radians.
        if (!hatchPattern.Equals(ResourceStrings.Hv(), StringComparison.OrdinalIgnoreCase))
        {
            hatch.PatternScale = hatchScale;
            hatch.PatternAngle = hatchAngle * Math.PI / 180.0;
        }

        hatch.SetHatchPattern(HatchPatternType.PreDefined, hatchPattern);

        // Transparency is set only when a value is given, so null keeps the default from
        // SetDatabaseDefaults.
        if (hatchTransparency.HasValue)
        {
            hatch.Transparency = new Transparency(hatchTransparency.Value);
        }

        ObjectIdCollection loopIds = new ObjectIdCollection();
        loopIds.Add(boundaryId);
        // The single outermost loop is the given boundary, so the hatch fills exactly that closed
        // curve and follows it because it is associative.
        hatch.AppendLoop(HatchLoopTypes.Outermost, loopIds);
        hatch.EvaluateHatch(true);
    }

    // --- FUNCIONES Y UTILIDADES ---

    private static List<Point2d> OffsetVertices(Polyline pl, List<Point2d> verts, double offsetDist, bool towardInside, bool isCW)
    {
        int n = verts.Count;
        double originalArea = pl.Area;

        // GetOffsetCurves is tried with +d and −d, because which sign shrinks the curve depends on
        // its winding. Comparing areas then tells inside from outside.
        foreach (double dist in new[] { offsetDist, -offsetDist })
        {
            try
            {
                DBObjectCollection offsets = pl.GetOffsetCurves(dist);
                try
                {
                    // More than one curve means the offset split the shape. Such results are
                    // skipped because they cannot be matched vertex by vertex.
                    if (offsets.Count != 1)
                    {
                        continue;
                    }

                    // The offset must be one polyline with the same vertex count, so offset vertex
                    // i can stand for source vertex i.
                    if (offsets[0] is Polyline offsetPoly && offsetPoly.NumberOfVertices == n)
                    {
                        // An inward offset must have a smaller area than the original, and an
                        // outward one must not. Whichever sign passes first is returned.
                        bool isSmallerArea = offsetPoly.Area < originalArea;
                        if ((towardInside && isSmallerArea) || (!towardInside && !isSmallerArea))
                        {
                            List<Point2d> result = new List<Point2d>(n);
                            for (int i = 0; i < n; i++) result.Add(offsetPoly.GetPoint2dAt(i));
                            return result;
                        }
                    }
                }
                finally
                {
                    // The offset curves are not in the database, so each is disposed here.
                    foreach (DBObject offset in offsets) offset.Dispose();
                    offsets.Dispose();
                }
            }
            catch
            {
            }
        }

        // The fallback is reached when both signs failed or threw; a throwing GetOffsetCurves is
        // ignored. Each point is then moved along its own bisector.
        List<Point2d> fallback = new List<Point2d>(n);
        for (int i = 0; i < n; i++)
        {
            Point2d pPrev = verts[(i - 1 + n) % n];
            Point2d pCurr = verts[i];
            Point2d pNext = verts[(i + 1) % n];

            Vector2d v1 = (pPrev - pCurr).GetNormal();
            Vector2d v2 = (pNext - pCurr).GetNormal();

            double sign = isCW ? 1.0 : -1.0;
            // The sum of the unit vectors toward the neighbours bisects the corner. At a convex
            // corner of a square it points diagonally into the shape.
            Vector2d offsetDir = v1 + v2;

            // When the two edges are nearly collinear the bisector vanishes. A perpendicular to
            // the next edge, with its side chosen by the winding sign, is used instead.
            if (offsetDir.Length < 1e-6)
            {
                offsetDir = new Vector2d(-v2.Y * sign, v2.X * sign);
            }
            else
            {
                offsetDir = offsetDir.GetNormal();

                double cross = v1.X * v2.Y - v1.Y * v2.X;
                // The cross product's sign, read against the winding, tells a convex corner from a
                // reflex one. Reflex corners get the bisector reversed, because there it points
                // out of the shape.
                bool convex = isCW ? cross > 0 : cross < 0;
                if (!convex)
                    offsetDir = -offsetDir;
            }

            if (!towardInside) offsetDir = -offsetDir;
            fallback.Add(pCurr + offsetDir * offsetDist);
        }

        return fallback;
    }

    /// <summary>
    /// Collects the vertices and drops any point within 1e-6 of the one before it. A last point
    /// equal to the first is dropped too, so (0,0), (10,0), (10,0), (10,5), (0,0) becomes three
    /// points. Bulges are ignored.
    /// </summary>
    private static List<Point2d> GetVertices(Polyline pl)
    {
        List<Point2d> list = new List<Point2d>();
        for (int i = 0; i < pl.NumberOfVertices; i++)
        {
            Point2d p = pl.GetPoint2dAt(i);
            if (list.Count == 0 || list[list.Count - 1].GetDistanceTo(p) > 1e-6)
                list.Add(p);
        }

        if (list.Count > 1 && list[0].GetDistanceTo(list[list.Count - 1]) <= 1e-6)
            list.RemoveAt(list.Count - 1);

        return list;
    }

    /// <summary>
    /// The shoelace formula, positive for counter-clockwise and negative for clockwise order. The
    /// unit square (0,0), (1,0), (1,1), (0,1) gives +1 and its reverse gives −1.
    /// </summary>
    private static double SignedArea(List<Point2d> pts)
    {
        double area = 0;
        int count = pts.Count;
        for (int i = 0; i < count; i++)
        {
            Point2d p1 = pts[i];
            Point2d p2 = pts[(i + 1) % count];
            area += (p1.X * p2.Y - p1.Y * p2.X) / 2.0;
        }

        return area;
    }

    /// <summary>
    /// Measures the angle from the previous-edge vector to the next-edge vector, with the cross
    /// product negated for one winding so the sweep always crosses the interior. The result is in
    /// (0°, 360°].
    /// </summary>
    private static double InteriorAngle(Point2d pPrev, Point2d pCurr, Point2d pNext, bool isCW)
    {
        var v1 = pPrev - pCurr;
        var v2 = pNext - pCurr;

        // For the counter-clockwise unit square at (0,0), v1 = (0,1) and v2 = (1,0), so cross = 1
        // and dot = 0, and Atan2 gives 90°.
        double cross = isCW ? (v1.X * v2.Y - v1.Y * v2.X) : (v2.X * v1.Y - v2.Y * v1.X);
        double dot = v1.X * v2.X + v1.Y * v2.Y;
        double angle = Math.Atan2(cross, dot);
        // Angles at or below zero get a full turn added, so a collinear or reversed pair reads
        // 360° rather than 0°. Reflex corners come out above 180°.
        if (angle <= 0) angle += 2 * Math.PI;
        return angle * 180 / Math.PI;
    }

    /// <summary>Convierte grados decimales a grados, minutos y segundos.</summary>
    private static string FormatDms(double deg)
    {
        // Anything within 1e-6 of 90° returns the fixed right-angle text instead of a formatted
        // value.
        if (deg >= 89.999999 && deg <= 90.000001)
            return ResourceStrings.uR();

        // 123.5° gives 123, then 0.5 × 60 = 30 minutes and 0 seconds.
        int fullDegrees = (int)Math.Floor(deg);
        double minuteRemainder = (deg - fullDegrees) * 60.0;
        int minutes = (int)Math.Floor(minuteRemainder);
        int seconds = (int)Math.Round((minuteRemainder - minutes) * 60.0);
        // Rounding can reach 60 seconds. 45.99999° gives 59 minutes and seconds rounding to 60,
        // which carries to 60 minutes and then to 46°0'0".
        if (seconds >= 60)
        {
            seconds = 0;
            minutes++;
        }

        if (minutes >= 60)
        {
            minutes = 0;
            fullDegrees++;
        }

        return string.Format(ResourceStrings.ur(), fullDegrees, minutes, seconds);
    }

    private static string VertexLabel(string labelMode, string prefix, int index)
    {
        // In the numbered mode the label is the prefix with the 1-based index, through the jI
        // format. Every other mode ignores the prefix and uses letters.
        if (labelMode.Equals(ResourceStrings.Hf(), StringComparison.OrdinalIgnoreCase))
            return string.Format(ResourceStrings.jI(), prefix, index + 1);

        // Bijective base 26 on the 1-based index: index 0 gives A, 25 gives Z, 26 gives AA and 27
        // gives AB. Decrementing before each digit is what removes a zero digit.
        int n = index + 1;
        string result = ResourceStrings.C();
        while (n > 0)
        {
            n--;
            result = ((char)('A' + n % 26)).ToString() + result;
            n /= 26;
        }

        return result;
    }

    private static double PathLength(List<Point2d> verts, int startIdx, int endIdx)
    {
        int n = verts.Count;
        // Indices are 1-based. Any index outside 1..n, or a list with fewer than two points, gives
        // 0 instead of an exception.
        if (n < 2 || startIdx < 1 || startIdx > n || endIdx < 1 || endIdx > n) return 0;
        double total = 0;
        int curr = startIdx - 1;
        int target = endIdx - 1;
        int safety = 0;
        // Walks forward from the start vertex and wraps past the last, summing sides until the end
        // vertex. With n = 5, start 4 and end 2 it adds three sides. Equal start and end give 0,
        // and the counter stops after n steps at most.
        while (curr != target && safety < n)
        {
            int next = (curr + 1) % n;
            total += verts[curr].GetDistanceTo(verts[next]);
            curr = next;
            safety++;
        }

        return total;
    }

    /// <summary>
    /// Same placement and alignment rules as CreateText, but nothing is returned and an exception
    /// from AdjustAlignment reaches the caller.
    /// </summary>
    private static void AddText(Database db, BlockTableRecord btr, Transaction t,
        string text, Point3d pos, double height, double rotation, short color,
        string layer, ObjectId styleId, TextHorizontalMode hMode, TextVerticalMode vMode)
    {
        DBText txt = new DBText
        {
            TextString = text,
            Height = height,
            Rotation = rotation,
            ColorIndex = color,
            Layer = layer,
            Position = pos,
            HorizontalMode = hMode,
            VerticalMode = vMode
        };

        if (!styleId.IsNull)
            txt.TextStyleId = styleId;

        if (hMode != TextHorizontalMode.TextLeft || vMode != TextVerticalMode.TextBase)
            txt.AlignmentPoint = pos;

        btr.AppendEntity(txt);
        t.AddNewlyCreatedDBObject(txt, true);
        txt.AdjustAlignment(db);
    }

    private static void AddMText(Database db, Transaction t, string text, Point3d location,
        double width, double height, short color, string layer,
        AttachmentPoint attachment)
    {
        // Each call looks up the current space and the GN text style again. A missing style leaves
        // the MText on the database default style.
        BlockTableRecord btr = GetCurrentSpace(db, t);
        ObjectId styleId = GetTextStyleId(db, t, ResourceStrings.GN());
        MText mtext = new MText
        {
            Contents = text,
            Location = location,
            Width = width,
            TextHeight = height,
            ColorIndex = color,
            Layer = layer,
            Attachment = attachment
        };

        if (!styleId.IsNull)
            mtext.TextStyleId = styleId;

        btr.AppendEntity(mtext);
        t.AddNewlyCreatedDBObject(mtext, true);
    }

    /// <summary>
    /// Returns the block record of whichever layout is current, model or paper space, opened for
    /// write so entities can be appended.
    /// </summary>
    private static BlockTableRecord GetCurrentSpace(Database db, Transaction t)
    {
        LayoutManager lm = LayoutManager.Current;
        ObjectId layoutId = lm.GetLayoutId(lm.CurrentLayout);
        Layout layout = (Layout)t.GetObject(layoutId, OpenMode.ForRead);
        return (BlockTableRecord)t.GetObject(layout.BlockTableRecordId, OpenMode.ForWrite);
    }

    private static ObjectId GetTextStyleId(Database db, Transaction t, string name)
    {
        TextStyleTable table = (TextStyleTable)t.GetObject(db.TextStyleTableId, OpenMode.ForRead);
        // Returns ObjectId.Null instead of throwing when the style is absent. Every caller checks
        // IsNull before using the id.
        return table.Has(name) ? table[name] : ObjectId.Null;
    }

    private static ObjectId GetTableStyleId(Database db, Transaction t, string name)
    {
        DBDictionary table = (DBDictionary)t.GetObject(db.TableStyleDictionaryId, OpenMode.ForRead);
        // Table styles are stored in a dictionary, so Contains and GetAt stand in for the
        // symbol-table Has and indexer used for text styles.
        return table.Contains(name) ? table.GetAt(name) : ObjectId.Null;
    }

    /// <summary>Pide una polilínea cerrada e inserta en el modelo su tabla de vértices, ángulos y superficie.</summary>
    public static void CreateParcelTable()
    {
        Document doc = Application.DocumentManager.MdiActiveDocument;
        if (doc == null)
            return;

        Editor ed = doc.Editor;
        Database db = doc.Database;

        try
        {
            LabelTools.FocusAutoCad();
            using (doc.LockDocument())
            {
                LayoutManager lm = LayoutManager.Current;
                if (!lm.CurrentLayout.Equals(ResourceStrings.ak(), StringComparison.OrdinalIgnoreCase))
                    lm.CurrentLayout = ResourceStrings.ak();

                PromptEntityOptions peo = new PromptEntityOptions(ResourceStrings.uS());
                peo.SetRejectMessage(ResourceStrings.Ul());
                peo.AddAllowedClass(typeof(Polyline), true);
                PromptEntityResult per = ed.GetEntity(peo);
                if (per.Status != PromptStatus.OK)
                    return;

                Point3d defaultPoint;
                using (Transaction tr = db.TransactionManager.StartTransaction())
                {
                    // The picked polyline must have at least three vertices. Otherwise a message
                    // is written and nothing is created.
                    if (tr.GetObject(per.ObjectId, OpenMode.ForRead) is not Polyline pl || pl.NumberOfVertices < 3)
                    {
                        ed.WriteMessage(ResourceStrings.us());
                        return;
                    }

                    // An open polyline is accepted when its ends are within 0.01 of each other, so
                    // a shape drawn back to its start but never closed still qualifies.
                    if (!pl.Closed && pl.StartPoint.DistanceTo(pl.EndPoint) > 0.01)
                    {
                        ed.WriteMessage(ResourceStrings.uT());
                        return;
                    }

                    Extents3d ext = pl.GeometricExtents;
                    // The default insertion point sits to the right of the extents by the larger
                    // of 3 and 15% of the width. A 100-unit-wide parcel gets a 15-unit gap, level
                    // with its top edge.
                    double gap = Math.Max(3.0, (ext.MaxPoint.X - ext.MinPoint.X) * 0.15);
                    defaultPoint = new Point3d(ext.MaxPoint.X + gap, ext.MaxPoint.Y, 0);
                    tr.Commit();
                }

                // Pressing Enter (PromptStatus.None) accepts the default point. Esc or any other
                // status cancels without drawing.
                PromptPointOptions ppo = new PromptPointOptions(ResourceStrings.ut()) { AllowNone = true };
                PromptPointResult ppr = ed.GetPoint(ppo);
                Point3d insertPoint;
                if (ppr.Status == PromptStatus.OK)
                    insertPoint = ppr.Value;
                else if (ppr.Status == PromptStatus.None)
                    insertPoint = defaultPoint;
                else
                    return;

                TextAndTableSetup.BuildDrawingStandards();
                // Orientation happens between the two transactions, so the second one reads the
                // vertex order after any counter-clockwise reorientation.
                EnsureParcelXData(per.ObjectId);

                TORRINOR.ConfigSflp config = StandardsManager.LoadConfig(null);
                double scale = config.EscalaReferencia > 0 ? config.EscalaReferencia : 500.0;
                // A missing or zero reference scale falls back to 500, giving factor 0.5. The
                // factor is floored at 0.05, so a scale of 20 still gives 0.05 and not 0.02.
                double factor = Math.Max(0.05, scale / 1000.0);
                string distanceFormat = ResourceStrings.jF();
                string coordFormat = ResourceStrings.jf();
                // Blank config values fall back to the numbered mode Hf and the prefix from
                // ResourceStrings.Nm().
                string labelMode = string.IsNullOrWhiteSpace(config.ModoVerticeDefault)
                    ? ResourceStrings.Hf()
                    : config.ModoVerticeDefault;
                string labelPrefix = string.IsNullOrWhiteSpace(config.PrefijoVerticeDefault)
                    ? ResourceStrings.Nm()
                    : config.PrefijoVerticeDefault;

                using (Transaction tr = db.TransactionManager.StartTransaction())
                {
                    if (tr.GetObject(per.ObjectId, OpenMode.ForRead) is not Polyline pl)
                        return;

                    List<Point2d> verts = GetVertices(pl);
                    int n = verts.Count;
                    if (n < 3)
                        return;

                    bool isCW = SignedArea(verts) < 0;
                    double area = pl.Area;
                    double perimeter = pl.Length;
                    Point3d centroid = LotTools.GetPolygonCentroid(pl);

                    // The GQ layer is created first if absent, because assigning an entity to a
                    // layer that does not exist throws.
                    LayerFilterTools.GetOrCreateLayer(db, tr, ResourceStrings.GQ(), 250, true);
                    BlockTableRecord modelSpace = (BlockTableRecord)tr.GetObject(
                        SymbolUtilityServices.GetBlockModelSpaceId(db), OpenMode.ForWrite);
                    ObjectId textStyleId = StandardsManager.EnsureTextStyle(db, tr, config.EstiloDistancias, config.FuenteDistancias, false, false);
                    ObjectId tableStyleId = TitleBlockDrawer.GetOrCreateTableStyle(db, tr, config.EstiloTablaPersonalizado, StandardsManager.IsMetric);

                    Table table = new Table();
                    table.SetDatabaseDefaults(db);
                    if (!tableStyleId.IsNull)
                        table.TableStyle = tableStyleId;

                    table.Position = insertPoint;
                    table.Layer = ResourceStrings.GQ();
                    table.ColorIndex = 250;
                    modelSpace.AppendEntity(table);
                    tr.AddNewlyCreatedDBObject(table, true);

                    int rows = n + 4;
                    table.SetSize(rows, 6);

                    // The base widths sum to 163 and are multiplied by the factor. At factor 0.5
                    // the table is 81.5 units wide.
                    double[] cw = { 18, 22, 25, 30, 34, 34 };
                    for (int c = 0; c < 6; c++)
                        table.Columns[c].Width = cw[c] * factor;

                    table.Cells[0, 0].TextString = ResourceStrings.uU();
                    string[] headers =
                    {
                        ResourceStrings.Fd(), ResourceStrings.FE(), ResourceStrings.Fe(),
                        ResourceStrings.Le(), ResourceStrings.Ff(), ResourceStrings.FG()
                    };
                    for (int c = 0; c < 6; c++)
                        table.Cells[1, c].TextString = headers[c];

                    for (int i = 0; i < n; i++)
                    {
                        Point2d pPrev = verts[(i - 1 + n) % n];
                        Point2d pCurr = verts[i];
                        Point2d pNext = verts[(i + 1) % n];
                        double dist = pCurr.GetDistanceTo(pNext);
                        double interior = InteriorAngle(pPrev, pCurr, pNext, isCW);
                        string lbl0 = VertexLabel(labelMode, labelPrefix, i);
                        string lbl1 = VertexLabel(labelMode, labelPrefix, (i + 1) % n);

                        int r = i + 2;
                        table.Cells[r, 0].TextString = lbl0;
                        table.Cells[r, 1].TextString = lbl0 + ResourceStrings.jC() + lbl1;
                        table.Cells[r, 2].TextString = dist.ToString(distanceFormat, CultureInfo.InvariantCulture);
                        table.Cells[r, 3].TextString = FormatDms(interior);
                        table.Cells[r, 4].TextString = pCurr.X.ToString(coordFormat, CultureInfo.InvariantCulture);
                        table.Cells[r, 5].TextString = pCurr.Y.ToString(coordFormat, CultureInfo.InvariantCulture);
                    }

                    int rTotal = n + 2;
                    table.Cells[rTotal, 0].TextString = ResourceStrings.jG();
                    table.MergeCells(CellRange.Create(table, rTotal, 0, rTotal, 1));
                    table.Cells[rTotal, 2].TextString = perimeter.ToString(distanceFormat, CultureInfo.InvariantCulture) + ResourceStrings.oB();
                    table.Cells[rTotal, 3].TextString = string.Format(ResourceStrings.uO(), (n - 2) * 180);
                    table.MergeCells(CellRange.Create(table, rTotal, 4, rTotal, 5));
                    table.Cells[rTotal, 4].TextString = string.Format(ResourceStrings.uo(), n);

                    int rArea = n + 3;
                    table.MergeCells(CellRange.Create(table, rArea, 0, rArea, 5));
                    // The merged last row shows the area, the area divided by 10,000 and the X and
                    // Y of the centroid from LotTools.GetPolygonCentroid.
                    table.Cells[rArea, 0].TextString = string.Format(ResourceStrings.uu(), area, area / 10000.0, centroid.X, centroid.Y);

                    // Title, text and row heights all scale with the factor. At 0.5 they are 1.2,
                    // 0.95 and 2.3, and the title row is 20% taller.
                    double titleHeight = 2.4 * factor;
                    double textHeight = 1.9 * factor;
                    double rowHeight = 4.6 * factor;
                    for (int r = 0; r < rows; r++)
                    {
                        table.Rows[r].Height = r == 0 ? rowHeight * 1.2 : rowHeight;
                        for (int c = 0; c < 6; c++)
                        {
                            if (!textStyleId.IsNull)
                                table.Cells[r, c].TextStyleId = textStyleId;

                            table.Cells[r, c].TextHeight = r == 0 ? titleHeight : textHeight;
                            table.Cells[r, c].Alignment = CellAlignment.MiddleCenter;
                        }
                    }

                    LotDivider.FitTableRows(table, rowHeight, titleHeight, textHeight);
                    LayerFilterTools.ApplyCwLayerFilter(db);
                    tr.Commit();
                    ed.Regen();
                    ed.WriteMessage(string.Format(ResourceStrings.uV(), n, area, perimeter));
                }
            }
        }
        catch (System.Exception ex)
        {
            // Any failure is reported on the command line with the exception text. A transaction
            // still open is disposed by its using block without a commit, so nothing is added.
            ed.WriteMessage(ResourceStrings.uv() + ex.Message + ResourceStrings.aX());
        }
    }
}

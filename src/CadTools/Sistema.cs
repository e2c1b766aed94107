/*
 * Sets up drawing standards in the active AutoCAD document inside one transaction: text styles are
 * created or rewritten, missing layers are added with indexed colours, a linetype is loaded if
 * absent, and table styles are posted only when their name is free. The text style helper returns
 * style ids that the table style helper then uses, so text styles must be built before tables. A
 * separate routine reverses a polyline whose shoelace area is positive, leaving its vertices
 * clockwise in a Y-up frame. Link helpers open addresses through the Windows shell and report the
 * outcome, and a small mutable class holds project texts, a flag and vertices.
 */
using System;
using System.Collections.Generic;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Runtime;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.Colors;
using Autodesk.AutoCAD.GraphicsInterface;
using App;
using Resources;
using AcadApp = Autodesk.AutoCAD.ApplicationServices.Core.Application;

namespace CadTools
{
    public static class TextAndTableSetup
    {
        public const string TextLayer1 = "CYLAVEL_TXT1";
        public const string TextLayer2 = "CYLAVEL_TXT2";
        public const string TextLayer3 = "CYLAVEL_TXT3";
        public const string TextLayer4 = "CYLAVEL_TXT4";
        public const string TableLayer1 = "CYLAVEL_TABLA1";
        public const string TableLayer2 = "CYLAVEL_TABLA2";
        public const string TableLayer3 = "CYLAVEL_TABLA3";
        public const string TableLayer4 = "CYLAVEL_TABLA4";
        public const string TableLayer5 = "CYLAVEL_TABLA5";

        /// <summary>
        /// Run by the CYLAVEL_TEXTOS command; returns quietly with no active document. Every
        /// change goes through a single transaction committed at the end, so an exception before
        /// the commit discards everything created so far.
        /// </summary>
        public static void BuildDrawingStandards()
        {
            Document doc = AcadApp.DocumentManager.MdiActiveDocument;
            if (doc == null) return;
            Database db = doc.Database;

            using (Transaction tr = db.TransactionManager.StartTransaction())
            {
                // Only the first and fourth style ids are kept: the first is used by three table
                // styles below and the fourth by the last two. The 1.3 width factor makes the
                // second style wider than the others.
                ObjectId idts = CrearEstiloTexto(db, tr, ResourceStrings.GN(), ResourceStrings.PO(), 1.0);
                CrearEstiloTexto(db, tr, ResourceStrings.Po(), ResourceStrings.PP(), 1.3);
                CrearEstiloTexto(db, tr, ResourceStrings.Pp(), ResourceStrings.gY(), 1.0);
                ObjectId idtab = CrearEstiloTexto(db, tr, ResourceStrings.PQ(), ResourceStrings.Pq(), 1.0);

                var layers = new [] {
                    (ResourceStrings.PR(), (short)250), (ResourceStrings.Pr(), (short)252), (ResourceStrings.Gm(), (short)5),
                    (ResourceStrings.GQ(), (short)250), (ResourceStrings.PS(), (short)1), 
                    (ResourceStrings.Gj(), (short)250), (ResourceStrings.Gl(), (short)250), (ResourceStrings.Ps(), (short)112),
                    (ResourceStrings.PT(), (short)250),
                    (ResourceStrings.ob(), (short)140), (ResourceStrings.om(), (short)7), (ResourceStrings.oN(), (short)7),
                    (ResourceStrings.gB(), (short)92), (ResourceStrings.oU(), (short)41), (ResourceStrings.Pt(), (short)252),
                    (ResourceStrings.PU(), (short)152), (ResourceStrings.Pu(), (short)7),
                    (ResourceStrings.PV(), (short)1), (ResourceStrings.Pv(), (short)102), (ResourceStrings.PW(), (short)102),
                    (ResourceStrings.Pw(), (short)102), (ResourceStrings.PX(), (short)102), (ResourceStrings.Px(), (short)102),
                    (ResourceStrings.PY(), (short)41)
                };

                LayerTable lt = (LayerTable)tr.GetObject(db.LayerTableId, OpenMode.ForRead);
                foreach (var lyr in layers)
                {
                    string nombre = lyr.Item1;
                    short colorIdx = lyr.Item2;
                    // Layers that already exist are left untouched, so running the command again
                    // never resets a colour someone changed.
                    if (!lt.Has(nombre))
                    {
                        // The table is opened for read and upgraded to write only when a layer
                        // actually has to be added.
                        if (!lt.IsWriteEnabled) lt.UpgradeOpen();
                        var ltr = new LayerTableRecord();
                        ltr.Name = nombre;
                        ltr.Color = Color.FromColorIndex(ColorMethod.ByAci, colorIdx);
                        lt.Add(ltr);
                        // Registers the new record with the transaction so it is saved on commit
                        // or dropped on abort.
                        tr.AddNewlyCreatedDBObject(ltr, true);
                    }
                }

                LinetypeTable ltt = (LinetypeTable)tr.GetObject(db.LinetypeTableId, OpenMode.ForRead);
                // Any failure while loading the linetype file is swallowed so the rest of the
                // setup can still commit.
                if (!ltt.Has(ResourceStrings.HC()))
                {
                    try { db.LoadLineTypeFile(ResourceStrings.HC(), ResourceStrings.Py()); }
                    catch { }
                }

                // Red title with indexed header and data colours, and no cell backgrounds.
                CrearTableStyle(db, tr, ResourceStrings.PZ(), idts,
                    Color.FromRgb(255, 0, 0),
                    Color.FromColorIndex(ColorMethod.ByAci, 112),
                    Color.FromColorIndex(ColorMethod.ByAci, 250));

                // Same text colours idea, with an RGB header colour and only a title background.
                CrearTableStyle(db, tr, ResourceStrings.Pz(), idts,
                    Color.FromRgb(255, 0, 0),
                    Color.FromRgb(36, 58, 178),
                    Color.FromColorIndex(ColorMethod.ByAci, 250),
                    fondoTitulo: Color.FromRgb(255, 255, 0));

                // Title and header share one background colour, and data rows have none.
                CrearTableStyle(db, tr, ResourceStrings.JZ(), idts,
                    Color.FromRgb(255, 0, 0),
                    Color.FromRgb(36, 58, 178),
                    Color.FromColorIndex(ColorMethod.ByAci, 250),
                    fondoTitulo: Color.FromRgb(255, 240, 194),
fondoHeader: Color.FromRgb(255, 240, 194));

                // Uses the fourth text style and fills backgrounds for all three row types.
                CrearTableStyle(db, tr, ResourceStrings.pA(), idtab,
                    Color.FromRgb(255, 0, 0),
                    Color.FromColorIndex(ColorMethod.ByAci, 112),
                    Color.FromColorIndex(ColorMethod.ByAci, 250),
fondoTitulo: Color.FromRgb(255, 240, 194),
fondoHeader: Color.FromRgb(255, 240, 194),
fondoData: Color.FromRgb(230, 232, 250));

                // Fourth text style again, with no cell backgrounds.
                CrearTableStyle(db, tr, ResourceStrings.Oy(), idtab,
                    Color.FromRgb(255, 0, 0),
                    Color.FromColorIndex(ColorMethod.ByAci, 92),
                    Color.FromColorIndex(ColorMethod.ByAci, 7));

                tr.Commit();
            }
        }

        /// <summary>
        /// Returns the id of the named text style, creating it when absent. An existing style is
        /// opened for write and gets the font and width factor again, so rerunning the command
        /// resets styles that users edited.
        /// </summary>
        static ObjectId CrearEstiloTexto(Database db, Transaction tr, string nombre,
                                         string fuente, double xscale)
        {
            TextStyleTable tst = (TextStyleTable)tr.GetObject(db.TextStyleTableId, OpenMode.ForRead);
            TextStyleTableRecord tstr;
            ObjectId id;
            if (tst.Has(nombre))
            {
                id = tst[nombre];
                tstr = (TextStyleTableRecord)tr.GetObject(id, OpenMode.ForWrite);
            }
            else
            {
                if (!tst.IsWriteEnabled) tst.UpgradeOpen();
                tstr = new TextStyleTableRecord();
                tstr.Name = nombre;
                // Add returns the new record's ObjectId, which becomes the method's result.
                id = tst.Add(tstr);
                tr.AddNewlyCreatedDBObject(tstr, true);
            }
            // A failure while setting the font or width is swallowed, and the style id is still
            // returned.
            try
            {
                tstr.Font = new FontDescriptor(fuente, false, false, 0, 0x22);
                tstr.XScale = xscale;
            }
            catch { }
            return id;
        }

        /// <summary>
        /// Adds a table style only when the name is not yet in the dictionary, so existing table
        /// styles keep their old settings, unlike text styles. Background parameters left null keep
        /// the style's default background for that row type.
        /// </summary>
        static void CrearTableStyle(Database db, Transaction tr, string nombre, ObjectId idTextStyle,
                                    Color colorTitulo, Color colorHeader, Color colorData,
                                    Color? fondoTitulo = null, Color? fondoHeader = null, Color? fondoData = null)
        {
            DBDictionary dict = (DBDictionary)tr.GetObject(db.TableStyleDictionaryId, OpenMode.ForRead);
            if (dict.Contains(nombre)) return;

            TableStyle ts = new TableStyle();

            // Row types are bit flags, so they can be ORed into one mask: TS_ALL is 2 | 4 | 1 = 7.
            const int TS_TITLE = 2, TS_DATA = 1, TS_HEADER = 4;
            const int TS_ALL   = TS_TITLE | TS_HEADER | TS_DATA;

            ts.SetTextStyle(idTextStyle, TS_ALL);
            // Header and data text is 4.5 units high and the title is 6.0.
            ts.SetTextHeight(4.5, TS_DATA | TS_HEADER);
            ts.SetTextHeight(6.0, TS_TITLE);
            ts.SetColor(colorTitulo, TS_TITLE);
            ts.SetColor(colorHeader, TS_HEADER);
            ts.SetColor(colorData,   TS_DATA);

            // Background filling is switched on before the colour is set, for each row type that
            // has one.
            if (fondoTitulo != null) { ts.SetBackgroundColorNone(false, TS_TITLE); ts.SetBackgroundColor((Color)fondoTitulo, TS_TITLE); }
            if (fondoHeader != null) { ts.SetBackgroundColorNone(false, TS_HEADER); ts.SetBackgroundColor((Color)fondoHeader, TS_HEADER); }
            if (fondoData   != null) { ts.SetBackgroundColorNone(false, TS_DATA);   ts.SetBackgroundColor((Color)fondoData,   TS_DATA); }

            // Posting stores the style in the table style dictionary under its name. It is then
            // registered with the transaction so the commit keeps it.
            ts.PostTableStyleToDatabase(db, nombre);
            tr.AddNewlyCreatedDBObject(ts, true);
        }

        /// <summary>
        /// Returns without action for a null id or when no document is active.
        /// </summary>
        public static void OrientPolylineCounterClockwise(ObjectId id)
        {
            if (id.IsNull) return;
            Document doc = AcadApp.DocumentManager.MdiActiveDocument;
            if (doc == null) return;

            using (Transaction tr = doc.Database.TransactionManager.StartTransaction())
            {
                // The as cast gives null for non-polyline entities, which are left unchanged while
                // the transaction still commits.
                Polyline pl = tr.GetObject(id, OpenMode.ForWrite) as Polyline;
                // Fewer than three vertices enclose no area, so such polylines are never reversed.
                if (pl != null && pl.NumberOfVertices >= 3)
                {
                    // Shoelace formula over vertex positions only: each vertex is paired with the
                    // next, and the modulo wraps the last vertex back to the first. For the square
                    // (0,0),(1,0),(1,1),(0,1) the terms are 0, 1, 1 and 0, so area = 2 / 2 = 1,
                    // which is positive: already counter-clockwise, so only a clockwise (negative)
                    // polyline is reversed.
                    double area = 0;
                    int n = pl.NumberOfVertices;
                    for (int i = 0; i < n; i++)
                    {
                        Point2d p1 = pl.GetPoint2dAt(i), p2 = pl.GetPoint2dAt((i + 1) % n);
                        area += (p1.X * p2.Y - p1.Y * p2.X) / 2.0;
                    }
                    if (area < 0) pl.ReverseCurve();
                }
                tr.Commit();
            }
        }
    }

    public static class HelpLinks
    {
        public const string SunarpViewerUrl    = "https://visor-bgr.sunarp.gob.pe/visor-bgr/inicio";
        public const string CadastreUrl        = "https://catastro.cofopri.gob.pe/geollaqta/";
        public const string YoutubeChannelUrl  = "https://youtube.com/@example-channel";
        public const string YoutubeShowUrl     = "https://www.youtube.com/show/EXAMPLE_SHOW_ID";
        public const string FacebookUrl        = "https://www.facebook.com/example-page/";

        public const string WhatsAppUrl  = "https://wa.me/10000000000?text=Hola%20CW%20PER%C3%9A%2C%20necesito%20ayuda%20y%20soporte%20t%C3%A9cnico%20con%20el%20programa%20CW%20TOOLS%202027.1.";

        public const string TrainingWebsiteUrl = "https://training.example/";

        /// <summary>
        /// Both tool entries open dialogs from ThemeManager.
        /// </summary>
        public static void RunMainTool()         => ThemeManager.ShowReportDialog();
        public static void RunSecondaryTool()    => ThemeManager.ShowLogDialog();
        /// <summary>
        /// Each opener passes a label and an address taken from resource strings to OpenUrl.
        /// </summary>
        public static void OpenYoutubeChannel()  => OpenUrl(ResourceStrings.pa(), ResourceStrings.pB());
        public static void OpenYoutubeShow()     => OpenUrl(ResourceStrings.pb(), ResourceStrings.pC());
        public static void OpenFacebookPage()    => OpenUrl(ResourceStrings.pc(), ResourceStrings.pD());
        public static void OpenWhatsAppChat()    => OpenUrl(ResourceStrings.pd(), ResourceStrings.pE());
        public static void OpenTrainingWebsite() => OpenUrl(ResourceStrings.pe(), ResourceStrings.pF());

        /// <summary>
        /// With UseShellExecute the shell opens the address with its registered handler. On success
        /// an info message shows the label and address. On any exception a dialog shows the label,
        /// address and error message, and nothing is rethrown.
        /// </summary>
        public static void OpenUrl(string label, string url)
        {
            try
            {
                System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo
                { FileName = url, UseShellExecute = true });
                LotTools.ShowInfo(ResourceStrings.pf() + label + ResourceStrings.fj() + url);
            }
            catch (System.Exception ex)
            {
                InfoDialog.Show(ResourceStrings.pG() + label,
                    ResourceStrings.pg(),
                    ResourceStrings.pH() + url + ResourceStrings.ph() + ex.Message,
                    null,
                    ExportFormat.Json);
            }
        }
    }

    /// <summary>
    /// Mutable holder: the four texts start with the same resource string, the flag starts true,
    /// and the vertex list starts empty. The Vertices setter replaces the whole list.
    /// </summary>
    public sealed class ProjectSettings
    {
        string primaryText = ResourceStrings.C(), secondaryText = ResourceStrings.C(), tertiaryText = ResourceStrings.C(), quaternaryText = ResourceStrings.C();
        bool isEnabled = true;
        List<Point2d> vertices = new List<Point2d>();

        public string PrimaryText { get => primaryText; set => primaryText = value; }
        public string SecondaryText { get => secondaryText; set => secondaryText = value; }
        public string TertiaryText { get => tertiaryText; set => tertiaryText = value; }
        public string QuaternaryText { get => quaternaryText; set => quaternaryText = value; }
        public bool IsEnabled { get => isEnabled; set => isEnabled = value; }
        public List<Point2d> Vertices { get => vertices; set => vertices = value; }
    }
}

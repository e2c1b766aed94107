/*
 * Builds a paper-space sheet for one lot boundary and places fixed blocks around it. BuildLayout,
 * reached through CreateFirstLayout or CreateSecondLayout, finds or asks for the boundary polyline
 * and reads the lot number from model-space text inside it. It then creates a layout named after
 * that number, adds two viewports centred on the boundary centroid and writes placement numbers to
 * DrawingSettings. Only after that does it call the grid, frame, label and block steps, in a fixed
 * order. DrawingSettings is the shared state: the boundary id, both viewport ids and the placement
 * values live there. InsertFrameBlocks stacks four blocks below a point read from DrawingSettings,
 * and the two Check methods show a message when a licence call gives the expected result.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.EditorInput;
using CadTools;
using Application = Autodesk.AutoCAD.ApplicationServices.Core.Application;

namespace App
{
    /// <summary>
    /// Armado de layouts de presentación con viewports, grillas, marcos, membretes y logotipos.
    /// </summary>
    public static class LayoutBuilder
    {
        /// <summary>
        /// Inserts four blocks from one resource folder in a column at a shared X, each offset
        /// downward from DrawingSettings.q(); for q() = 280 the Y values are 244, 203, 135 and 47.
        /// Drawing standards are rebuilt first, and no block is inserted when there is no active
        /// document.
        /// </summary>
        public static void InsertFrameBlocks()
        {
            TextAndTableSetup.BuildDrawingStandards();
            Document docMdiActivo = Application.DocumentManager.MdiActiveDocument;
            if (docMdiActivo == null)
            {
                return;
            }
            double x = DrawingSettings.Width();
            double y = DrawingSettings.Height();
            Point3d membPos = new Point3d(x, y - 36.0, 0.0);
            Point3d vistaPos = new Point3d(x, y - 77.0, 0.0);
            Point3d croquisPos = new Point3d(x, y - 145.0, 0.0);
            Point3d logoPos = new Point3d(x, y - 233.0, 0.0);
            InsertBlock(membPos, Path.Combine(Resources.ResourceStrings.aCt(), Resources.ResourceStrings.aCU()), Resources.ResourceStrings.aCu());
            InsertBlock(vistaPos, Path.Combine(Resources.ResourceStrings.aCt(), Resources.ResourceStrings.aCV()), Resources.ResourceStrings.aCv());
            InsertBlock(croquisPos, Path.Combine(Resources.ResourceStrings.aCt(), Resources.ResourceStrings.aCW()), Resources.ResourceStrings.aCw());
            InsertBlock(logoPos, Path.Combine(Resources.ResourceStrings.aCt(), Resources.ResourceStrings.aCX()), Resources.ResourceStrings.aCx());
            docMdiActivo.Editor.Regen();
        }

        /// <summary>
        /// Both public entry points share BuildLayout; the number only selects the viewport
        /// geometry, the grid routines and where the top-left block and the logo go.
        /// </summary>
        public static void CreateFirstLayout()
        {
            BuildLayout(1);
        }

        public static void CreateSecondLayout()
        {
            BuildLayout(2);
        }

        /// <summary>
        /// Any exception below is caught and shown as a message. Work already committed by an
        /// earlier transaction, such as a created layout, stays in the drawing.
        /// </summary>
        private static void BuildLayout(int layoutType)
        {
            try
            {
                // Stops quietly when DrawingSettings is not ready, before standards or layouts are
                // touched.
                if (!DrawingSettings.IsReady())
                {
                    return;
                }
                TextAndTableSetup.BuildDrawingStandards();
                Document docMdiActivo = Application.DocumentManager.MdiActiveDocument;
                if (docMdiActivo == null)
                {
                    return;
                }
                Editor editor = docMdiActivo.Editor;
                Database database = docMdiActivo.Database;
                LayoutManager instance = LayoutManager.Current;
                ObjectId limitePlanoId = DrawingSettings.FirstLayerId();
                // The boundary is asked for only when no id is stored or the stored entity was
                // erased; otherwise the earlier choice is reused.
                if (limitePlanoId.IsNull || DrawingSettings.FirstLayerId().IsErased)
                {
                    // Switches to the layout named by ak() before prompting, skipping the switch
                    // when it is already current (name compared ignoring case).
                    if (!instance.CurrentLayout.Equals(Resources.ResourceStrings.ak(), StringComparison.OrdinalIgnoreCase))
                    {
                        instance.CurrentLayout = Resources.ResourceStrings.ak();
                    }
                    PromptEntityOptions promptEntityOptions = new PromptEntityOptions(Resources.ResourceStrings.aCY());
                    promptEntityOptions.SetRejectMessage(Resources.ResourceStrings.JY());
                    // exactMatch accepts only the Polyline class itself; any other pick gets the
                    // reject message.
                    promptEntityOptions.AddAllowedClass(typeof(Polyline), exactMatch: true);
                    PromptEntityResult promptEntityResult = editor.GetEntity(promptEntityOptions);
                    // Cancel or any other non-OK status ends the command before anything is
                    // changed.
                    if (promptEntityResult.Status != PromptStatus.OK)
                    {
                        return;
                    }
                    using (Transaction transaction = database.TransactionManager.StartTransaction())
                    {
                        Polyline polyline = (Polyline)transaction.GetObject(promptEntityResult.ObjectId, OpenMode.ForWrite);
                        // Elevations within 1e-9 of zero are left alone; any larger value is set
                        // to 0 so the boundary lies at Z = 0.
                        if (Math.Abs(polyline.Elevation) > 1E-09)
                        {
                            polyline.Elevation = 0.0;
                        }
                        if (!LotTools.IsValidLot(polyline, Resources.ResourceStrings.uX()))
                        {
                            // Returning here skips Commit, so disposing the transaction aborts it
                            // and the elevation change above is undone.
                            return;
                        }
                        transaction.Commit();
                    }
                    // Runs after the commit because it receives only the id. The id is then
                    // stored, so later runs skip the prompt.
                    TextAndTableSetup.OrientPolylineCounterClockwise(promptEntityResult.ObjectId);
                    DrawingSettings.FirstLayerId(promptEntityResult.ObjectId);
                }
                // Fallback lot number, kept when no matching text is found inside the boundary.
                string lotNumber = Resources.ResourceStrings.Mg();
                using (Transaction extentsEntityTransaction = database.TransactionManager.StartTransaction())
                {
                    Polyline boundary = extentsEntityTransaction.GetObject(DrawingSettings.FirstLayerId(), OpenMode.ForRead) as Polyline;
                    if (boundary != null)
                    {
                        List<Point2d> vertices = LotTools.GetPolylineVertices(boundary, 8);
                        // Scans every model-space entity. The first DBText on layer PV() whose
                        // insertion point lies inside the boundary supplies the trimmed lot
                        // number, and the loop stops there. If the stored id is not a Polyline,
                        // the fallback stays.
                        foreach (ObjectId objectId in (BlockTableRecord)extentsEntityTransaction.GetObject(SymbolUtilityServices.GetBlockModelSpaceId(database), OpenMode.ForRead))
                        {
                            DBText dbText = extentsEntityTransaction.GetObject(objectId, OpenMode.ForRead) as DBText;
                            if (dbText != null && dbText.Layer.Equals(Resources.ResourceStrings.PV(), StringComparison.OrdinalIgnoreCase))
                            {
                                Point3d position = dbText.Position;
                                if (LotTools.IsPointInside(new Point2d(position.X, position.Y), vertices))
                                {
                                    lotNumber = dbText.TextString.Trim();
                                    break;
                                }
                            }
                        }
                    }
                    extentsEntityTransaction.Commit();
                }
                string layoutName = Resources.ResourceStrings.aCy() + lotNumber;
                // The name is a prefix plus the lot number, so a second run on the same lot
                // collides. It reports an error and stops before any layout or viewport is
                // created.
                if (instance.LayoutExists(layoutName))
                {
                    LotTools.ShowError(Resources.ResourceStrings.aCZ() + layoutName + Resources.ResourceStrings.aCz());
                    return;
                }
                // The centroid becomes the view centre of both viewports and is also stored as
                // OffsetX/OffsetY; a boundary that is not a Polyline gives the origin.
                Point3d centroid = GetBoundaryCentroid(database, DrawingSettings.FirstLayerId());
                DrawingSettings.OffsetX(centroid.X);
                DrawingSettings.OffsetY(centroid.Y);
                using (Transaction layoutTransaction = database.TransactionManager.StartTransaction())
                {
                    // Making the new layout current is required because GetCurrentLayoutSpace
                    // looks up the current layout to find where the viewports go.
                    instance.CreateLayout(layoutName);
                    instance.CurrentLayout = layoutName;
                    layoutTransaction.Commit();
                }
                double sheetWidth = 420.0;
                double sheetHeight = 297.0;
                using (Transaction viewportTransaction = database.TransactionManager.StartTransaction())
                {
                    BlockTableRecord paperSpace = GetCurrentLayoutSpace(database, viewportTransaction);
                    if (layoutType == 1)
                    {
                        // Type 1 splits the width left of a 35-unit strip into thirds. For 420 by
                        // 297, the main region is 256.67 wide and 267 high; the side region is
                        // 128.33 wide and 133.5 high. Each viewport is its region less 20 in both
                        // directions: the main one is 236.67 by 247 centred at (143.33, 148.5),
                        // the side one 108.33 by 113.5 centred at (340.83, 215.25).
                        double mainWidth = (sheetWidth - 35.0) * 2.0 / 3.0;
                        double sideWidth = (sheetWidth - 35.0) / 3.0;
                        double mainHeight = sheetHeight - 30.0;
                        double sideHeight = mainHeight / 2.0;
                        // ThirdLayerId and FourthLayerId keep the two viewport ids. The main view
                        // takes its scale from DefaultWidth() and the side view from MaxLength().
                        DrawingSettings.ThirdLayerId(CreateViewport(paperSpace, viewportTransaction, new Point3d(15.0 + mainWidth / 2.0, 15.0 + mainHeight / 2.0, 0.0), mainWidth - 20.0, mainHeight - 20.0, centroid, DrawingSettings.DefaultWidth()));
                        DrawingSettings.FourthLayerId(CreateViewport(paperSpace, viewportTransaction, new Point3d(sheetWidth - 15.0 - sideWidth / 2.0, 15.0 + sideHeight + sideHeight / 2.0, 0.0), sideWidth - 20.0, sideHeight - 20.0, centroid, DrawingSettings.MaxLength()));
                        // Placement values are stored before the grid, frame and label steps run.
                        // For type 1, Width and Diameter become 276.67, Radius 138.5, and Length
                        // is Radius less 10 × sideWidth / 260, about 133.56.
                        DrawingSettings.Width(20.0 + mainWidth);
                        DrawingSettings.Radius(5.0 + sideHeight);
                        DrawingSettings.Diameter(20.0 + mainWidth);
                        DrawingSettings.Length(5.0 + sideHeight - 10.0 * sideWidth / 260.0);
                        DrawingSettings.Pitch(sideWidth);
                        DrawingSettings.Gap(25.0 + mainWidth - 50.0);
                        DrawingSettings.Inset(35.0);
                        DrawingSettings.Offset(sheetWidth - 15.0 - sideWidth / 2.0 - 13.5);
                        DrawingSettings.Gain(sheetHeight - sideHeight + 5.0);
                        DrawingSettings.Depth(35.0);
                        DrawingSettings.Height(35.0);
                    }
                    else
                    {
                        // Type 2 uses fixed sizes. The 270 by 179 main view has its top-left
                        // corner at (15, 282); the 115 by 125 side view has its top-right corner
                        // at (405, 282).
                        double mainViewWidth = 270.0;
                        double mainViewHeight = 179.0;
                        double sideViewWidth = 115.0;
                        double sideViewHeight = 125.0;
                        DrawingSettings.ThirdLayerId(CreateViewport(paperSpace, viewportTransaction, new Point3d(15.0 + mainViewWidth / 2.0, sheetHeight - 15.0 - mainViewHeight / 2.0, 0.0), mainViewWidth, mainViewHeight, centroid, DrawingSettings.DefaultWidth()));
                        DrawingSettings.FourthLayerId(CreateViewport(paperSpace, viewportTransaction, new Point3d(sheetWidth - 15.0 - sideViewWidth / 2.0, sheetHeight - 15.0 - sideViewHeight / 2.0, 0.0), sideViewWidth, sideViewHeight, centroid, DrawingSettings.MaxLength()));
                        // Width and Diameter become 182 here; the other placement values are fixed
                        // numbers.
                        DrawingSettings.Width(15.0 + mainViewWidth - 103.0);
                        DrawingSettings.Radius(115.0);
                        DrawingSettings.Diameter(15.0 + mainViewWidth - 103.0);
                        DrawingSettings.Length(115.0);
                        DrawingSettings.Pitch(100.0);
                        DrawingSettings.Gap(31.0);
                        DrawingSettings.Inset(93.0);
                        DrawingSettings.Offset(338.0);
                        DrawingSettings.Gain(149.0);
                        DrawingSettings.Depth(15.0);
                        DrawingSettings.Height(78.0);
                    }
                    viewportTransaction.Commit();
                }
                if (layoutType == 1)
                {
                    GridDrawing.DrawViewportGridLabeled();
                    GridDrawing.DrawViewportGridNarrow();
                }
                else
                {
                    GridDrawing.DrawViewportGrid();
                    GridDrawing.DrawViewportGridPlain();
                }
                // Frames and the vertex, area and description labels come after the viewports and
                // the DrawingSettings values exist.
                FrameDrawer.DrawFrameA();
                FrameDrawer.ConfigTagAttribute();
                FrameDrawer.DrawFrameQ();
                ParcelCommands.LabelPolylineVertices();
                ParcelCommands.CreateParcelAreaLabel();
                ParcelCommands.CreateDescriptionLabel();
                if (layoutType == 1)
                {
                    // The GJ() block goes near the top-left corner, at (50, 247) here and at (35,
                    // 262) for type 2.
                    InsertBlock(new Point3d(50.0, sheetHeight - 50.0, 0.0), Path.Combine(Resources.ResourceStrings.GJ(), Resources.ResourceStrings.TW()), Resources.ResourceStrings.acA());
                    // The logo file is FilePath() plus the ig() suffix inside the aca() folder. A
                    // missing file skips the logo without a message, and the block is named after
                    // FilePath() without its extension.
                    string logoPath = Path.Combine(Resources.ResourceStrings.aca(), DrawingSettings.FilePath() + Resources.ResourceStrings.ig());
                    if (File.Exists(logoPath))
                    {
                        InsertBlock(new Point3d(sheetWidth - 15.0, 15.0, 0.0), logoPath, Path.GetFileNameWithoutExtension(DrawingSettings.FilePath()));
                    }
                }
                else
                {
                    InsertBlock(new Point3d(35.0, sheetHeight - 35.0, 0.0), Path.Combine(Resources.ResourceStrings.GJ(), Resources.ResourceStrings.TW()), Resources.ResourceStrings.acA());
                }
                editor.Regen();
                LotTools.ShowInfo(Resources.ResourceStrings.acB() + lotNumber + Resources.ResourceStrings.acb());
            }
            catch (global::System.Exception ex)
            {
                LotTools.ShowError(Resources.ResourceStrings.acC() + ex.Message);
            }
        }

        /// <summary>
        /// Shows the acc() message only when the licence file validates; otherwise nothing is
        /// shown.
        /// </summary>
        public static void CheckPrimaryCondition()
        {
            if (LicenseChecker.ValidateLicenseFile())
            {
                LotTools.ShowInfo(Resources.ResourceStrings.acc());
            }
        }

        /// <summary>
        /// Shows the acD() message only while IsTrialExpired returns false.
        /// </summary>
        public static void CheckSecondaryCondition()
        {
            if (!LicenseChecker.IsTrialExpired())
            {
                LotTools.ShowInfo(Resources.ResourceStrings.acD());
            }
        }

        /// <summary>
        /// Adds one viewport to the given space and returns its id. ViewHeight is height / 1000 ×
        /// scale, with 250 used when scale is zero or negative. A 247-high viewport at scale 250
        /// shows 61.75 model units, so one paper unit spans 0.25 model units.
        /// </summary>
        private static ObjectId CreateViewport(BlockTableRecord space, Transaction transaction, Point3d center, double width, double height, Point3d viewCenter, double scale)
        {
            Viewport viewport = new Viewport
            {
                CenterPoint = center,
                Width = width,
                Height = height
            };
            viewport.Layer = Resources.ResourceStrings.PR();
            viewport.ColorIndex = 250;
            // SetDatabaseDefaults resets layer and colour to the database's current values, so
            // both are assigned again after the entity is appended.
            if (space.Database != null)
            {
                viewport.SetDatabaseDefaults(space.Database);
            }
            space.AppendEntity(viewport);
            transaction.AddNewlyCreatedDBObject(viewport, true);
            viewport.Layer = Resources.ResourceStrings.PR();
            viewport.ColorIndex = 250;
            viewport.Locked = false;
            // A plan view down the Z axis, so ViewCenter is the boundary centroid in world X and
            // Y.
            viewport.ViewDirection = global::Autodesk.AutoCAD.Geometry.Vector3d.ZAxis;
            viewport.ViewTarget = global::Autodesk.AutoCAD.Geometry.Point3d.Origin;
            viewport.ViewCenter = new global::Autodesk.AutoCAD.Geometry.Point2d(viewCenter.X, viewCenter.Y);
            viewport.ViewHeight = height / 1000.0 * ((scale > 0.0) ? scale : 250.0);
            // A failure to switch the viewport on is ignored; the viewport is still locked and its
            // id returned.
            try
            {
                viewport.On = true;
            }
            catch
            {
            }
            viewport.Locked = true;
            return viewport.ObjectId;
        }

        /// <summary>
        /// Every block goes through FrameDrawer.A with the same Gl() argument and colour index 250,
        /// the colour also given to the viewports.
        /// </summary>
        private static void InsertBlock(Point3d position, string path, string name)
        {
            FrameDrawer.InsertBlock(path, name, position, Resources.ResourceStrings.Gl(), 250, null);
        }

        /// <summary>
        /// Opens its own read transaction and returns the origin when the id is not a Polyline.
        /// </summary>
        private static Point3d GetBoundaryCentroid(Database database, ObjectId objectId)
        {
            using (Transaction transaction = database.TransactionManager.StartTransaction())
            {
                Polyline boundary = transaction.GetObject(objectId, OpenMode.ForRead) as Polyline;
                if (boundary != null)
                {
                    return LotTools.GetPolygonCentroid(boundary);
                }
                return global::Autodesk.AutoCAD.Geometry.Point3d.Origin;
            }
        }

        /// <summary>
        /// Resolves the current layout by name to its block table record, opened for write so
        /// entities can be appended; the caller's transaction owns both opened objects.
        /// </summary>
        private static BlockTableRecord GetCurrentLayoutSpace(Database database, Transaction transaction)
        {
            LayoutManager instance = LayoutManager.Current;
            ObjectId layoutId = instance.GetLayoutId(instance.CurrentLayout);
            Layout layout = (Layout)transaction.GetObject(layoutId, OpenMode.ForRead);
            return (BlockTableRecord)transaction.GetObject(layout.BlockTableRecordId, OpenMode.ForWrite);
        }
    }
}

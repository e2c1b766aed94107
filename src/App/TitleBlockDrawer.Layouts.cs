/*
 * Builds survey plan sheets on paper-space layouts and batch-creates blank template files.
 * ExportDrawing makes an in-memory drawing, draws an empty sheet on up to two of its layouts and
 * saves it to disk. RunBatch runs ExportDrawing once per catalog product, writes the report
 * documents, and then shows one dialog listing what it made. CreateSheetLayout adds a new layout
 * to the current drawing, calls DrawSheetFrame for borders, viewports and north arrow, and then
 * fills the side panel with tables from top to bottom. DrawSheetFrame returns the panel bounds
 * that CreateSheetLayout uses for that stacking.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Geometry;
using CadTools;

namespace App
{
	public static partial class TitleBlockDrawer
	{
		/// <summary>
		/// Returns true and a success summary once the file is saved; any exception becomes false
		/// with the message in summary. The process-wide working database is switched to the new
		/// drawing while it is built and restored before that drawing is disposed, even on the early return.
		/// </summary>
		public static bool ExportDrawing(string altText, string exportedLayout, bool bim360Offset, string outputPath, out string summary)
		{
			LayoutInput input = default(LayoutInput);
			input.cos = bim360Offset;
			summary = Resources.ResourceStrings.C();
			// The normalized code is used both for the catalog lookup and as the product code
			// passed to DrawSheetFrame, so it picks the sheet arrangement.
			input.Name = TemplateCatalog.NormalizeProductCode(altText);
			Database workingDatabase = HostApplicationServices.WorkingDatabase;
			try
			{
				LayoutSpec spec;
				spec.Provider = TemplateCatalog.FindProductByCode(input.Name);
				// Both arguments true give a drawing with default contents that is not tied to an
				// open document, so it never appears in the editor.
				using (Database database = new Database(buildDefaultDrawing: true, noDocument: true))
				{
					HostApplicationServices.WorkingDatabase = database;
					try
					{
						using (Transaction transaction = database.TransactionManager.StartTransaction())
						{
							// This runs before any layout is touched, so the layers and the text style
							// used by the frame already exist in this database.
							ObjectId textStyleId = EnsureLayersAndStyles(database, transaction);
							DBDictionary dBDictionary = (DBDictionary)transaction.GetObject(database.LayoutDictionaryId, OpenMode.ForRead);
							List<Layout> layouts = new List<Layout>();
							foreach (DBDictionaryEntry item in dBDictionary)
							{
								// Skips the one layout whose key matches a fixed resource string,
								// compared case-insensitively; every other layout is opened for
								// writing.
								if (!item.Key.Equals(Resources.ResourceStrings.ak(), StringComparison.OrdinalIgnoreCase))
								{
									layouts.Add((Layout)transaction.GetObject(item.Value, OpenMode.ForWrite));
								}
							}
							if (layouts.Count == 0)
							{
								summary = Resources.ResourceStrings.aAU();
								return false;
							}
							string[] sheetSizes = new string[2]
							{
								Resources.ResourceStrings.be(),
								Resources.ResourceStrings.bF()
							};
							// Only as many layouts as there are sheet sizes get a sheet. With three
							// usable layouts, only the first two are used, in dictionary order, and
							// the third is left as it is.
							int count = Math.Min(layouts.Count, sheetSizes.Length);
							for (int i = 0; i < count; i++)
							{
								// Each layout is paired with the sheet size at the same index, so the
								// first layout gets the first size and the second layout gets the
								// second.
								Layout layout = layouts[i];
								string sheetSize = sheetSizes[i];
								(double width, double height) tuple = GetPaperDimensions2(sheetSize, input.cos);
								double pageWidth = tuple.width;
								double pageHeight = tuple.height;
								ConfigurePlotSettings(layout, sheetSize, input.cos);
								BlockTableRecord layoutRecord = (BlockTableRecord)transaction.GetObject(layout.BlockTableRecordId, OpenMode.ForWrite);
								ObjectId pViewportId = ObjectId.Null;
								// If reading the viewports throws, pViewportId stays null, and the
								// loop below erases every viewport except number 1.
								try
								{
									ObjectIdCollection viewports = layout.GetViewports();
									if (viewports != null && viewports.Count > 0)
									{
										pViewportId = viewports[0];
									}
								}
								catch
								{
								}
								foreach (ObjectId item2 in layoutRecord)
								{
									// Viewport number 1 is the layout's own paper-space viewport, so
									// it is kept along with the first listed viewport. All other
									// viewports are erased so the frame draws onto an empty sheet.
									if (transaction.GetObject(item2, OpenMode.ForWrite) is Viewport viewport && item2 != pViewportId && viewport.Number != 1)
									{
										viewport.Erase();
									}
								}
								PageSettings settings = CreateLayoutSettings(sheetSize, ref input, ref spec);
								// sheetOnly is true with a zero view size and the origin as center, so
								// the frame draws fixed headings and placeholder labels instead of
								// plan data. The out values are not needed here and are discarded.
								DrawSheetFrame(database, layoutRecord, transaction, textStyleId, pageWidth, pageHeight, input.Name, settings, Point3d.Origin, 0.0, 0.0, true, out _, out _, out _, out _, out _, out _, out _, out _, out _);
							}
							transaction.Commit();
						}
						// The output folder is created first, so SaveAs does not fail for a missing
						// directory. The save happens after the commit so the file holds the finished
						// sheets.
						Directory.CreateDirectory(Path.GetDirectoryName(outputPath));
						database.SaveAs(outputPath, DwgVersion.AC1032);
						summary = Resources.ResourceStrings.aAu() + input.Name + Resources.ResourceStrings.aAV() + outputPath + Resources.ResourceStrings.LR();
						return true;
					}
					finally
					{
						HostApplicationServices.WorkingDatabase = workingDatabase;
					}
				}
			}
			catch (Exception ex)
			{
				summary = Resources.ResourceStrings.aAv() + ex.Message;
				return false;
			}
			finally
			{
				HostApplicationServices.WorkingDatabase = workingDatabase;
			}
		}

		/// <summary>
		/// A target file that already exists is never overwritten; it goes on the skipped list. A
		/// failed export is on neither list, and its detail text is dropped.
		/// </summary>
		public static void RunBatch()
		{
			string sflpFolder = TemplateCatalog.EnsureSflpFolder();
			string docxFolder = TemplateCatalog.EnsureDocxFolder();
			List<string> created = new List<string>();
			List<string> skipped = new List<string>();
			string detail;
			foreach (TemplatePathSet configuration in TemplateCatalog.Products)
			{
				string dwgPath = Path.Combine(sflpFolder, configuration.GetViasFolder() + Resources.ResourceStrings.aAW());
				// The DWG path is built from the product's folder name plus a fixed suffix, so the
				// existence check and the export target are the same file.
				if (File.Exists(dwgPath))
				{
					skipped.Add(configuration.GetViasFolder() + Resources.ResourceStrings.aAw());
				}
				else if (ExportDrawing(configuration.GetViasFolder(), configuration.GetLayoutFile(), bim360Offset: true, dwgPath, out detail))
				{
					created.Add(configuration.GetViasFolder() + Resources.ResourceStrings.aAX());
				}
			}
			string[] reportNames = new string[5]
			{
				Resources.ResourceStrings.aAx(),
				Resources.ResourceStrings.aAY(),
				Resources.ResourceStrings.aAy(),
				Resources.ResourceStrings.Ya(),
				Resources.ResourceStrings.Vo()
			};
			foreach (string exportedLayout in reportNames)
			{
				string outputPath = Path.Combine(docxFolder, exportedLayout + Resources.ResourceStrings.bp());
				// The five report names are fixed, and each becomes a document in the docx folder
				// under the same skip-if-present rule as the drawings.
				if (File.Exists(outputPath))
				{
					skipped.Add(exportedLayout + Resources.ResourceStrings.aAZ());
				}
				else if (ReportExporter.ExportSimpleReport(exportedLayout, outputPath, out detail))
				{
					created.Add(exportedLayout + Resources.ResourceStrings.bp());
				}
			}
			// With nothing created, the message is a single fixed string. Otherwise it starts with
			// the created count and the joined names.
			string message = ((created.Count <= 0) ? Resources.ResourceStrings.aAz() : (string.Format(Resources.ResourceStrings.aaA(), created.Count) + string.Join(Resources.ResourceStrings.aaa(), created)));
			// The skipped list is shown only when something was also created; if everything was
			// skipped, the dialog shows only the nothing-created message.
			if (skipped.Count > 0 && created.Count > 0)
			{
				message += string.Format(Resources.ResourceStrings.aaB(), skipped.Count) + string.Join(Resources.ResourceStrings.aS(), skipped);
			}
			InfoDialog.Show(Resources.ResourceStrings.aab(), Resources.ResourceStrings.aaC(), message, new (string, string)[2]
			{
				(Resources.ResourceStrings.aac(), sflpFolder),
				(Resources.ResourceStrings.aaD(), docxFolder)
			}, ExportFormat.Text);
		}

		private static bool CreateSheetLayout(Database database, Editor editor, LayoutManager layoutManager, string layoutName, PageSettings layout, List<Point2d> viewportCoordinates, Point3d viewportCenter, double vpWidth, double vpHeight, out string summary, Point3d? legacyViewCenter = null)
		{
			// The page settings give the product code, the sheet size and the flag passed to
			// GetPaperDimensions2 and ConfigurePlotSettings, so paper size and plot setup come
			// from the same values.
			string productCode = TemplateCatalog.NormalizeProductCode(layout.Kind);
			var (pageWidth, pageHeight) = GetPaperDimensions2(layout.Path, layout.Autoscale);
			// Making the new layout current before the second transaction means
			// GetCurrentLayoutBlock is called with the new layout current. The plot settings are
			// committed in their own transaction first.
			ObjectId pLayoutId = layoutManager.CreateLayout(layoutName);
			layoutManager.CurrentLayout = layoutName;
			using (Transaction transaction = database.TransactionManager.StartTransaction())
			{
				ConfigurePlotSettings((Layout)transaction.GetObject(pLayoutId, OpenMode.ForWrite), layout.Path, layout.Autoscale);
				transaction.Commit();
			}
			ObjectId viewportId;
			ObjectId locatorViewportId;
			ObjectId northArrowId;
			double panelX;
			double panelWidth;
			double panelTopY;
			double panelBottomY;
			double margin;
			using (Transaction transaction2 = database.TransactionManager.StartTransaction())
			{
				BlockTableRecord acBlkTblRec = GetCurrentLayoutBlock(database, transaction2);
				ObjectId textStyleId = LotTools.GetTextStyleId(database, transaction2, Resources.ResourceStrings.GN());
				// Clears viewports left on the new layout, keeping number 1, so the only viewports
				// are the ones DrawSheetFrame adds.
				foreach (ObjectId item in acBlkTblRec)
				{
					if (transaction2.GetObject(item, OpenMode.ForWrite) is Viewport viewport && viewport.Number != 1)
					{
						viewport.Erase();
					}
				}
				// The map viewport is centered on legacyViewCenter when it is given, otherwise on
				// viewportCenter. The point table below still uses viewportCenter.
				Point3d legacyCenter = legacyViewCenter ?? viewportCenter;
				DrawSheetFrame(database, acBlkTblRec, transaction2, textStyleId, pageWidth, pageHeight, productCode, layout, legacyCenter, vpWidth, vpHeight, false, out viewportId, out locatorViewportId, out northArrowId, out panelX, out panelWidth, out panelTopY, out panelBottomY, out margin, out _);
				// A nonzero Tolerance value is applied as a rotation to both the main viewport and
				// the north arrow block, so the arrow turns with the view. Values within 1E-06 of
				// zero skip both.
				if (Math.Abs(layout.Tolerance) > 1E-06)
				{
					if (!viewportId.IsNull && transaction2.GetObject(viewportId, OpenMode.ForWrite) is Viewport viewport2)
					{
						TORRINOR.VinculoNorteGrilla.AplicarGiroManteniendoEncuadre(viewport2, layout.Tolerance, legacyCenter);
					}
					if (!northArrowId.IsNull && transaction2.GetObject(northArrowId, OpenMode.ForWrite) is BlockReference blockReference)
					{
						blockReference.Rotation = layout.Tolerance;
					}
				}
				// The new main and locator viewport ids are handed to DrawingSettings before the
				// commit. Either may be null if the frame did not create that viewport.
				DrawingSettings.ThirdLayerId(viewportId);
				DrawingSettings.FourthLayerId(locatorViewportId);
				transaction2.Commit();
			}
			LinkNorthArrows(database, layout, northArrowId);
			// The detail table needs the Highlighted flag and at least one of revision, stamp,
			// creator or notes to be non-blank.
			bool showDetail = layout.Highlighted && (!string.IsNullOrWhiteSpace(layout.Revision) || !string.IsNullOrWhiteSpace(layout.Stamp) || !string.IsNullOrWhiteSpace(layout.Creator) || !string.IsNullOrWhiteSpace(layout.Notes));
			if (productCode == Resources.ResourceStrings.aad())
			{
				// For this product the two tables sit side by side under the map. With a 400 by
				// 280 page and margin 11, tableWidth = 378 × 0.67 = 253.26 and tableY = 11 + 2 +
				// 258 × 0.25 = 77.5. The summary table is 121.56 wide at x 13.5, and the data
				// table is 124.10 wide at x 137.6.
				double tableWidth = (pageWidth - 2.0 * margin) * 0.67;
				double tableHeight = (pageHeight - 2.0 * margin) * 0.25;
				double tableY = margin + 2.0 + tableHeight;
				DrawSummaryTable2(database, margin + 2.5, tableY, tableWidth * 0.48, layout, vpWidth);
				DrawDataTable(database, margin + 2.5 + tableWidth * 0.49, tableY, tableWidth * 0.49, layout, vpWidth);
			}
			else if (!string.IsNullOrWhiteSpace(layout.Footer))
			{
				// The footer summary table is drawn at the top of the side panel, and panelTopY
				// moves down by its height plus 3 so later tables start below it.
				double summaryHeight = DrawSummaryTable(database, panelX, panelTopY, panelWidth, layout, vpWidth);
				panelTopY -= summaryHeight + 3.0;
			}
			// 26 units are kept free at the bottom of the panel for the detail table. The point
			// table always gets at least 30 units of height, even if the panel is smaller.
			double reservedHeight = ((showDetail && productCode != Resources.ResourceStrings.Vs()) ? 26.0 : 0.0);
			// Example: panel top 203.2, bottom 74.5, 26 reserved → 203.2 − 74.5 − 26 − 5 = 97.7
			// units allowed for the point table.
			double maxTableHeight = Math.Max(30.0, panelTopY - panelBottomY - reservedHeight - 5.0);
			double pointTableHeight = DrawPointTable(database, layout, viewportCoordinates, vpWidth, vpHeight, viewportCenter, panelX, panelTopY, panelWidth, maxTableHeight);
			panelTopY -= pointTableHeight + 5.0;
			// After the point table moves the top down by its height plus 5, the detail table is
			// drawn only if at least 15 units of panel are left.
			if (showDetail && productCode != Resources.ResourceStrings.Vs() && panelTopY - panelBottomY >= 15.0)
			{
				DrawDetailTable(database, layout, panelX, panelTopY, panelWidth, panelTopY - panelBottomY);
			}
			DrawTitleBlock(layout);
			// The image path is inserted only if the file exists. A failed insert is ignored so
			// the layout is still finished and reported.
			if (!string.IsNullOrWhiteSpace(layout.Comment) && File.Exists(layout.Comment))
			{
				try
				{
					FrameDrawer.InsertRasterImage(layout.Comment, margin + 18.0, margin + 32.0, 62.0, 45.0);
				}
				catch
				{
				}
			}
			editor.Regen();
			// Zooms to the full page from (0,0) to the paper size, so the whole sheet is in view
			// after the regen.
			ZoomToWindow(editor, 0.0, 0.0, pageWidth, pageHeight);
			TemplatePathSet configuration = TemplateCatalog.FindProductByCode(productCode);
			summary = Resources.ResourceStrings.aAF() + layoutName + Resources.ResourceStrings.aaE() + configuration.GetViasFolder() + Resources.ResourceStrings.Ks() + layout.Path + Resources.ResourceStrings.BF() + (layout.Autoscale ? Resources.ResourceStrings.zJ() : Resources.ResourceStrings.zi()) + Resources.ResourceStrings.rN() + string.Format(Resources.ResourceStrings.aae(), DrawingSettings.DefaultWidth(), viewportCoordinates.Count, configuration.GetBlocksFolder());
			LotTools.ShowInfo(summary);
			return true;
		}

		/// <summary>
		/// Every out value is assigned on both branches. The product code selects the arrangement:
		/// one code puts a horizontal strip across the bottom with a vertical divider, and all
		/// others use a single vertical divider with a locator viewport and title block in the
		/// right-hand panel.
		/// </summary>
		private static void DrawSheetFrame(Database database, BlockTableRecord layoutRecord, Transaction transaction, ObjectId textStyleId, double pageWidth, double pageHeight, string productCode, PageSettings layout, Point3d viewportCenter, double vpWidth, double vpHeight, bool sheetOnly, out ObjectId viewportId, out ObjectId locatorViewportId, out ObjectId northArrowId, out double panelX, out double panelWidth, out double panelTopY, out double panelBottomY, out double margin, out double stripHeight)
		{
			viewportId = ObjectId.Null;
			locatorViewportId = ObjectId.Null;
			northArrowId = ObjectId.Null;
			// The margin is 7 when the sheet size equals the second size used by ExportDrawing,
			// and 11 otherwise.
			margin = ((layout.Path == Resources.ResourceStrings.bF()) ? 7.0 : 11.0);
			double innerWidth = pageWidth - 2.0 * margin;
			double innerHeight = pageHeight - 2.0 * margin;
			// Three nested rectangles: the page edge, the margin frame, and a second frame 1.4
			// inside the margin. Most later positions are offset from this 1.4 inset.
			AddBorderRectangle(layoutRecord, transaction, 0.0, 0.0, pageWidth, pageHeight, Resources.ResourceStrings.PR(), 8, 0.0);
			AddBorderRectangle(layoutRecord, transaction, margin, margin, pageWidth - margin, pageHeight - margin, Resources.ResourceStrings.PR(), 250, 0.45);
			AddBorderRectangle(layoutRecord, transaction, margin + 1.4, margin + 1.4, pageWidth - margin - 1.4, pageHeight - margin - 1.4, Resources.ResourceStrings.PR(), 8, 0.15);
			// Each scale comes first from DrawingSettings if it is positive, then from the page
			// settings if positive, and finally from the fixed fallback: 500 for the map and 2000
			// for the locator.
			double mainScale = ((DrawingSettings.DefaultWidth() > 0.0) ? DrawingSettings.DefaultWidth() : ((layout.MinimumLength > 0.0) ? layout.MinimumLength : 500.0));
			double locatorScale = ((DrawingSettings.MaxLength() > 0.0) ? DrawingSettings.MaxLength() : ((layout.MaximumLength > 0.0) ? layout.MaximumLength : 2000.0));
			if (productCode == Resources.ResourceStrings.Vs())
			{
				// Example with a 400 by 280 page and margin 11: stripHeight = 258 × 0.24 = 61.92
				// and stripTop = 74.32. The divider is at 11 + 378 × 0.68 = 268.04, and the panel
				// starts at 270.04 and is 117.16 wide.
				stripHeight = innerHeight * 0.24;
				double stripTop = margin + 1.4 + stripHeight;
				double mapWidth = innerWidth * 0.68;
				double dividerX = margin + mapWidth;
				panelX = dividerX + 2.0;
				panelWidth = pageWidth - margin - 1.8 - panelX;
				Line horizontalLine = new Line(new Point3d(margin + 1.4, stripTop, 0.0), new Point3d(pageWidth - margin - 1.4, stripTop, 0.0))
				{
					Layer = Resources.ResourceStrings.PR(),
					ColorIndex = 250
				};
				Line verticalLine = new Line(new Point3d(dividerX, margin + 1.4, 0.0), new Point3d(dividerX, pageHeight - margin - 1.4, 0.0))
				{
					Layer = Resources.ResourceStrings.PR(),
					ColorIndex = 250
				};
				layoutRecord.AppendEntity(horizontalLine);
				transaction.AddNewlyCreatedDBObject(horizontalLine, add: true);
				layoutRecord.AppendEntity(verticalLine);
				transaction.AddNewlyCreatedDBObject(verticalLine, add: true);
				string heading = (sheetOnly ? Resources.ResourceStrings.aaf() : string.Format(Resources.ResourceStrings.aaF(), mainScale));
				AddText(database, layoutRecord, transaction, heading, new Point3d(margin + 4.0, pageHeight - margin - 5.2, 0.0), 2.3, 250, Resources.ResourceStrings.Gm(), textStyleId, TextHorizontalMode.TextLeft);
				// The map viewport sits above the strip with 8 units of clearance and is at least
				// 60 by 55. In the example it is 239.04 by 176.68, centered at (139.52, 170.66).
				double mapViewWidth = Math.Max(60.0, mapWidth - 18.0);
				double mapViewHeight = Math.Max(55.0, pageHeight - margin - 10.0 - (stripTop + 8.0));
				double mapViewX = margin + 9.0 + mapViewWidth / 2.0;
				double mapViewY = stripTop + 8.0 + mapViewHeight / 2.0;
				viewportId = AddViewport(layoutRecord, transaction, new Point3d(mapViewX, mapViewY, 0.0), mapViewWidth, mapViewHeight, viewportCenter, mainScale);
				DrawingSettings.OffsetZ(mapViewX);
				DrawingSettings.Tolerance(mapViewY);
				// The north arrow is placed 16 left of the divider and 20 below the top margin,
				// which puts it inside the upper-right corner of the map area.
				northArrowId = InsertNorthArrowBlock2(database, layoutRecord, transaction, textStyleId, dividerX - 16.0, pageHeight - margin - 20.0);
				DrawFrame(database, layoutRecord, transaction, textStyleId, margin + 1.8, margin + 1.8, mapWidth - 3.0, stripHeight - 0.8, dividerX + 1.5, panelWidth, layout, vpWidth, vpHeight, sheetOnly);
				panelTopY = pageHeight - margin - 5.0;
				panelBottomY = stripTop + 2.5;
				if (sheetOnly)
				{
					AddText(database, layoutRecord, transaction, Resources.ResourceStrings.zy(), new Point3d(panelX, panelTopY, 0.0), 2.2, 5, Resources.ResourceStrings.Gm(), textStyleId, TextHorizontalMode.TextLeft);
				}
				return;
			}
			// The map takes 56% of the inner width for one product code and 66% for the others.
			// Example: 378 × 0.66 = 249.48, so the divider is at 260.48 and the panel starts at
			// 262.98 and is 124.02 wide.
			double mapRatio = ((productCode == Resources.ResourceStrings.VS()) ? 0.56 : 0.66);
			double mapAreaWidth = innerWidth * mapRatio;
			double panelDividerX = margin + mapAreaWidth;
			panelX = panelDividerX + 2.5;
			panelWidth = pageWidth - margin - 2.0 - panelX;
			stripHeight = ((layout.Path == Resources.ResourceStrings.bF()) ? 44.0 : 58.0);
			Line dividerLine = new Line(new Point3d(panelDividerX, margin + 1.4, 0.0), new Point3d(panelDividerX, pageHeight - margin - 1.4, 0.0))
			{
				Layer = Resources.ResourceStrings.PR(),
				ColorIndex = 250
			};
			layoutRecord.AppendEntity(dividerLine);
			transaction.AddNewlyCreatedDBObject(dividerLine, add: true);
			DrawFrame(database, layoutRecord, transaction, textStyleId, panelX, margin + 2.0, panelWidth, stripHeight, productCode, layout, vpWidth, vpHeight, sheetOnly);
			// The locator takes 32% of the height left above the title block. Example: (258 − 58 −
			// 10) × 0.32 = 60.8, giving a height of max(34, 50.8) = 50.8, centered at y 234.1, 9.5
			// below the top margin.
			double locatorArea = (innerHeight - stripHeight - 10.0) * 0.32;
			double locatorWidth = Math.Max(46.0, panelWidth - 4.0);
			double locatorHeight = Math.Max(34.0, locatorArea - 10.0);
			double locatorX = panelX + panelWidth / 2.0;
			double locatorY = pageHeight - margin - 9.5 - locatorHeight / 2.0;
			locatorViewportId = AddViewport(layoutRecord, transaction, new Point3d(locatorX, locatorY, 0.0), locatorWidth, locatorHeight, viewportCenter, locatorScale);
			string locatorLabel = ((productCode == Resources.ResourceStrings.aad()) ? string.Format(Resources.ResourceStrings.aaG(), locatorScale) : string.Format(Resources.ResourceStrings.aaG(), locatorScale));
			AddText(database, layoutRecord, transaction, locatorLabel, new Point3d(locatorX, pageHeight - margin - 5.2, 0.0), 2.0, 5, Resources.ResourceStrings.Gm(), textStyleId, TextHorizontalMode.TextCenter);
			// For the product with side-by-side tables, the map starts 36% of the inner height up
			// so the tables fit beneath it. Otherwise it starts 24 units above the margin. The
			// Hidden flag widens every map padding.
			double mapBottom = ((productCode == Resources.ResourceStrings.aad()) ? (innerHeight * 0.36) : 24.0);
			double sidePadding = (layout.Hidden ? 15.0 : 7.0);
			double topPadding = (layout.Hidden ? 14.0 : 6.0);
			double bottomPadding = (layout.Hidden ? 14.0 : 6.0);
			double viewWidth = Math.Max(60.0, mapAreaWidth - 2.0 * sidePadding);
			double viewHeight = Math.Max(52.0, pageHeight - margin - topPadding - (margin + mapBottom + bottomPadding));
			double viewX = margin + sidePadding + viewWidth / 2.0;
			double viewY = margin + mapBottom + bottomPadding + viewHeight / 2.0;
			viewportId = AddViewport(layoutRecord, transaction, new Point3d(viewX, viewY, 0.0), viewWidth, viewHeight, viewportCenter, mainScale);
			DrawingSettings.OffsetZ(viewX);
			DrawingSettings.Tolerance(viewY);
			// The arrow goes 15 units inside the view's top-right corner for one product code and
			// inside its top-left corner for all others.
			double arrowX = ((productCode == Resources.ResourceStrings.VT()) ? (viewX + viewWidth / 2.0 - 15.0) : (viewX - viewWidth / 2.0 + 15.0));
			double arrowY = viewY + viewHeight / 2.0 - 15.0;
			northArrowId = InsertNorthArrowBlock2(database, layoutRecord, transaction, textStyleId, arrowX, arrowY);
			// The scale bar sits 27% up the inner height plus 5.5 for the side-by-side table
			// product, and 9 above the margin otherwise. Its label is placed 2.5 above it,
			// centered on the map.
			double scaleBarY = ((productCode == Resources.ResourceStrings.aad()) ? (margin + innerHeight * 0.27 + 5.5) : (margin + 9.0));
			DrawScaleBar(database, layoutRecord, transaction, textStyleId, margin + 10.0, scaleBarY, mainScale);
			string scaleLabel;
			if (productCode == Resources.ResourceStrings.VT())
			{
				scaleLabel = string.Format(Resources.ResourceStrings.aag(), mainScale);
			}
			else if (productCode == Resources.ResourceStrings.aad())
			{
				scaleLabel = string.Format(Resources.ResourceStrings.aaH(), mainScale);
			}
			else
			{
				scaleLabel = string.Format(Resources.ResourceStrings.aah(), mainScale);
			}
			AddText(database, layoutRecord, transaction, scaleLabel, new Point3d(viewX, scaleBarY + 2.5, 0.0), 2.3, 5, Resources.ResourceStrings.Gm(), textStyleId, TextHorizontalMode.TextCenter);
			// The 50 by 14.5 box ends 4 units left of the panel divider, and its base is 4.5 below
			// the scale bar line.
			DrawTitleStrip(database, layoutRecord, transaction, textStyleId, panelDividerX - 54.0, scaleBarY - 4.5, 50.0, 14.5, productCode);
			// The panel runs from 5.5 below the locator down to 5.5 above the title block. In the
			// example that is y 203.2 down to 74.5, which CreateSheetLayout fills with tables.
			panelTopY = locatorY - locatorHeight / 2.0 - 5.5;
			panelBottomY = margin + stripHeight + 5.5;
			if (sheetOnly)
			{
				AddText(database, layoutRecord, transaction, Resources.ResourceStrings.zy(), new Point3d(panelX, panelTopY, 0.0), 2.2, 5, Resources.ResourceStrings.Gm(), textStyleId, TextHorizontalMode.TextLeft);
				AddText(database, layoutRecord, transaction, Resources.ResourceStrings.zz(), new Point3d(panelX, panelBottomY + 22.0, 0.0), 2.2, 5, Resources.ResourceStrings.Gm(), textStyleId, TextHorizontalMode.TextLeft);
			}
		}

		/// <summary>
		/// Draws a bordered box with a centered heading, then two sample symbols on the left, each
		/// with a label. The first is a short 10-unit line and the second is a small rectangle
		/// whose label text depends on the product code.
		/// </summary>
		private static void DrawTitleStrip(Database database, BlockTableRecord acBlkTblRec, Transaction transaction, ObjectId textStyleId, double x, double y, double width, double height, string productCode)
		{
			AddBorderRectangle(acBlkTblRec, transaction, x, y, x + width, y + height, Resources.ResourceStrings.PR(), 250, 0.25);
			AddText(database, acBlkTblRec, transaction, Resources.ResourceStrings.Tb(), new Point3d(x + width / 2.0, y + height - 3.6, 0.0), 1.8, 5, Resources.ResourceStrings.Gm(), textStyleId, TextHorizontalMode.TextCenter);
			Line acEnt = new Line(new Point3d(x + 3.0, y + 6.8, 0.0), new Point3d(x + 13.0, y + 6.8, 0.0))
			{
				Layer = Resources.ResourceStrings.PS(),
				ColorIndex = 5
			};
			acBlkTblRec.AppendEntity(acEnt);
			transaction.AddNewlyCreatedDBObject(acEnt, add: true);
			AddText(database, acBlkTblRec, transaction, Resources.ResourceStrings.aaI(), new Point3d(x + 15.0, y + 6.0, 0.0), 1.45, 250, Resources.ResourceStrings.Gm(), textStyleId, TextHorizontalMode.TextLeft);
			AddBorderRectangle(acBlkTblRec, transaction, x + 3.0, y + 1.8, x + 13.0, y + 4.8, Resources.ResourceStrings.PS(), 1, 0.2);
			AddText(database, acBlkTblRec, transaction, (productCode == Resources.ResourceStrings.VT()) ? Resources.ResourceStrings.aaJ() : Resources.ResourceStrings.aai(), new Point3d(x + 15.0, y + 2.4, 0.0), 1.45, 250, Resources.ResourceStrings.Gm(), textStyleId, TextHorizontalMode.TextLeft);
		}
	}
}

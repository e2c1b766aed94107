/*
 * Draws survey annotations for closed lightweight polylines in model space: side-length texts,
 * numbered vertex circles and labels, angular dimensions, a centre note, a vertex table and an
 * area note. DrawParcel handles one polyline, and DrawParcelSequence loops over several, then adds
 * a summary table of areas and percentage shares. Each entry point works in a fixed order. First
 * it opens the polyline in a transaction that sets its elevation to zero and validates it. It then
 * calls the orientation helper and RotateStartVertex, which reorder the vertices in their own
 * transactions. Only after that does it open a drawing transaction that reads the vertices and
 * creates every entity. In the sequence command, vertex numbers are shared between parcels through
 * a list of positions already numbered and a dictionary of label ObjectIds, so a corner common to
 * two parcels gets one number and one label.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Geometry;
using App;
using Resources;
using static System.Globalization.CultureInfo;
using Application = Autodesk.AutoCAD.ApplicationServices.Core.Application;

namespace CadTools
{
	public static class ParcelPlotter
	{
		const string cylavel_pDistancia	= "CYLAVEL_PDISTANCIA";
		const string cylavel_pEtiqueta	= "CYLAVEL_PETIQUETA";
		const string cylavel_pVertices	= "CYLAVEL_PVERTICES";
		const string cylavel_pAngulo	= "CYLAVEL_PANGULO";
		const string cylavel_pTablas	= "CYLAVEL_TABLAS";
		/// <summary>
		/// Dibuja una parcela a partir de una polilínea seleccionada.
		/// Etiqueta los vértices, acota lados y ángulos, y añade una tabla de vértices
		/// y una nota con la superficie y el perímetro de la parcela.
		/// </summary>
		public static void DrawParcel()
		{
			if (!DrawingSettings.IsLoaded())
				return;
			// Runs before the active document is checked, so it runs even when the command then
			// ends for lack of a document.
			TextAndTableSetup.BuildDrawingStandards();
			Document doc = Application.DocumentManager.MdiActiveDocument;
			if (doc is null)
				return;
			Editor ed = doc.Editor;
			Database db = doc.Database;
			// The resource default is used only when the conversion yields null; the text is
			// trimmed in either case.
			string namePolyline = (Convert.ToString(DrawingSettings.Token(), InvariantCulture) ?? ResourceStrings.NamePolylineDefault()).Trim();
			string labelPolyline = (Convert.ToString(DrawingSettings.Code(), InvariantCulture) ?? ResourceStrings.LabelPolylineDefault()).Trim();
			// unitFormat formats distances, lengths and the perimeter, while angleFormat is
			// applied only to the East and North coordinate cells of the vertex table.
			string unitFormat = GetUnits(DrawingSettings.InitialCount());
			string angleFormat = GetUnits(DrawingSettings.MaxCount());
			string pointerLabel = (Convert.ToString(DrawingSettings.Identifier(), InvariantCulture) ?? ResourceStrings.PointerLabelDefault()).Trim();
			// Solicitar polilínea e asegurar vértices disponibles
			PromptEntityOptions peo = new PromptEntityOptions(ResourceStrings.SelectPolyline())
			{
				AllowNone = false
			};
			// The AutoCAD API requires the reject message to be set before AddAllowedClass is
			// called; exact-match true admits only lightweight Polyline entities, not 2D or 3D
			// polylines.
			peo.SetRejectMessage(ResourceStrings.RejectMessage());
			peo.AddAllowedClass(typeof(Polyline), true);
			PromptEntityResult entityPline = ed.GetEntity(peo);
			if (entityPline.Status != PromptStatus.OK)
			{
				LotTools.ShowError(ResourceStrings.SelectionCancelled());
				return;
			}
			// If validation fails, the method returns without Commit, so disposing the transaction
			// aborts it and the elevation change is undone.
			using (Transaction trEnsure = db.TransactionManager.StartTransaction())
			{
				Polyline pEnsure = (Polyline)trEnsure.GetObject(entityPline.ObjectId, OpenMode.ForWrite);
				// Send polylines to Z = 0.0
				if (Math.Abs(pEnsure.Elevation) > 1e-9)
					pEnsure.Elevation = 0.0;
				if (!LotTools.IsValidLot(pEnsure, ResourceStrings.CoordSource()))
					return;
				trEnsure.Commit();
			}
			// Reordering happens between the two transactions and before the vertices are read, so
			// labels, side lengths and table rows all follow the rotated vertex order.
			TextAndTableSetup.OrientPolylineCounterClockwise(entityPline.ObjectId);
			// Cancelling the start-vertex pick, or picking too far from any vertex, ends the
			// command; the elevation change committed above stays in place.
			if (!RotateStartVertex(entityPline.ObjectId))
				return;
			// Solicitar el tamaño del texto
			PromptStringOptions opts = new PromptStringOptions(ResourceStrings.AngleMessage())
			{
				AllowSpaces = false
			};
			PromptResult prompString = ed.GetString(opts);
			// Only Cancel stops here; any other status falls through to parsing with 1.0 as the
			// fallback.
			if (prompString.Status == PromptStatus.Cancel)
				return;
			// This value drives all annotation sizes. For an input of 2, vertex circles get radius
			// 0.5, vertex labels are 3 high and offset 3 from the corner, angle arc points are
			// offset 2.4, and side-length texts are 2 high.
			double angleRot = LotTools.ParseDouble(prompString.StringResult, 1.0);
			// Solicitar punto de inserción de las tablas
			PromptPointOptions ppo = new PromptPointOptions(ResourceStrings.InsertPoint1());
			PromptPointResult ppr = ed.GetPoint(ppo);
			if (ppr.Status != PromptStatus.OK)
			{
				LotTools.ShowError(ResourceStrings.IncorrectPoint());
				return;
			}
			// Z is forced to 0 to match the polyline, whose elevation was set to zero above.
			Point3d insPoint = new Point3d(ppr.Value.X, ppr.Value.Y, 0);
			// Crear segmento, etiquetas, cota y notas
			using (Transaction tr = db.TransactionManager.StartTransaction())
			{
				// Obtener la polilínea
				Polyline pl = (Polyline)tr.GetObject(entityPline.ObjectId, OpenMode.ForWrite);
				// These edits change the selected entity itself; they are discarded if the vertex
				// check below returns before Commit.
				pl.ColorIndex = 1;
				pl.ConstantWidth = 0.2;
				// Referencia al espacio 'model' propietario (no usar BlockTableRecord sin propietario para agregar)
				BlockTableRecord loBTRec = (BlockTableRecord)tr.GetObject(SymbolUtilityServices.GetBlockModelSpaceId(db), OpenMode.ForWrite);
				// Estilos de texto y de tabla
				ObjectId loStyle = LotTools.GetTextStyleId(db, tr, ResourceStrings.StileShortNarrow());
				// Returns ObjectId.Null when the named style is absent, and CreateTableLayout then
				// leaves the table's default style in place.
				ObjectId loTableStyle = GetExistingTableStyle(db, tr, ResourceStrings.NonameTableStyle());
				List<Point2d> pts = GetPolylineVertices(pl);

				// Consecutive duplicate points and a closing point equal to the first have already
				// been removed, so n counts distinct corners.
				int n = pts.Count;
				if (n < 3)
					return;
				// A negative shoelace area means the vertices run clockwise; the flag picks the
				// offset side and the angle sign in the helpers below.
				bool clockwise = ComputeSignedArea(pts) < 0;
				// Longitud de cada lado
				double[] dists = CreateHeightLabel(db, loBTRec, tr, pts, angleRot, unitFormat, loStyle);
				// Nota con superficie y longitud en el centro de la parcela
				Point3d anchurCenter = LotTools.GetPolygonCentroid(pl);
				// Dividing by 10000 turns square metres into hectares; for example 25000 m² gives
				// 2.5 ha.
				string anchurArea = (pl.Area / 10000.0).ToString(ResourceStrings.F6UnitFormat(), InvariantCulture) + ResourceStrings.HectareSuffix();
				string anchurText = ResourceStrings.CenterTitlePrefix() + namePolyline + ResourceStrings.CenterAreaPrefix() + anchurArea + ResourceStrings.CenterLengthPrefix() + pl.Length.ToString(unitFormat, InvariantCulture) + ResourceStrings.MetreSuffix();
				AddMText(loBTRec, tr, anchurText, anchurCenter, 120.0, angleRot, 1, ResourceStrings.NotesLayerName(), loStyle, AttachmentPoint.MiddleCenter);
				// Crear pequeños círculos y etiquetas numéricas
				List<Point2d> deltaDist = GetExtendedPoints(pl, pts, angleRot * 1.5, false, clockwise);
				string[] labels = new string[n];
				for (int i = 0; i < n; i++)
				{
					Circle towerPoint = new Circle(new Point3d(pts[i].X, pts[i].Y, 0), Vector3d.ZAxis, angleRot / 4.0)
					{
						ColorIndex = 1,
						Layer = ResourceStrings.VertexLayerName()
					};
					loBTRec.AppendEntity(towerPoint);
					tr.AddNewlyCreatedDBObject(towerPoint, true);
					// Vertex numbers are 1-based, so the first corner gets index 1 (letter A in
					// letter mode).
					string lbl = GetLabel(labelPolyline, pointerLabel, i + 1);
					labels[i] = lbl;
					LotTools.AddText(db, loBTRec, tr, lbl, new Point3d(deltaDist[i].X, deltaDist[i].Y, 0), angleRot * 1.5, 0, 140, ResourceStrings.VertexLayerName(), loStyle, TextHorizontalMode.TextMid, TextVerticalMode.TextBase);
				}
				// With true, points are taken on the smaller-area side; each one is the point the
				// angular dimension arc passes through.
				List<Point2d> deltaAngl = GetExtendedPoints(pl, pts, angleRot * 1.2, true, clockwise);
				double[] angles = CreateAngleDimensions(db, loBTRec, tr, pts, deltaAngl, angleRot, clockwise, loStyle);
				// Passing false makes the angle column show whole seconds.
				CreateTableLayout(loBTRec, tr, insPoint, ResourceStrings.TableTitlePrefix() + namePolyline, pts, labels, angles, dists, pl.Length, unitFormat, angleFormat, false, loTableStyle, loStyle);
				string notaCow = ResourceStrings.NoteAreaPrefix() + pl.Area.ToString(ResourceStrings.F3UnitFormat(), InvariantCulture) + ResourceStrings.NoteAreaUnit() + (pl.Area / 10000.0).ToString(ResourceStrings.F6UnitFormat(), InvariantCulture) + ResourceStrings.NoteLengthPrefix() + pl.Length.ToString(unitFormat, InvariantCulture) + ResourceStrings.MetreSuffix();
				// 4.0 is the table row height and n+3 its row count, so n+4 leaves one row of
				// space under the table. For n = 5 the note starts 36 units below insPoint.
				Point3d notaCowPoint = new Point3d(insPoint.X, insPoint.Y - 4.0 * (n + 4), 0);
				AddMText(loBTRec, tr, notaCow, notaCowPoint, 60.0, 2.5, 5, ResourceStrings.NotesLayerName(), loStyle, AttachmentPoint.TopLeft);
				// Confirmar transacción
				tr.Commit();
			}
			// Actualizar la vista
			ed.Regen();
		}
		/// <summary>
		/// Dibuja varias parcelas en la presentación a partir de polilíneas seleccionadas.
		/// Los vértices comunes comparten numeración; para cada parcela se añaden etiquetas,
		/// cotas, una tabla de vértices y una nota con superficie y perímetro.
		/// Al final se añade una tabla resumen con la superficie de cada parcela.
		/// </summary>
		public static void DrawParcelSequence()
		{
			// Gated by CanEdit, whereas DrawParcel checks IsLoaded.
			if (!DrawingSettings.CanEdit())
				return;
			TextAndTableSetup.BuildDrawingStandards();
			Document doc = Application.DocumentManager.MdiActiveDocument;
			if (doc is null)
				return;
			Editor ed = doc.Editor;
			Database db = doc.Database;
			LayoutManager layoutManager = LayoutManager.Current;
			// Only the current layout changes; all entities below are still appended to model
			// space.
			if (!layoutManager.CurrentLayout.Equals(ResourceStrings.LayoutName(), StringComparison.OrdinalIgnoreCase))
				layoutManager.CurrentLayout = ResourceStrings.LayoutName();
			string labelPolyline = (Convert.ToString(DrawingSettings.Name(), InvariantCulture) ?? ResourceStrings.LabelPolylineDefault()).Trim();
			string unitFormat = GetUnits(DrawingSettings.ItemCount());
			string angleFormat = GetUnits(DrawingSettings.BatchSize());
			string pointerLabel = (Convert.ToString(DrawingSettings.Title(), InvariantCulture) ?? ResourceStrings.PointerLabelDefault()).Trim();
			string namePolyline = (Convert.ToString(DrawingSettings.Subtitle(), InvariantCulture) ?? ResourceStrings.ParcelNameDefault()).Trim();
			// Solicitar el tamaño del texto
			PromptResult prompString1 = ed.GetString(new PromptStringOptions(ResourceStrings.AngleMessage())
			{
				AllowSpaces = false
			});
			if (prompString1.Status == PromptStatus.Cancel)
				return;
			double angleRot = LotTools.ParseDouble(prompString1.StringResult, 1.0);

			// Solicitar el número de polilíneas a dibujar
			PromptResult prompString2 = ed.GetString(new PromptStringOptions(string.Concat(ResourceStrings.NumLines(), namePolyline, ResourceStrings.NumLinesClose()))
			{
				AllowSpaces = false
			});
			if (prompString2.Status == PromptStatus.Cancel)
				return;
			// Math.Max guarantees at least one selection prompt, even for zero or negative input.
			int numPolyline = Math.Max(1, LotTools.ParseInt(prompString2.StringResult, 2));
			// Solicitar punto de inserción de las tablas de la primera polilínea
			PromptPointResult ppr = ed.GetPoint(new PromptPointOptions(ResourceStrings.InsertPoint2()));
			if (ppr.Status != PromptStatus.OK)
			{
				LotTools.ShowError(ResourceStrings.IncorrectInsertPoint());
				return;
			}
			Point3d currentInsert = new Point3d(ppr.Value.X, ppr.Value.Y, 0);
			// Each parcel's table is placed at yCursor, which then moves down, so tables stack
			// vertically under the picked point.
			double yCursor = currentInsert.Y;

			// Vértices ya numerados (posición e índice global)
			List<(Point2d pos, int idx)> globales = [];
			// Almacenar los ObjectId de las etiquetas de vértice cuando se añaden (clave = idxGlobal),
			// asi podemos localizar (y actualizar) la etiqueta correcta de un vértice compartido
			Dictionary<int, (ObjectId id, List<Point3d> pos)> towerIdByIdxGlobal = [];
			List<double> polylineAreas = [];
			List<double> polylineLengths = [];
			// Next free global vertex number; GetLocalIndex increments it only when it creates a
			// new vertex.
			int idxGlobal = 1;
			for (int pl = 1; pl <= numPolyline; pl++)
			{
				PromptEntityOptions peo = new PromptEntityOptions(string.Format(ResourceStrings.SelectPolylineFormat(), namePolyline, pl));
				peo.SetRejectMessage(ResourceStrings.RejectMessage());
				peo.AddAllowedClass(typeof(Polyline), true);
				PromptEntityResult entityPline = ed.GetEntity(peo);
				if (entityPline.Status != PromptStatus.OK)
				{
					// Cancelling on a later parcel keeps the ones already drawn and still builds
					// the summary table below.
					if (pl == 1)
						LotTools.ShowError(ResourceStrings.SelectionCancelled());
					else
						LotTools.ShowInfo(string.Format(ResourceStrings.PolylinesAddedFormat(), pl - 1, namePolyline));
					break;
				}
				Polyline pline;
				using (Transaction trEnsure = db.TransactionManager.StartTransaction())
				{
					pline = (Polyline)trEnsure.GetObject(entityPline.ObjectId, OpenMode.ForWrite);
					// Send polylines to Z = 0.0
					if (Math.Abs(pline.Elevation) > 1e-9)
						pline.Elevation = 0.0;
					// Returning here ends the whole command, so no summary table is built; parcels
					// from earlier passes are already committed.
					if (!LotTools.IsValidLot(pline, namePolyline))
						return;
					// Only the colour is changed here; no constant width is applied, unlike in the
					// single-parcel command.
					pline.ColorIndex = 1;
					trEnsure.Commit();
				}
				TextAndTableSetup.OrientPolylineCounterClockwise(entityPline.ObjectId);
				// The start vertex is chosen for the first parcel only; later parcels keep their
				// own vertex order after orientation.
				if (pl == 1 && !RotateStartVertex(entityPline.ObjectId))
					return;
				// Crear segmentos, etiquetas, cota y notas
				using (Transaction tr2 = db.TransactionManager.StartTransaction())
				{
					pline = (Polyline)tr2.GetObject(entityPline.ObjectId, OpenMode.ForRead);
					// Referencia al espacio 'model' propietario (no usar BlockTableRecord sin propietario para agregar)
					BlockTableRecord loBTRec = (BlockTableRecord)tr2.GetObject(SymbolUtilityServices.GetBlockModelSpaceId(db), OpenMode.ForWrite);
					// Estilos de texto y de tabla
					ObjectId loStyle = LotTools.GetTextStyleId(db, tr2, ResourceStrings.StileShortNarrow());
					ObjectId loTableStyle = GetExistingTableStyle(db, tr2, ResourceStrings.NonameTableStyle());
					List<Point2d> points = GetPolylineVertices(pline);
					int n = points.Count;
					// Skipping disposes tr2 uncommitted, so nothing is recorded for this parcel
					// and yCursor does not move; pl still advances for the next title.
					if (n < 3)
						continue;
					bool clockwise = ComputeSignedArea(points) < 0;
					// Area and length are stored in the same order, and each pair becomes one
					// summary row.
					polylineAreas.Add(pline.Area);
					polylineLengths.Add(pline.Length);
					// Longitud de cada lado
					double[] dists = CreateHeightLabel(db, loBTRec, tr2, points, angleRot, unitFormat, loStyle);
					// Nota con superficie y longitud en el centro de la parcela
					Point3d polylineCenter = LotTools.GetPolygonCentroid(pline);
					string lengthText = string.Concat(
						string.Format(ResourceStrings.ParcelTitleFormat(), namePolyline, pl),
						ResourceStrings.ParcelAreaPrefix(),
						pline.Area.ToString(ResourceStrings.F3UnitFormat(), InvariantCulture),
						ResourceStrings.ParcelAreaUnit(),
						(pline.Area / 10000.0).ToString(ResourceStrings.F6UnitFormat(), InvariantCulture),
						ResourceStrings.ParcelLengthPrefix(),
						pline.Length.ToString(unitFormat, InvariantCulture),
						ResourceStrings.MetreSuffix());
					AddMText(loBTRec, tr2, lengthText, polylineCenter, 120.0, angleRot, 1, ResourceStrings.NotesLayerName(), loStyle, AttachmentPoint.MiddleCenter);
					string lbl;
					// Pequeños círculos y etiquetas numéricas
					List<Point2d> extended = GetExtendedPoints(pline, points, angleRot * 1.5, false, clockwise);
					string[] labels = new string[n];
					for (int i = 0; i < n; i++)
					{
						// Matching is against every vertex numbered so far, including earlier
						// vertices of this same parcel, within 0.05 in both X and Y.
						int targetIdx = GetLocalIndex(globales, points[i], ref idxGlobal);
						lbl = GetLabel(labelPolyline, pointerLabel, targetIdx);
						labels[i] = lbl;
						Point3d extendedPoint = new Point3d(extended[i].X, extended[i].Y, 0);
						// The first parcel that reaches a global vertex draws its circle and
						// label; later parcels draw neither and only move the existing label.
						if (!towerIdByIdxGlobal.TryGetValue(targetIdx, out var tup))
						{
							// Primera vez que vemos este vértice: crear círculo y crear texto
							Circle circle = new Circle(new Point3d(points[i].X, points[i].Y, 0), Vector3d.ZAxis, angleRot / 4.0)
							{
								ColorIndex = 1,
								Layer = ResourceStrings.VertexLayerName()
							};
							loBTRec.AppendEntity(circle);
							tr2.AddNewlyCreatedDBObject(circle, true);
							// The local AddText returns the ObjectId that a later parcel needs to
							// reopen and move this label.
							ObjectId textId = AddText(db, loBTRec, tr2, lbl, extendedPoint, angleRot * 1.5, 0, 140, ResourceStrings.VertexLayerName(), loStyle);
							// Guarda el id del DBText en el diccionario por idx global
							towerIdByIdxGlobal[targetIdx] = (textId, new List<Point3d>() { extendedPoint });
						}
						else
						{
							// El vértice ya existe: actualizar su posición a la media
							tup.pos.Add(extendedPoint);
							// The label moves to the mean of all positions proposed so far; for
							// example (10,0) from one parcel and (12,4) from another give (11,2).
							double avgX = tup.pos.Average(p => p.X);
							double avgY = tup.pos.Average(p => p.Y);
							Point3d newPoint = new Point3d(avgX, avgY, 0);
							// Abrir el DBText existente por su ObjectId y actualizar ubicación
							if (tr2.GetObject(tup.id, OpenMode.ForWrite) is DBText dbText && !dbText.IsErased)
							{
								// For middle-aligned DBText, AutoCAD places the text from
								// AlignmentPoint, so both points are set and AdjustAlignment
								// recomputes the geometry.
								dbText.Position = newPoint;
								dbText.AlignmentPoint = newPoint;
								dbText.AdjustAlignment(db);
							}
						}
					}
					// Calcular ángulos interiores para cada polilínea
					List<Point2d> deltaAngl = GetExtendedPoints(pline, points, angleRot * 1.2, true, clockwise);
					double[] anglesPL = CreateAngleDimensions(db, loBTRec, tr2, points, deltaAngl, angleRot, clockwise, loStyle);
					Point3d pos1 = new Point3d(currentInsert.X, yCursor, 0.0);
					// Passing true makes the angle column show seconds with three decimals.
					CreateTableLayout(loBTRec, tr2, pos1, string.Format(ResourceStrings.ParcelTableTitleFormat(), namePolyline, pl), points, labels, anglesPL, dists, pline.Length, unitFormat, angleFormat, true, loTableStyle, loStyle);
					string notaCow = string.Concat(
						ResourceStrings.NoteAreaPrefix(),
						pline.Area.ToString(ResourceStrings.F3UnitFormat(), InvariantCulture),
						ResourceStrings.ParcelNoteAreaUnit(),
						(pline.Area / 10000.0).ToString(ResourceStrings.F6UnitFormat(), InvariantCulture),
						ResourceStrings.NoteLengthPrefix(),
						pline.Length.ToString(unitFormat, InvariantCulture),
						ResourceStrings.MetreSuffix());
					// n+3.5 rows of height 4.0 place the note half a row below the table; for n =
					// 4 that is 30 units down.
					Point3d notaCowPoint = new Point3d(pos1.X, pos1.Y - 4.0 * (n + 3.5), 0);
					AddMText(loBTRec, tr2, notaCow, notaCowPoint, 120.0, 2.0, 1, ResourceStrings.NotesLayerName(), loStyle, AttachmentPoint.TopLeft);
					// The cursor moves by the table's n+3 rows plus four more for the note and a
					// gap; for n = 4 the next table starts 44 units lower.
					yCursor -= 4.0 * (n + 7);
					tr2.Commit();
				}
			}
			// Skipped when no parcel was recorded, for example when the first selection was
			// cancelled.
			if (polylineAreas.Count > 0)
			{
				// Crear tabla AutoCAD con los datos
				using (Transaction tr3 = db.TransactionManager.StartTransaction())
				{
					BlockTableRecord loBTRec = (BlockTableRecord)tr3.GetObject(SymbolUtilityServices.GetBlockModelSpaceId(db), OpenMode.ForWrite);
					ObjectId loStyle = LotTools.GetTextStyleId(db, tr3, ResourceStrings.StileShortNarrow());
					ObjectId loTableStyle = GetExistingTableStyle(db, tr3, ResourceStrings.NonameTableStyle());
					int nt = polylineAreas.Count;
					double totArea = polylineAreas.Sum();
					Table tbl = new Table();
					if (!loTableStyle.IsNull)
						tbl.TableStyle = loTableStyle;
					// The rows are the title, the header, one row per parcel and the total row,
					// across 5 columns.
					tbl.SetSize(nt + 3, 5);
					tbl.Position = new Point3d(currentInsert.X, yCursor, 0);
					tbl.Layer = ResourceStrings.TableLayerName();
					tbl.ColorIndex = 7;
					tbl.Cells[0, 0].TextString = ResourceStrings.SummaryTitle();
					tbl.Cells[1, 0].TextString = namePolyline;
					tbl.Cells[1, 1].TextString = ResourceStrings.LengthHeader();
					tbl.Cells[1, 2].TextString = ResourceStrings.AreaM2Header();
					tbl.Cells[1, 3].TextString = ResourceStrings.AreaHaHeader();
					tbl.Cells[1, 4].TextString = ResourceStrings.PercentHeader();
					for (int r = 0; r < nt; r++)
					{
						int row = r + 2;
						// The guard avoids dividing by a zero total; areas of 300 and 100 give
						// 75.000 and 25.000.
						double pct = totArea > 1e-9 ? polylineAreas[r] * 100.0 / totArea : 0.0;
						// Rows are numbered by their position in polylineAreas, which holds only
						// parcels that passed the vertex-count check.
						tbl.Cells[row, 0].TextString = (r + 1).ToString(InvariantCulture);
						tbl.Cells[row, 1].TextString = polylineLengths[r].ToString(unitFormat, InvariantCulture);
						tbl.Cells[row, 2].TextString = polylineAreas[r].ToString(ResourceStrings.F3UnitFormat(), InvariantCulture);
						tbl.Cells[row, 3].TextString = (polylineAreas[r] / 10000.0).ToString(ResourceStrings.F6UnitFormat(), InvariantCulture);
						tbl.Cells[row, 4].TextString = pct.ToString(ResourceStrings.F3UnitFormat(), InvariantCulture);
					}
					int rtot = nt + 2;
					tbl.Cells[rtot, 0].TextString = ResourceStrings.TotalLabel();
					// The total label spans the first two columns, so no total length is written.
					tbl.MergeCells(CellRange.Create(tbl, rtot, 0, rtot, 1));
					tbl.Cells[rtot, 2].TextString = totArea.ToString(ResourceStrings.F3UnitFormat(), InvariantCulture);
					tbl.Cells[rtot, 3].TextString = (totArea / 10000.0).ToString(ResourceStrings.F6UnitFormat(), InvariantCulture);
					// The total row shows a fixed resource string rather than a sum of the
					// percentages.
					tbl.Cells[rtot, 4].TextString = ResourceStrings.FullPercent();
					double[] colWidths = [15.0, 20.0, 15.0, 15.0, 15.0];
					for (int col = 0; col < colWidths.Length; col++) tbl.Columns[col].Width = colWidths[col];
					for (int row = 0; row < nt + 3; row++)
					{
						tbl.Rows[row].Height = 4.0;
						for (int col = 0; col < 5; col++)
						{
							if (!loStyle.IsNull)
								tbl.Cells[row, col].TextStyleId = loStyle;
							tbl.Cells[row, col].TextHeight = 2.0;
							tbl.Cells[row, col].Alignment = CellAlignment.MiddleCenter;
						}
					}
					Autodesk.AutoCAD.Colors.Color colorGray = 	Autodesk.AutoCAD.Colors.Color.FromColorIndex(Autodesk.AutoCAD.Colors.ColorMethod.ByAci, 1);
					Autodesk.AutoCAD.Colors.Color colorBlue = Autodesk.AutoCAD.Colors.Color.FromColorIndex(Autodesk.AutoCAD.Colors.ColorMethod.ByAci, 92);
					// The two colours are applied only to the total row's label and figure cells.
					tbl.Cells[rtot, 0].ContentColor = colorGray;
					tbl.Cells[rtot, 2].ContentColor = colorBlue;
					tbl.Cells[rtot, 3].ContentColor = colorBlue;
					tbl.Cells[rtot, 4].ContentColor = colorBlue;
					// Layout is generated before appending, after all sizes, styles and merges are
					// set.
					tbl.GenerateLayout();
					loBTRec.AppendEntity(tbl);
					tr3.AddNewlyCreatedDBObject(tbl, true);
					tr3.Commit();
				}
			}
			// Actualizar la vista
			ed.Regen();
		}
		/// <summary>
		/// Permite elegir el vértice inicial de una polilínea seleccionada.
		/// </summary>
		public static void ValidatePolyline()
		{
			Document doc = Application.DocumentManager.MdiActiveDocument;
			if (doc is null)
				return;
			Editor ed = doc.Editor;
			PromptEntityOptions peo = new PromptEntityOptions(ResourceStrings.SelectPolylineToTag());
			peo.SetRejectMessage(ResourceStrings.RejectMessage());
			peo.AddAllowedClass(typeof(Polyline), true);
			PromptEntityResult entityPline = ed.GetEntity(peo);
			if (entityPline.Status != PromptStatus.OK)
				return;
			if (!RotateStartVertex(entityPline.ObjectId))
				return;
			ed.WriteMessage(ResourceStrings.VerticesTagged());
		}
		/// <summary> Solicita un vértice y reordena la polilínea para que empiece en él </summary>
		public static bool RotateStartVertex(ObjectId plid)
		{
			if (plid.IsNull)
				return false;
			Document doc = Application.DocumentManager.MdiActiveDocument;
			if (doc is null)
				return false;
			Editor ed = doc.Editor;
			Database db = doc.Database;
			// Guarda el estado actual del highlight
			object prevHighlight = Application.GetSystemVariable(ResourceStrings.HighlightVariable());
			try
			{
				// Habilita el highlight para poder resaltar la polilínea seleccionada
				Application.SetSystemVariable(ResourceStrings.HighlightVariable(), 1);
				PromptPointResult ppr = ed.GetPoint(new PromptPointOptions(ResourceStrings.InsertPoint3()));
				// Esperar a la selección del vértice de inicio
				if (ppr.Status != PromptStatus.OK)
				{
					LotTools.ShowError(ResourceStrings.StartPointCancelled());
					// This failure path and the out-of-range one both reset the settings index to
					// 0; the non-polyline and too-few-vertices return leaves it unchanged.
					DrawingSettings.Index(0);
					return false;
				}
				// The picked point is reduced to XY and compared with 2D vertex positions.
				Point2d baseUser = new Point2d(ppr.Value.X, ppr.Value.Y);
				using (Transaction tr = db.TransactionManager.StartTransaction())
				{
					if (tr.GetObject(plid, OpenMode.ForWrite) is not Polyline pl || pl.NumberOfVertices < 3)
						return false;
					int n = pl.NumberOfVertices;
					// Detecta el vértice más cercano dentro de la tolerancia
					int startIdx = -1;
					double minDist = double.MaxValue;
					for (int i = 0; i < n; i++)
					{
						double d = pl.GetPoint2dAt(i).GetDistanceTo(baseUser);
						if (d < minDist) { minDist = d; startIdx = i; }
					}
					// The nearest vertex must lie within 0.25 drawing units of the pick, otherwise
					// nothing is reordered.
					if (startIdx < 0 || minDist > 0.25)
					{
						LotTools.ShowError(ResourceStrings.OutOfRange());
						DrawingSettings.Index(0);
						return false;
					}

					// With index 0 the order is already right; the transaction still commits and
					// the method reports success.
					if (startIdx > 0)
					{
						// Every vertex is copied first because SetPointAt overwrites in place. For
						// n = 5 and startIdx = 2 the new order is 2,3,4,0,1, and bulge and widths
						// move with their vertex.
						List<(Point2d point, double bulge, double startWidth, double endWidth)> rot = new List<(Point2d, double, double, double)>(n);
						for (int i = 0; i < n; i++)
						{
							rot.Add((pl.GetPoint2dAt(i), pl.GetBulgeAt(i), pl.GetStartWidthAt(i), pl.GetEndWidthAt(i)));
						}
						for (int i = 0; i < n; i++)
						{
							(Point2d point, double bulge, double startWidth, double endWidth) s = rot[(startIdx + i) % n];
							pl.SetPointAt(i, s.point);
							pl.SetBulgeAt(i, s.bulge);
							pl.SetStartWidthAt(i, s.startWidth);
							pl.SetEndWidthAt(i, s.endWidth);
						}
					}
					tr.Commit();
					DrawingSettings.Index(1);
					return true;
				}
			}
			finally
			{
				// Restaura el estado del resaltado original
				Application.SetSystemVariable(ResourceStrings.HighlightVariable(), prevHighlight);
			}
		}
		/// <summary>
		/// width is both the text height and the distance scale. Each side's length is written at
		/// its midpoint, offset by width/4, and returned in vertex order.
		/// </summary>
		static double[] CreateHeightLabel(Database db, BlockTableRecord btr, Transaction tr, List<Point2d> pts, double width, string unitFormat, ObjectId lsSt)
		{
			int n = pts.Count;
			double[] dists = new double[n];
			for (int i = 0; i < n; i++)
			{
				Point2d p1 = pts[i];
				Point2d p2 = pts[(i + 1) % n];
				double d = p1.GetDistanceTo(p2);
				dists[i] = d;
				// Atan2 returns an angle in (-π, π]; adding a full turn maps it to [0, 2π).
				double angRad = Math.Atan2(p2.Y - p1.Y, p2.X - p1.X);
				if (angRad < 0)
					angRad += 2 * Math.PI;
				double angDeg = LotTools.ToCompassDegrees(angRad);
				// Sides whose angle from the helper falls in 180–360 are rotated half a turn so
				// they read upright. They hang from their top instead of sitting on their bottom,
				// which keeps them on the same side of the line.
				bool upsideDown = angDeg >= 180 && angDeg <= 360;
				double textRad = upsideDown ? angRad - Math.PI : angRad;
				Point2d midPt = new Point2d((p1.X + p2.X) * 0.5, (p1.Y + p2.Y) * 0.5);
				double offsetAngDeg = angDeg - 90.0;
				double offsetRad = offsetAngDeg * Math.PI / 180.0;
				// Sin feeds X and Cos feeds Y, so offsetAngDeg is measured from the +Y axis, and
				// the point lies width/4 from the midpoint.
				Point3d insertPos = new Point3d(
					midPt.X + width / 4.0 * Math.Sin(offsetRad),
					midPt.Y + width / 4.0 * Math.Cos(offsetRad),
					0);
				LotTools.AddText(
					db, btr, tr, d.ToString(unitFormat, InvariantCulture),
					insertPos, width, textRad,
					7, ResourceStrings.DistanceLayerName(), lsSt,
					TextHorizontalMode.TextCenter,
					upsideDown ? TextVerticalMode.TextTop : TextVerticalMode.TextBottom);
			}
			return dists;
		}
		/// <summary>
		/// pl is the clockwise flag. The returned array holds the angle at each vertex in degrees,
		/// which is the angle column of the vertex table, even though the local is named dists.
		/// </summary>
		static double[] CreateAngleDimensions(Database db, BlockTableRecord btr, Transaction tr, List<Point2d> pts, List<Point2d> extendedPoints, double width, bool pl, ObjectId lsSt)
		{
			int n = pts.Count;
			double[] dists = new double[n];
			for (int i = 0; i < n; i++)
			{
				Point2d prev = pts[(i - 1 + n) % n];
				Point2d curr = pts[i];
				Point2d next = pts[(i + 1) % n];
				// prev and next wrap around, so vertex 0 uses the last vertex as its predecessor.
				dists[i] = GetExternalAngle(prev, curr, next, pl);
				Point3d ptCurr = new Point3d(curr.X, curr.Y, 0);
				Point3d ptNext = new Point3d(next.X, next.Y, 0);
				Point3d ptPrev = new Point3d(prev.X, prev.Y, 0);
				Point3d extPoint = new Point3d(extendedPoints[i].X, extendedPoints[i].Y, 0);
				double arcAngle = Math.Atan2(extPoint.Y - ptCurr.Y, extPoint.X - ptCurr.X);
				if (arcAngle < 0)
					arcAngle += 2 * Math.PI;
				// The arc point, taken from the smaller-area side, selects which of the two angles
				// between the sides is dimensioned.
				Point3AngularDimension dimRotation = new Point3AngularDimension(
					ptCurr,           // centro del arco
					ptNext,           // primer punto del ángulo
					ptPrev,           // segundo punto del ángulo
					extPoint,         // punto donde el arco pasa la extensión
					ResourceStrings.EmptyText(),  // texto de la cota
					db.Dimstyle)
				{
					Layer = ResourceStrings.AngleDimensionLayerName(),
					ColorIndex = 40
				};
				// Sizes scale with width: for width 2, dimension text is 1 high and arrows and gap
				// are 0.5.
				dimRotation.Dimtxt = width / 2.0;
				dimRotation.Dimasz = width / 4.0;
				dimRotation.Dimgap = width / 4.0;
				// Both extension lines are suppressed because the arc starts at the polygon's own
				// sides.
				dimRotation.Dimse1 = true;
				dimRotation.Dimse2 = true;
				// Text goes above the arc (DIMTAD 1) when the arc point lies in the upper
				// half-plane around the vertex, otherwise below it (DIMTAD 4).
				dimRotation.Dimtad = arcAngle < Math.PI ? 1 : 4;
				dimRotation.Dimtih = false;
				dimRotation.Dimtix = true;
				// DIMAUNIT 1 shows degrees, minutes and seconds, and DIMADEC sets the angular
				// precision to 4.
				dimRotation.Dimaunit = 1;
				dimRotation.Dimadec = 4;
				if (!lsSt.IsNull)
					dimRotation.TextStyleId = lsSt;
				btr.AppendEntity(dimRotation);
				tr.AddNewlyCreatedDBObject(dimRotation, true);
			}
			return dists;
		}
		/// <summary>
		/// Builds an (n+3)×6 table with a title row, a header row, one row per vertex and a total
		/// row. Each vertex row holds the label, the segment to the next label, that side's length,
		/// the angle, and the X and Y coordinates.
		/// </summary>
		static void CreateTableLayout(BlockTableRecord btr, Transaction tr, Point3d insPoint, string label, List<Point2d> pts, string[] lbls, double[] angles, double[] dists, double perim, string unitFormat, string angleFormat, bool outside, ObjectId tS, ObjectId txtStyleId)
		{
			int n = pts.Count;
			// Altura de tabla: fila título + cabecera + n vértices + fila total = n+3
			Table tbl = new Table();
			if (!tS.IsNull)
				tbl.TableStyle = tS;
			tbl.SetSize(n + 3, 6);
			tbl.Position = insPoint;
			tbl.Layer = ResourceStrings.TableLayerName();
			tbl.ColorIndex = 7;
			// Título
			tbl.Cells[0, 0].TextString = label;
			// Cabecera
			tbl.Cells[1, 0].TextString = ResourceStrings.VertexHeader();
			tbl.Cells[1, 1].TextString = ResourceStrings.SegmentHeader();
			tbl.Cells[1, 2].TextString = ResourceStrings.DistanceHeader();
			tbl.Cells[1, 3].TextString = ResourceStrings.AngleHeader();
			tbl.Cells[1, 4].TextString = ResourceStrings.EastHeader();
			tbl.Cells[1, 5].TextString = ResourceStrings.NorthHeader();
			// Vértices
			for (int i = 0; i < n; i++)
			{
				string cur = lbls[i];
				// The last vertex's segment wraps back to the first label.
				string next = lbls[(i + 1) % n];
				int row = i + 2;
				tbl.Cells[row, 0].TextString = cur;
				tbl.Cells[row, 1].TextString = cur + ResourceStrings.SegmentSeparator() + next;
				tbl.Cells[row, 2].TextString = dists[i].ToString(unitFormat, InvariantCulture);
				tbl.Cells[row, 3].TextString = FormatLatOrLon(angles[i], outside);
				tbl.Cells[row, 4].TextString = pts[i].X.ToString(angleFormat, InvariantCulture);
				tbl.Cells[row, 5].TextString = pts[i].Y.ToString(angleFormat, InvariantCulture);
			}
			// Fila total
			int totRow = n + 2;
			tbl.Cells[totRow, 0].TextString = ResourceStrings.TotalLabel();
			tbl.MergeCells(CellRange.Create(tbl, totRow, 0, totRow, 1));
			tbl.Cells[totRow, 2].TextString = perim.ToString(unitFormat, InvariantCulture);
			// The total row shows the angle sum of a simple polygon, 180(n-2); for n = 5 that is
			// 540.
			tbl.Cells[totRow, 3].TextString = string.Format(ResourceStrings.AngleSumFormat(), 180 * (n - 2));
			// The two coordinate cells of the total row are merged, as are the first two cells
			// that hold the total label.
			tbl.MergeCells(CellRange.Create(tbl, totRow, 4, totRow, 5));
			double[] colWidths = [15.0, 15.0, 15.0, 20.0, 20.0, 20.0];
			for (int col = 0; col < colWidths.Length; col++) tbl.Columns[col].Width = colWidths[col];
			// Formatear celdas
			for (int fila = 0; fila < n + 3; fila++)
			{
				tbl.Rows[fila].Height = 4.0;
				for (int col = 0; col < 6; col++)
				{
					if (!txtStyleId.IsNull)
						tbl.Cells[fila, col].TextStyleId = txtStyleId;
					tbl.Cells[fila, col].TextHeight = 2.0;
					tbl.Cells[fila, col].Alignment = CellAlignment.MiddleCenter;
				}
			}
			Autodesk.AutoCAD.Colors.Color colorGray = Autodesk.AutoCAD.Colors.Color.FromColorIndex(Autodesk.AutoCAD.Colors.ColorMethod.ByAci, 1);
			Autodesk.AutoCAD.Colors.Color colorBlue = Autodesk.AutoCAD.Colors.Color.FromColorIndex(Autodesk.AutoCAD.Colors.ColorMethod.ByAci, 92);
			tbl.Cells[totRow, 0].ContentColor = colorGray;
			tbl.Cells[totRow, 2].ContentColor = colorBlue;
			tbl.Cells[totRow, 3].ContentColor = colorBlue;
			tbl.GenerateLayout();
			btr.AppendEntity(tbl);
			tr.AddNewlyCreatedDBObject(tbl, true);
		}
		/// <summary>
		/// Creates middle-aligned text with Position and AlignmentPoint at the same point and
		/// returns its ObjectId, so the caller can reopen the entity later.
		/// </summary>
		static ObjectId AddText(Database db, BlockTableRecord btr, Transaction tr, string txt, Point3d pos, double height, double rotation, short color, string layer, ObjectId txtStyleId)
		{
			DBText dbText = new DBText
			{
				TextString = txt,
				Height = height,
				Rotation = rotation,
				ColorIndex = color,
				Layer = layer,
				Position = pos,
				HorizontalMode = TextHorizontalMode.TextMid,
				VerticalMode = TextVerticalMode.TextBase,
				AlignmentPoint = pos
			};
			if (!txtStyleId.IsNull)
				dbText.TextStyleId = txtStyleId;
			btr.AppendEntity(dbText);
			tr.AddNewlyCreatedDBObject(dbText, true);
			// Recomputes the text geometry from its alignment point once the entity is in the
			// block.
			dbText.AdjustAlignment(db);
			return dbText.ObjectId;
		}
		/// <summary>
		/// width is the wrap width of the text block; attachmentPoint decides which point of the
		/// block sits at pos.
		/// </summary>
		static void AddMText(BlockTableRecord btr, Transaction tr, string txt, Point3d pos, double width, double height, short color, string layer, ObjectId txtStyleId, AttachmentPoint attachmentPoint)
		{
			MText mText = new MText
			{
				Contents = txt,
				Location = pos,
				Width = width,
				TextHeight = height,
				ColorIndex = color,
				Layer = layer,
				Attachment = attachmentPoint
			};
			if (!txtStyleId.IsNull)
				mText.TextStyleId = txtStyleId;
			btr.AppendEntity(mText);
			tr.AddNewlyCreatedDBObject(mText, true);
		}
		/// <summary>
		/// Obtiene (o crea) el índice global de un vértice, fusionando vértices cercanos en XY.
		/// </summary>
		static int GetLocalIndex(List<(Point2d pos, int idx)> globales, Point2d p0, ref int idxGlobal)
		{
			// Vertices match when both the X and the Y difference are under this value, so the
			// test is a square box, not a circle.
			const double XYTolerance = 0.05;	// tolerancia en metros (o unidad de dibujo)
			// Buscar un vértice existente con posición cercana
			foreach ((Point2d pos, int idx) in globales)
			{
				if (Math.Abs(pos.X - p0.X) < XYTolerance && Math.Abs(pos.Y - p0.Y) < XYTolerance)
				{
					// El vértice ya existe: se reutiliza su índice
					return idx;
				}
			}
			// No existe: crear nuevo vértice
			int newIdx = idxGlobal++;
			globales.Add((p0, newIdx));
			return newIdx;
		}
		/// <summary>
		/// Devuelve una lista de puntos desplazada 'dist' metros respecto de la poligonal.
		/// </summary>
		static List<Point2d> GetExtendedPoints(Polyline pline, List<Point2d> points, double dist, bool pl, bool isClockwise)
		{
			int n = points.Count;
			double areaOriginal = pline.Area;
			// 1. Intento nativo: GetOffsetCurves
			//    Probamos ambos signos (la convención del desplazamiento depende del AutoCAD).
			foreach (double offset in new[] { dist, -dist })
			{
				DBObjectCollection offsets = null;
				try
				{
					offsets = pline.GetOffsetCurves(offset);
					if (offsets.Count != 1)
						continue;
					if (offsets[0] is not Polyline offsetPl)
						continue;
					// Comparing with points.Count keeps the result aligned with points; a result
					// with a different vertex count goes to the fallback.
					if (offsetPl.NumberOfVertices != n)
						continue;	// Si AutoCAD añadió/quitó vértices, mejor descartar y usar Fallback
					// Decidir el lado por comparación de áreas
					bool offsetIsOuter = offsetPl.Area < areaOriginal;
					// Case by case, pl true accepts only the smaller-area offset, and pl false
					// only the larger one; a rejected sign moves on to the other.
					if (pl == offsetIsOuter || (!pl && !offsetIsOuter))
					{
						List<Point2d> result = new List<Point2d>(n);
						for (int i = 0; i < n; i++)
							result.Add(offsetPl.GetPoint2dAt(i));
						return result;		// Éxito: devolver vértices del offset nativo
					}
				}
				catch { }	// Por si AutoCAD no soporta GetOffsetCurves para este tipo de objeto
				finally
				{
					if (offsets != null)
					{
						foreach (DBObject o in offsets)
							o.Dispose();
						offsets.Dispose();
					}
				}
			}
			// 2. Fallback manual: bisectriz en cada vértice
			List<Point2d> extended = new List<Point2d>(n);
			for (int i = 0; i < n; i++)
			{
				Point2d prev = points[(i - 1 + n) % n];
				Point2d curr = points[i];
				Point2d next = points[(i + 1) % n];
				Vector2d vPrev = (prev - curr).GetNormal();
				Vector2d vNext = (next - curr).GetNormal();
				double parity = isClockwise ? 1.0 : -1.0;
				// The sum of unit vectors toward both neighbours points along the angle bisector;
				// a near-zero sum means the two sides are collinear.
				Vector2d bisector = vPrev + vNext;
				if (bisector.Length < 1e-6)
				{
					// Vértice alineado: usar la perpendicular al lado siguiente
					bisector = new Vector2d(-vNext.Y * parity, vNext.X * parity);
				}
				else
				{
					bisector = bisector.GetNormal();
					double cross = vPrev.X * vNext.Y - vPrev.Y * vNext.X;
					// For a counterclockwise polygon, a negative cross product marks a convex
					// corner; the bisector is flipped at other corners so that it points into the
					// polygon.
					bool convex = isClockwise ? cross > 0 : cross < 0;
					if (!convex)
						bisector = -bisector;
				}
				// Invertir si se minimiza
				if (!pl)
					bisector = -bisector;
				// The point lies dist along the bisector, not at a perpendicular distance dist
				// from each side.
				extended.Add(curr + bisector * dist);
			}
			return extended;
		}

		/// <summary>
		/// Extrae los vértices de una polilínea, descartando puntos duplicados consecutivos.
		/// </summary>
		static List<Point2d> GetPolylineVertices(Polyline pline)
		{
			List<Point2d> pts = [];
			for (int i = 0; i < pline.NumberOfVertices; i++)
			{
				Point2d p2d = pline.GetPoint2dAt(i);
				if (pts.Count != 0 && pts[pts.Count - 1].GetDistanceTo(p2d) <= 1e-6)
					continue;
				pts.Add(p2d);
			}
			// Drops a closing vertex that repeats the first within 1e-6, so a closed polygon has
			// no duplicate corner.
			if (pts.Count > 1 && pts[0].GetDistanceTo(pts[pts.Count - 1]) <= 1e-6)
				pts.RemoveAt(pts.Count - 1);
			return pts;
		}

		/// <summary>
		/// Shoelace formula: positive for counterclockwise order. The unit square
		/// (0,0),(1,0),(1,1),(0,1) gives 1.0.
		/// </summary>
		static double ComputeSignedArea(List<Point2d> pts)
		{
			double area = 0;
			int n = pts.Count;
			for (int i = 0; i < n; i++)
			{
				Point2d p0 = pts[i];
				Point2d p1 = pts[(i + 1) % n];
				area += (p0.X * p1.Y - p0.Y * p1.X) / 2.0;
			}
			return area;
		}

		/// <summary>
		/// Calcula el ángulo (grados) entre tres puntos.
		/// </summary>
		static double GetExternalAngle(Point2d p1, Point2d p2, Point2d p3, bool clockwise)
		{
			Vector2d v1 = p1 - p2;
			Vector2d v2 = p3 - p2;
			double cross = clockwise ? v1.X * v2.Y - v1.Y * v2.X : v2.X * v1.Y - v2.Y * v1.X;
			double dot = v1.X * v2.X + v1.Y * v2.Y;
			// Ángulo entre -π y π
			double ang = Math.Atan2(cross, dot);
			// A zero angle becomes 360, so a spike where both neighbours lie in the same direction
			// reads as a full turn.
			if (ang <= 0)
				ang += 2 * Math.PI;
			return ang * 180.0 / Math.PI;
		}

		/// <summary>
		/// Splits non-negative decimal degrees into degrees, minutes and seconds. positive false
		/// rounds to whole seconds, while true keeps three decimals and carries from 59.9995 up.
		/// </summary>
		static string FormatLatOrLon(double angleDeg, bool positive)
		{
			int deg = (int)Math.Floor(angleDeg);
			double min = (angleDeg - deg) * 60.0;
			int min_int = (int)Math.Floor(min);
			double sec = (min - min_int) * 60.0;
			if (!positive)
			{
				int sec_0 = (int)Math.Round(sec);
				// The carry trace for 45.99999 goes as follows. The minutes are 59.9994, giving 59
				// whole minutes, and the seconds are 59.964. These round to 60, carry into 60
				// minutes, then carry again, giving 46°00'00.
				if (sec_0 >= 60)
				{
					sec_0 = 0;
					min_int += 1;
				}
				if (min_int >= 60)
				{
					min_int = 0;
					deg += 1;
				}
				return string.Format(ResourceStrings.DmsFormat(), deg, min_int, sec_0);
			}
			if (sec >= 59.9995)
			{
				sec = 0.0;
				min_int += 1;
			}
			if (min_int >= 60)
			{
				min_int = 0;
				deg += 1;
			}
			return string.Format(ResourceStrings.DmsFormat(), deg, min_int, sec.ToString(ResourceStrings.F3UnitFormat(), InvariantCulture));
		}

		/// <summary>
		/// Calcula la etiqueta de la polilínea
		/// </summary>
		static string GetLabel(string polyline, string pointer, int idx)
		{
			if (polyline.Equals(ResourceStrings.LabelPolylineDefault(), StringComparison.OrdinalIgnoreCase))
			{
				int acc = idx;
				string label = ResourceStrings.EmptyText();
				while (acc > 0)
				{
					// Decrementing before each step makes the letters bijective base 26, so there
					// is no zero digit. For 28, the steps give B and then A, so the label is AB.
					acc--;
					label = (char)('A' + acc % 26) + label;
					acc /= 26;
				}
				return label;
			}
			return string.Format(ResourceStrings.PointerLabelFormat(), pointer, idx);
		}

		static string GetUnits(object valor)
		{
			// Settings 1, 3 and 4 pick the F2, F4 and F6 resources; every other value, including
			// the fallback 2, picks F3.
			int units = LotTools.ParseInt(valor, 2);
			return units switch
			{
				1 => ResourceStrings.F2UnitFormat(),
				3 => ResourceStrings.F4UnitFormat(),
				4 => ResourceStrings.F6UnitFormat(),
				_ => ResourceStrings.F3UnitFormat()
			};
		}

		/// <summary>
		/// Looks up the table style by name and never creates one; a missing name returns
		/// ObjectId.Null.
		/// </summary>
		static ObjectId GetExistingTableStyle(Database db, Transaction tr, string styleName)
		{
			DBDictionary dict = (DBDictionary)tr.GetObject(db.TableStyleDictionaryId, OpenMode.ForRead);
			if (!dict.Contains(styleName))
				return ObjectId.Null;
			return dict.GetAt(styleName);
		}
	}
}

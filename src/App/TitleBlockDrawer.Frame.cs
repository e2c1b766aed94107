/*
 * Draws a survey sheet's frame, scale bar, texts and viewport into a caller-supplied block table
 * record inside the caller's open transaction. It also prepares polygon data, formats angles and
 * labels, and sets plot settings and paper sizes. DrawFrame and DrawScaleBar lay out lines and
 * text at fixed offsets from a corner point, and all their text goes through AddText with
 * TruncateText limiting its length. GetPolylineVertices cleans a polyline's points before
 * GetPolygonArea and GetVertexAngle use them. Every method adds entities to the given space and
 * registers each with the given transaction, so the caller must commit that transaction for
 * anything to persist.
 */
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Globalization;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Geometry;
using CadTools;
using Resources;

namespace App;

public static partial class TitleBlockDrawer
{
	/// <summary>
	/// Builds a four-segment alternating scale bar whose lower-left corner is (x, y), with its
	/// title centred 20 units right and 4.8 units above that corner.
	/// </summary>
	private static void DrawScaleBar(Database db, BlockTableRecord space, Transaction tr, ObjectId textStyleId, double x, double y, double scale)
	{
		double segmentLength = 10.0;
		double barHeight = 2.4;
		// Each segment is 10 drawing units long, and its ground length is 10 / 1000 * scale; for
		// example, a scale of 500 gives 5 per segment.
		double segmentMeters = segmentLength / 1000.0 * scale;
		AddText(db, space, tr, string.Format(ResourceStrings.aBP(), scale), new Point3d(x + 20.0, y + 4.8, 0.0), 1.9, 250, ResourceStrings.Gm(), textStyleId, TextHorizontalMode.TextCenter);
		for (int i = 0; i < 4; i++)
		{
			double left = x + i * segmentLength;
			double right = left + segmentLength;
			Polyline segment = new Polyline(4)
			{
				Closed = true,
				Layer = ResourceStrings.Gl(),
				ColorIndex = 250,
				ConstantWidth = 0.15
			};
			segment.AddVertexAt(0, new Point2d(left, y), 0.0, 0.0, 0.0);
			segment.AddVertexAt(1, new Point2d(right, y), 0.0, 0.0, 0.0);
			segment.AddVertexAt(2, new Point2d(right, y + barHeight), 0.0, 0.0, 0.0);
			segment.AddVertexAt(3, new Point2d(left, y + barHeight), 0.0, 0.0, 0.0);
			space.AppendEntity(segment);
			tr.AddNewlyCreatedDBObject(segment, add: true);
			// Only segments 0 and 2 get a solid fill, so filled and empty segments alternate.
			if (i % 2 == 0)
			{
				// Solid takes its corners in zigzag order (bottom-left, bottom-right, top-left,
				// top-right); listing them around the rectangle would draw a bow tie instead.
				Solid fill = new Solid(new Point3d(left, y, 0.0), new Point3d(right, y, 0.0), new Point3d(left, y + barHeight, 0.0), new Point3d(right, y + barHeight, 0.0))
				{
					Layer = ResourceStrings.Gl(),
					ColorIndex = 5
				};
				space.AppendEntity(fill);
				tr.AddNewlyCreatedDBObject(fill, add: true);
			}
			// Each label sits under the left edge of its segment, so the labels read 0, 5, 10 and
			// 15 at scale 500. The closing label below adds the right-hand end.
			string label = (segmentMeters * i).ToString(ResourceStrings.Nn(), CultureInfo.InvariantCulture);
			AddText(db, space, tr, label, new Point3d(left, y - 2.4, 0.0), 1.6, 250, ResourceStrings.Gm(), textStyleId, TextHorizontalMode.TextCenter);
		}
		// Places the total length, four segments' worth (20 at scale 500), under the bar's right
		// end at x + 40.
		AddText(db, space, tr, string.Format(ResourceStrings.aAN(), segmentMeters * 4.0), new Point3d(x + 4.0 * segmentLength, y - 2.4, 0.0), 1.6, 250, ResourceStrings.Gm(), textStyleId, TextHorizontalMode.TextCenter);
	}

	/// <summary>
	/// Draws the outer border, three horizontal rules measured down from the top, and a footer rule
	/// 11.5 units above the bottom. A stamp column 24 units wide on the right holds the product
	/// label.
	/// </summary>
	private static void DrawFrame(Database db, BlockTableRecord space, Transaction tr, ObjectId textStyleId, double x, double y, double width, double height, string productCode, PageSettings settings, double area, double perimeter, bool asTemplate = false)
	{
		AddBorderRectangle(space, tr, x, y, x + width, y + height, ResourceStrings.PR(), 250, 0.4);
		double titleRowY = y + height - 9.0;
		double subtitleRowY = y + height - 19.5;
		double infoRowY = y + height - 30.5;
		double footerRowY = y + 11.5;
		double stampX = x + width - 24.0;
		double[] rowLines = new double[4] { titleRowY, subtitleRowY, infoRowY, footerRowY };
		foreach (double rowY in rowLines)
		{
			// The footer rule stops at the stamp column's left edge, so the product label area is
			// left open on that side.
			double lineEndX = ((rowY == footerRowY) ? stampX : (x + width));
			Line rowLine = new Line(new Point3d(x, rowY, 0.0), new Point3d(lineEndX, rowY, 0.0))
			{
				Layer = ResourceStrings.PR(),
				ColorIndex = 250
			};
			space.AppendEntity(rowLine);
			tr.AddNewlyCreatedDBObject(rowLine, add: true);
		}
		// The stamp column's divider runs from the bottom edge up to the info row only, so the
		// title and subtitle rows span the full width.
		Line stampLine = new Line(new Point3d(stampX, y, 0.0), new Point3d(stampX, infoRowY, 0.0))
		{
			Layer = ResourceStrings.PR(),
			ColorIndex = 250
		};
		space.AppendEntity(stampLine);
		tr.AddNewlyCreatedDBObject(stampLine, add: true);
		double centerX = x + width / 2.0;
		string title = TruncateText((settings.Suffix ?? ResourceStrings.Nx()).ToUpperInvariant(), 48);
		AddText(db, space, tr, title, new Point3d(centerX, titleRowY + 3.0, 0.0), 2.4, 5, ResourceStrings.Gm(), textStyleId, TextHorizontalMode.TextCenter);
		string subtitle = TruncateText((settings.Format ?? ResourceStrings.Yt()).Trim().ToUpperInvariant(), 68);
		// Smaller text for longer subtitles: more than 46 characters uses 1.65, 37 to 46 uses 1.85
		// and anything shorter uses 2.1. A 40-character subtitle therefore gets 1.85.
		double subtitleHeight = ((subtitle.Length > 46) ? 1.65 : ((subtitle.Length > 36) ? 1.85 : 2.1));
		AddText(db, space, tr, subtitle, new Point3d(centerX, subtitleRowY + 3.4, 0.0), subtitleHeight, 1, ResourceStrings.Gm(), textStyleId, TextHorizontalMode.TextCenter);
		// The parts are joined with a separator, then spaces and hyphens are trimmed from both
		// ends. An empty key or source therefore leaves no dangling separator at the start or end.
		// Separators between parts are not trimmed.
		string reference = $"{settings.Key}{ResourceStrings.jC()}{settings.Alias}{ResourceStrings.jC()}{settings.Source}".Trim(' ', '-');
		string product = TemplateCatalog.NormalizeProductCode(productCode);
		// Picks one of four info-line layouts by the normalized product code. Any code that
		// matches none of the three compared values gets the template-plus-description layout.
		string infoLine = ((product == ResourceStrings.Vs()) ? (ResourceStrings.aBp() + settings.Template + ResourceStrings.aBQ() + settings.Label + ResourceStrings.XI() + settings.Unit) : ((!(product == ResourceStrings.aad())) ? ((!(product == ResourceStrings.VT())) ? (ResourceStrings.aBp() + settings.Template + ResourceStrings.aBr() + settings.Description) : (ResourceStrings.aBR() + settings.Template + ResourceStrings.aBq() + settings.Title)) : (ResourceStrings.aBp() + settings.Template + ResourceStrings.XI() + settings.Label + ResourceStrings.aBq() + settings.Title)));
		AddText(db, space, tr, TruncateText(infoLine, 64), new Point3d(x + 2.5, infoRowY + 6.2, 0.0), 1.75, 250, ResourceStrings.Gm(), textStyleId, TextHorizontalMode.TextLeft);
		AddText(db, space, tr, TruncateText(ResourceStrings.aBS() + settings.Tag + ResourceStrings.aBs() + reference, 64), new Point3d(x + 2.5, infoRowY + 1.8, 0.0), 1.7, 250, ResourceStrings.Gm(), textStyleId, TextHorizontalMode.TextLeft);
		// When the flag is set, the area is also shown divided by 10000 (for example, 25000
		// becomes 2.5). Template frames print a fixed placeholder instead of numbers.
		string areaText = (asTemplate ? ResourceStrings.aBU() : (settings.Enabled ? string.Format(ResourceStrings.aBt(), area / 10000.0, area, perimeter) : string.Format(ResourceStrings.aBT(), area, perimeter)));
		string scaleText = (asTemplate ? ResourceStrings.aat() : string.Format(ResourceStrings.Yy(), DrawingSettings.DefaultWidth()));
		// The date is formatted with a fixed culture, not the current one, and then upper-cased.
		// The result is the same on every machine with that culture available.
		string dateText = (asTemplate ? ResourceStrings.aau() : DateTime.Today.ToString(ResourceStrings.aBu(), new CultureInfo(ResourceStrings.VV())).ToUpperInvariant());
		string owner = (string.IsNullOrWhiteSpace(settings.Owner) ? ResourceStrings.aaW() : settings.Owner);
		AddText(db, space, tr, TruncateText(areaText, 54), new Point3d(x + 2.5, footerRowY + 5.2, 0.0), 1.75, 112, ResourceStrings.Gm(), textStyleId, TextHorizontalMode.TextLeft);
		AddText(db, space, tr, TruncateText(ResourceStrings.aaR() + settings.Mode + ResourceStrings.aBV() + scaleText + ResourceStrings.aBv() + owner, 58), new Point3d(x + 2.5, y + 6.0, 0.0), 1.55, 250, ResourceStrings.Gm(), textStyleId, TextHorizontalMode.TextLeft);
		AddText(db, space, tr, TruncateText(ResourceStrings.aBW() + settings.Caption + ResourceStrings.aBw() + dateText, 58), new Point3d(x + 2.5, y + 2.0, 0.0), 1.45, 8, ResourceStrings.Gm(), textStyleId, TextHorizontalMode.TextLeft);
		// The product lookup result is dereferenced directly, so the code must resolve to a known
		// product.
		string productLabel = TemplateCatalog.FindProductByCode(product).GetTitleFile();
		AddText(db, space, tr, ResourceStrings.Bd(), new Point3d(stampX + 12.0, infoRowY - 4.2, 0.0), 1.5, 250, ResourceStrings.Gm(), textStyleId, TextHorizontalMode.TextCenter);
		AddText(db, space, tr, productLabel, new Point3d(stampX + 12.0, y + 9.0, 0.0), 3.3, 1, ResourceStrings.Gm(), textStyleId, TextHorizontalMode.TextCenter);
	}

	/// <summary>
	/// Zooms the current view to a plan window of at least 100 × 100 units with an 8% margin. Any
	/// exception is swallowed, so a failed zoom does not abort the caller's drawing work.
	/// </summary>
	private static void ZoomToWindow(Editor editor, double minX, double minY, double maxX, double maxY)
	{
		try
		{
			double spanX = Math.Max(100.0, maxX - minX);
			double spanY = Math.Max(100.0, maxY - minY);
			double centerX = (minX + maxX) * 0.5;
			double centerY = (minY + maxY) * 0.5;
			using ViewTableRecord view = editor.GetCurrentView();
			// Uses the view's own width/height ratio, falling back to 1.65 when the view reports a
			// near-zero size.
			double aspect = ((view.Height > 0.001 && view.Width > 0.001) ? (view.Width / view.Height) : 1.65);
			// Height is whichever is larger: the padded Y span, or the padded X span divided by
			// the aspect, with the aspect floored at 0.4 to limit the height. For a 420 × 297
			// window at aspect 1.65, the height is max(320.76, 274.91) = 320.76, and the width is
			// 529.25.
			double viewHeight = Math.Max(spanY * 1.08, spanX * 1.08 / Math.Max(0.4, aspect));
			double viewWidth = viewHeight * aspect;
			// Resets target, direction and twist to a plain top-down plan, so the centre point is
			// read in world XY.
			view.Target = Point3d.Origin;
			view.ViewDirection = Vector3d.ZAxis;
			view.ViewTwist = 0.0;
			view.CenterPoint = new Point2d(centerX, centerY);
			view.Height = viewHeight;
			view.Width = viewWidth;
			editor.SetCurrentView(view);
			editor.UpdateScreen();
		}
		catch
		{
		}
	}

	/// <summary>
	/// Cuts text to a character count. Null or empty input returns the resource fallback string
	/// instead of null.
	/// </summary>
	private static string TruncateText(string text, int maxLength)
	{
		if (string.IsNullOrEmpty(text))
		{
			return ResourceStrings.C();
		}
		if (text.Length <= maxLength)
		{
			return text;
		}
		return text.Substring(0, maxLength);
	}

	/// <summary>
	/// Reads only vertex positions, so any arc bulges are replaced by straight chords between the
	/// vertices.
	/// </summary>
	private static List<Point2d> GetPolylineVertices(Polyline polyline)
	{
		List<Point2d> vertices = new List<Point2d>();
		for (int i = 0; i < polyline.NumberOfVertices; i++)
		{
			Point2d point = polyline.GetPoint2dAt(i);
			// Skips a point lying within 1e-6 of the previous kept point, which collapses repeated
			// vertices.
			if (vertices.Count == 0 || vertices[vertices.Count - 1].GetDistanceTo(point) > 1E-06)
			{
				vertices.Add(point);
			}
		}
		// Drops a last vertex that repeats the first, so a polygon drawn open but ending on its
		// start matches a Closed one.
		if (vertices.Count > 1 && vertices[0].GetDistanceTo(vertices[vertices.Count - 1]) <= 1E-06)
		{
			vertices.RemoveAt(vertices.Count - 1);
		}
		return vertices;
	}

	/// <summary>
	/// Shoelace sum, which returns a signed area: positive for counter-clockwise order, negative
	/// for clockwise. The square (0,0), (10,0), (10,10), (0,10) adds 0 + 50 + 50 + 0 = 100. An
	/// empty list returns 0.
	/// </summary>
	private static double GetPolygonArea(List<Point2d> points)
	{
		double area = 0.0;
		for (int i = 0; i < points.Count; i++)
		{
			Point2d current = points[i];
			Point2d next = points[(i + 1) % points.Count];
			area += (current.X * next.Y - current.Y * next.X) / 2.0;
		}
		return area;
	}

	/// <summary>
	/// Measures the turn from the direction toward the previous point to the direction toward the
	/// next one. The result lies in (0, 360] degrees, and the flag reverses the sign of the cross
	/// product.
	/// </summary>
	private static double GetVertexAngle(Point2d previous, Point2d vertex, Point2d next, bool counterClockwise)
	{
		Vector2d toPrevious = previous - vertex;
		Vector2d toNext = next - vertex;
		// With previous (0,0), vertex (10,0) and next (10,10), the cross product is -100 when the
		// flag is true and +100 when it is false. The dot product is 0, so the results are 270 and
		// 90 degrees.
		double cross = (counterClockwise ? (toPrevious.X * toNext.Y - toPrevious.Y * toNext.X) : (toNext.X * toPrevious.Y - toNext.Y * toPrevious.X));
		double dot = toPrevious.X * toNext.X + toPrevious.Y * toNext.Y;
		double angle = Math.Atan2(cross, dot);
		// A zero or negative angle is shifted up by a full turn, so collinear points folding back
		// on themselves give 360, not 0.
		if (angle <= 0.0)
		{
			angle += Math.PI * 2.0;
		}
		return angle * 180.0 / Math.PI;
	}

	/// <summary>
	/// Floors degrees and minutes and rounds seconds, then carries any overflow. For example,
	/// 30.99999 gives 30° 59' and 60", which carries to 31° 0' 0".
	/// </summary>
	private static string FormatDegreesMinutesSeconds(double degrees)
	{
		// Floor rounds negative input downward, so -0.5 becomes -1 degree with 30 minutes.
		int wholeDegrees = (int)Math.Floor(degrees);
		double totalMinutes = (degrees - wholeDegrees) * 60.0;
		int minutes = (int)Math.Floor(totalMinutes);
		int seconds = (int)Math.Round((totalMinutes - minutes) * 60.0);
		if (seconds >= 60)
		{
			seconds = 0;
			minutes++;
		}
		if (minutes >= 60)
		{
			minutes = 0;
			wholeDegrees++;
		}
		return string.Format(ResourceStrings.LG(), wholeDegrees, minutes, seconds);
	}

	/// <summary>
	/// When the mode matches, the label is prefix plus the 1-based number. Otherwise it is a
	/// spreadsheet-style letter sequence: 0 gives A, 25 gives Z, 26 gives AA and 27 gives AB.
	/// </summary>
	private static string FormatSheetLabel(string mode, string prefix, int index)
	{
		if (mode.Equals(ResourceStrings.Hf(), StringComparison.OrdinalIgnoreCase))
		{
			return string.Format(ResourceStrings.jI(), prefix, index + 1);
		}
		int remaining = index + 1;
		string label = ResourceStrings.C();
		while (remaining > 0)
		{
			// Subtracting 1 before each digit makes the base-26 sequence have no zero digit. For
			// index 26, remaining goes 27 → 26, giving 'A' and then 1; next it goes 1 → 0, giving
			// 'A' again, so the result is AA. A negative index skips the loop.
			remaining--;
			label = ((char)(65 + remaining % 26)).ToString() + label;
			remaining /= 26;
		}
		return label;
	}

	/// <summary>
	/// Maps placeholder names to sheet values case-insensitively, with several names aliasing the
	/// same value. Because index initializers call the setter, two names that compare equal
	/// overwrite each other instead of throwing.
	/// </summary>
	private static Dictionary<string, string> BuildFieldMap(PageSettings settings, double area, double scale)
	{
		return new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
		{
			[ResourceStrings.Bc()] = settings.Tag,
			[ResourceStrings.YS()] = settings.Tag,
			[ResourceStrings.JG()] = settings.Template,
			[ResourceStrings.Ys()] = settings.Template,
			[ResourceStrings.YU()] = settings.Format,
			[ResourceStrings.Bf()] = settings.Format,
			[ResourceStrings.Yu()] = settings.Suffix,
			[ResourceStrings.Qg()] = settings.Key,
			[ResourceStrings.QG()] = settings.Alias,
			[ResourceStrings.Qf()] = settings.Source,
			[ResourceStrings.QO()] = settings.Category,
			[ResourceStrings.YW()] = settings.Category,
			[ResourceStrings.Jh()] = settings.Label,
			[ResourceStrings.Yw()] = settings.Label,
			[ResourceStrings.Jg()] = settings.Label,
			[ResourceStrings.pR()] = settings.Description,
			[ResourceStrings.Yx()] = settings.Mode,
			[ResourceStrings.BC()] = string.Format(ResourceStrings.Yy(), DrawingSettings.DefaultWidth()),
			[ResourceStrings.aBX()] = string.Format(ResourceStrings.Yy(), DrawingSettings.DefaultWidth()),
			[ResourceStrings.aBx()] = string.Format(ResourceStrings.Yy(), DrawingSettings.MaxLength()),
			[ResourceStrings.YZ()] = settings.Owner,
			[ResourceStrings.Yz()] = DateTime.Today.ToString(ResourceStrings.aBY(), CultureInfo.InvariantCulture),
			[ResourceStrings.YX()] = (string.IsNullOrWhiteSpace(settings.Title) ? ResourceStrings.wa() : settings.Title),
			[ResourceStrings.aBy()] = TemplateCatalog.FindProductByCode(settings.Kind).GetTitleFile(),
			[ResourceStrings.lm()] = (settings.Enabled ? string.Format(ResourceStrings.vL(), area / 10000.0, area) : string.Format(ResourceStrings.vk(), area)),
			[ResourceStrings.jD()] = string.Format(ResourceStrings.Wo(), scale)
		};
	}

	/// <summary>
	/// Sets the plot device, picks the first supported media from a size-specific candidate list,
	/// and fixes 1:1 layout plotting in millimetres. Any failure is swallowed, leaving the layout
	/// as it was at that point.
	/// </summary>
	private static void ConfigurePlotSettings(Layout layout, string paperFormat, bool landscape)
	{
		try
		{
			PlotSettingsValidator validator = PlotSettingsValidator.Current;
			validator.SetPlotConfigurationName(layout, ResourceStrings.aBZ(), null);
			// Lists must be refreshed after changing the device, or the media list below would
			// still come from the previous device.
			validator.RefreshLists(layout);
			string format = (paperFormat ?? ResourceStrings.be()).Trim().ToUpperInvariant();
			// Landscape requests try two media names. Portrait requests try three, with the
			// landscape's first name as the last fallback. An unrecognised or null format uses the
			// last candidate set.
			string[] candidates = ((!(format == ResourceStrings.bF())) ? ((!(format == ResourceStrings.bE())) ? ((!(format == ResourceStrings.bd())) ? ((!(format == ResourceStrings.bD())) ? (landscape ? new string[2]
			{
				ResourceStrings.abh(),
				ResourceStrings.abI()
			} : new string[3]
			{
				ResourceStrings.abi(),
				ResourceStrings.abJ(),
				ResourceStrings.abh()
			}) : (landscape ? new string[2]
			{
				ResourceStrings.abf(),
				ResourceStrings.abG()
			} : new string[3]
			{
				ResourceStrings.abg(),
				ResourceStrings.abH(),
				ResourceStrings.abf()
			})) : (landscape ? new string[2]
			{
				ResourceStrings.abd(),
				ResourceStrings.abE()
			} : new string[3]
			{
				ResourceStrings.abe(),
				ResourceStrings.abF(),
				ResourceStrings.abd()
			})) : (landscape ? new string[2]
			{
				ResourceStrings.abb(),
				ResourceStrings.abC()
			} : new string[3]
			{
				ResourceStrings.abc(),
				ResourceStrings.abD(),
				ResourceStrings.abb()
			})) : (landscape ? new string[2]
			{
				ResourceStrings.aBz(),
				ResourceStrings.abA()
			} : new string[3]
			{
				ResourceStrings.aba(),
				ResourceStrings.abB(),
				ResourceStrings.aBz()
			}));
			StringCollection mediaNames = validator.GetCanonicalMediaNameList(layout);
			string selectedMedia = ResourceStrings.C();
			// If no candidate is supported, the layout keeps its existing media, and selectedMedia
			// stays at its starting value for the rotation test below.
			foreach (string candidate in candidates)
			{
				if (mediaNames.Contains(candidate))
				{
					validator.SetCanonicalMediaName(layout, candidate);
					selectedMedia = candidate;
					break;
				}
			}
			validator.SetPlotPaperUnits(layout, PlotPaperUnit.Millimeters);
			validator.SetPlotType(layout, Autodesk.AutoCAD.DatabaseServices.PlotType.Layout);
			validator.SetUseStandardScale(layout, value: true);
			validator.SetStdScaleType(layout, StdScaleType.StdScale1To1);
			bool isRotatedMedia = selectedMedia.Contains(ResourceStrings.abj()) || selectedMedia.Contains(ResourceStrings.abK()) || selectedMedia.Contains(ResourceStrings.abk()) || selectedMedia.Contains(ResourceStrings.abL());
			// Rotation is 0 degrees for landscape, or when the chosen media name contains any of
			// the four markers. Otherwise it is 90 degrees.
			PlotRotation rotation = ((landscape || isRotatedMedia) ? PlotRotation.Degrees000 : PlotRotation.Degrees090);
			validator.SetPlotRotation(layout, rotation);
		}
		catch
		{
		}
	}

	/// <summary>
	/// Returns paper size in millimetres as a (first, second) pair. Null or unmatched formats fall
	/// back to 420 × 297. Portrait swaps the pair, so the short side comes first.
	/// </summary>
	private static (double longMm, double shortMm) GetPaperDimensions2(string formato, bool landscape)
	{
		string format = (formato ?? ResourceStrings.be()).Trim().ToUpperInvariant();
		(double, double) size;
		if (format == ResourceStrings.bF())
		{
			size = (297.0, 210.0);
		}
		else if (format == ResourceStrings.bE())
		{
			size = (594.0, 420.0);
		}
		else if (format == ResourceStrings.bd())
		{
			size = (841.0, 594.0);
		}
		else if (format == ResourceStrings.bD())
		{
			size = (1189.0, 841.0);
		}
		else
		{
			size = (420.0, 297.0);
		}
		double longSide = size.Item1;
		double shortSide = size.Item2;
		if (!landscape)
		{
			return (shortSide, longSide);
		}
		return (longSide, shortSide);
	}

	/// <summary>
	/// Trims and upper-cases the name, replaces 13 characters (including space) with '-', and caps
	/// the result at 16 characters. For example, "lot 12/a" becomes "LOT-12-A". A blank name
	/// returns a resource default.
	/// </summary>
	private static string SanitizeFileName(string name)
	{
		if (string.IsNullOrWhiteSpace(name))
		{
			return ResourceStrings.JG();
		}
		string result = name.Trim().ToUpperInvariant();
		foreach (char invalid in new char[13] { '<', '>', '/', '\\', '"', ':', ';', '?', '*', '|', '=', '`', ' ' })
		{
			result = result.Replace(invalid, '-');
		}
		if (result.Length <= 16)
		{
			return result;
		}
		return result.Substring(0, 16);
	}

	private static ObjectId AddViewport(BlockTableRecord space, Transaction tr, Point3d center, double width, double height, Point3d viewCenter, double scale)
	{
		Viewport viewport = new Viewport
		{
			CenterPoint = center,
			Width = width,
			Height = height
		};
		// Database defaults are applied before layer and colour, so they don't overwrite those two
		// values.
		if (space.Database != null)
		{
			viewport.SetDatabaseDefaults(space.Database);
		}
		viewport.Layer = ResourceStrings.PR();
		viewport.ColorIndex = 250;
		space.AppendEntity(viewport);
		// View properties and On are set only after the viewport is in the database and the
		// transaction. On can only be switched on for a database-resident viewport, and any
		// failure doing so is ignored.
		tr.AddNewlyCreatedDBObject(viewport, add: true);
		viewport.Locked = false;
		viewport.ViewDirection = Vector3d.ZAxis;
		viewport.ViewTarget = Point3d.Origin;
		viewport.ViewCenter = new Point2d(viewCenter.X, viewCenter.Y);
		// Converts paper height in millimetres to model height at 1:scale. For example, height 180
		// at scale 500 shows 90 units. A non-positive scale falls back to 500.
		viewport.ViewHeight = height / 1000.0 * (scale > 0.0 ? scale : 500.0);
		try
		{
			viewport.On = true;
		}
		catch
		{
		}
		viewport.Locked = false;
		return viewport.ObjectId;
	}

	/// <summary>
	/// Adds a closed four-vertex polyline running counter-clockwise from (minX, minY), with the
	/// given constant width.
	/// </summary>
	private static void AddBorderRectangle(BlockTableRecord space, Transaction tr, double minX, double minY, double maxX, double maxY, string layer, short colorIndex, double lineWidth)
	{
		Polyline border = new Polyline(4)
		{
			Closed = true,
			Layer = layer,
			ColorIndex = colorIndex,
			ConstantWidth = lineWidth
		};
		border.AddVertexAt(0, new Point2d(minX, minY), 0.0, 0.0, 0.0);
		border.AddVertexAt(1, new Point2d(maxX, minY), 0.0, 0.0, 0.0);
		border.AddVertexAt(2, new Point2d(maxX, maxY), 0.0, 0.0, 0.0);
		border.AddVertexAt(3, new Point2d(minX, maxY), 0.0, 0.0, 0.0);
		space.AppendEntity(border);
		tr.AddNewlyCreatedDBObject(border, add: true);
	}

	/// <summary>
	/// Creates single-line text with a baseline vertical alignment. A null style id keeps the
	/// database default style.
	/// </summary>
	private static void AddText(Database db, BlockTableRecord space, Transaction tr, string value, Point3d position, double height, short colorIndex, string layer, ObjectId textStyleId, TextHorizontalMode horizontalMode)
	{
		DBText text = new DBText
		{
			TextString = value ?? ResourceStrings.C(),
			Height = height,
			ColorIndex = colorIndex,
			Layer = layer,
			Position = position,
			HorizontalMode = horizontalMode,
			VerticalMode = TextVerticalMode.TextBase
		};
		if (!textStyleId.IsNull)
		{
			text.TextStyleId = textStyleId;
		}
		// Non-left justification anchors text at AlignmentPoint, not Position, so both are set to
		// the same point.
		if (horizontalMode != TextHorizontalMode.TextLeft)
		{
			text.AlignmentPoint = position;
		}
		space.AppendEntity(text);
		tr.AddNewlyCreatedDBObject(text, add: true);
		// AdjustAlignment recomputes Position from the alignment point using the database. Any
		// exception it throws is ignored, and the text stays added.
		try
		{
			text.AdjustAlignment(db);
		}
		catch
		{
		}
	}

	/// <summary>
	/// Opens the active layout's block table record for write in the caller's transaction, so new
	/// entities go to whichever layout is current.
	/// </summary>
	private static BlockTableRecord GetCurrentLayoutBlock(Database db, Transaction tr)
	{
		LayoutManager layoutManager = LayoutManager.Current;
		ObjectId layoutId = layoutManager.GetLayoutId(layoutManager.CurrentLayout);
		Layout layout = (Layout)tr.GetObject(layoutId, OpenMode.ForRead);
		return (BlockTableRecord)tr.GetObject(layout.BlockTableRecordId, OpenMode.ForWrite);
	}
}

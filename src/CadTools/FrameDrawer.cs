/*
 * Fills the current drawing sheet by adding entities to whichever layout is active. The public
 * commands read positions and sizes from DrawingSettings and hand them to four workers:
 * InsertBlock for frame, title and caption blocks, InsertRasterImage for legends and logos,
 * AddWipeout for masking rectangles, and the MText step inside AddCaptionText. Every entity is
 * appended to the record returned by GetCurrentSpace. Each worker first checks for an active
 * document, then opens and commits its own transactions, so a call leaves no transaction open for
 * the next one. A block definition is read from its drawing file only when the block table lacks
 * that name, so later insertions reuse the existing definition.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.ApplicationServices.Core;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using Application = Autodesk.AutoCAD.ApplicationServices.Core.Application;

namespace CadTools
{
	public static class FrameDrawer
	{
		private const string BlocksFolder = "C:\\Program Files (x86)\\TORRINOR_2.0\\DATA\\BLOQUES\\";

		private const string ImagesFolder = "C:\\Program Files (x86)\\TORRINOR_2.0\\DATA\\IMAGENES\\";

		private const string TitleBlockLayer = "CYLAVEL_BLOQUETITULO";

		private const string BlockLayer = "CYLAVEL_BLOQUE";

		private const string TextLayer = "CYLAVEL_TEXTOS";

		private const string TableLayer = "CYLAVEL_TABLAS";

		/// <summary>
		/// Inserts one frame block. The first two settings give the insertion point, and the third
		/// is the scale that InsertFrameBlock writes into the named tag attribute. Every frame
		/// method down to DrawFrameP has this shape and cycles through three setting triples:
		/// Gap/Inset/DefaultWidth, Offset/Gain/MaxLength and Weight/Density/MinLength.
		/// </summary>
		public static void DrawFrameA()
		{
			FrameDrawer.InsertFrameBlock(global::Resources.ResourceStrings.fK(), global::Resources.ResourceStrings.fk(), DrawingSettings.Gap(), DrawingSettings.Inset(), global::Resources.ResourceStrings.fL(), DrawingSettings.DefaultWidth());
		}

		/// <summary>
		/// Inserts a frame block the same way as DrawFrameA, using the Offset and Gain point and
		/// the MaxLength scale.
		/// </summary>
		public static void ConfigTagAttribute()
		{
			FrameDrawer.InsertFrameBlock(global::Resources.ResourceStrings.fl(), global::Resources.ResourceStrings.fM(), DrawingSettings.Offset(), DrawingSettings.Gain(), global::Resources.ResourceStrings.fm(), DrawingSettings.MaxLength());
		}

		public static void DrawFrameC()
		{
			FrameDrawer.InsertFrameBlock(global::Resources.ResourceStrings.fN(), global::Resources.ResourceStrings.fn(), DrawingSettings.Weight(), DrawingSettings.Density(), global::Resources.ResourceStrings.fO(), DrawingSettings.MinLength());
		}

		public static void DrawFrameD()
		{
			FrameDrawer.InsertFrameBlock(global::Resources.ResourceStrings.fo(), global::Resources.ResourceStrings.fP(), DrawingSettings.Gap(), DrawingSettings.Inset(), global::Resources.ResourceStrings.fp(), DrawingSettings.DefaultWidth());
		}

		public static void DrawFrameE()
		{
			FrameDrawer.InsertFrameBlock(global::Resources.ResourceStrings.fQ(), global::Resources.ResourceStrings.fq(), DrawingSettings.Offset(), DrawingSettings.Gain(), global::Resources.ResourceStrings.fp(), DrawingSettings.MaxLength());
		}

		public static void DrawFrameF()
		{
			FrameDrawer.InsertFrameBlock(global::Resources.ResourceStrings.fR(), global::Resources.ResourceStrings.fr(), DrawingSettings.Weight(), DrawingSettings.Density(), global::Resources.ResourceStrings.fp(), DrawingSettings.MinLength());
		}

		public static void DrawFrameG()
		{
			FrameDrawer.InsertFrameBlock(global::Resources.ResourceStrings.fS(), global::Resources.ResourceStrings.fs(), DrawingSettings.Gap(), DrawingSettings.Inset(), global::Resources.ResourceStrings.fT(), DrawingSettings.DefaultWidth());
		}

		public static void DrawFrameH()
		{
			FrameDrawer.InsertFrameBlock(global::Resources.ResourceStrings.ft(), global::Resources.ResourceStrings.fU(), DrawingSettings.Offset(), DrawingSettings.Gain(), global::Resources.ResourceStrings.fT(), DrawingSettings.MaxLength());
		}

		public static void DrawFrameI()
		{
			FrameDrawer.InsertFrameBlock(global::Resources.ResourceStrings.fu(), global::Resources.ResourceStrings.fV(), DrawingSettings.Weight(), DrawingSettings.Density(), global::Resources.ResourceStrings.fT(), DrawingSettings.MinLength());
		}

		public static void DrawFrameJ()
		{
			FrameDrawer.InsertFrameBlock(global::Resources.ResourceStrings.fv(), global::Resources.ResourceStrings.fW(), DrawingSettings.Gap(), DrawingSettings.Inset(), global::Resources.ResourceStrings.fT(), DrawingSettings.DefaultWidth());
		}

		public static void DrawFrameK()
		{
			FrameDrawer.InsertFrameBlock(global::Resources.ResourceStrings.fw(), global::Resources.ResourceStrings.fX(), DrawingSettings.Offset(), DrawingSettings.Gain(), global::Resources.ResourceStrings.fT(), DrawingSettings.MaxLength());
		}

		public static void DrawFrameL()
		{
			FrameDrawer.InsertFrameBlock(global::Resources.ResourceStrings.fx(), global::Resources.ResourceStrings.fY(), DrawingSettings.Weight(), DrawingSettings.Density(), global::Resources.ResourceStrings.fT(), DrawingSettings.MinLength());
		}

		public static void DrawFrameM()
		{
			FrameDrawer.InsertFrameBlock(global::Resources.ResourceStrings.fy(), global::Resources.ResourceStrings.fZ(), DrawingSettings.Gap(), DrawingSettings.Inset(), global::Resources.ResourceStrings.fT(), DrawingSettings.DefaultWidth());
		}

		public static void DrawFrameN()
		{
			FrameDrawer.InsertFrameBlock(global::Resources.ResourceStrings.fz(), global::Resources.ResourceStrings.GA(), DrawingSettings.Offset(), DrawingSettings.Gain(), global::Resources.ResourceStrings.fT(), DrawingSettings.MaxLength());
		}

		public static void DrawFrameO()
		{
			FrameDrawer.InsertFrameBlock(global::Resources.ResourceStrings.Ga(), global::Resources.ResourceStrings.GB(), DrawingSettings.Weight(), DrawingSettings.Density(), global::Resources.ResourceStrings.fT(), DrawingSettings.MinLength());
		}

		public static void DrawFrameP()
		{
			FrameDrawer.InsertFrameBlock(global::Resources.ResourceStrings.Gb(), global::Resources.ResourceStrings.GC(), DrawingSettings.Gap(), DrawingSettings.Inset(), global::Resources.ResourceStrings.fT(), DrawingSettings.DefaultWidth());
		}

		/// <summary>
		/// Q, R and S take no position arguments. InsertScaledBlock places them at (Depth, Height)
		/// and derives all four of their attribute values from DefaultWidth.
		/// </summary>
		public static void DrawFrameQ()
		{
			FrameDrawer.InsertScaledBlock(global::Resources.ResourceStrings.Gc(), global::Resources.ResourceStrings.GD());
		}

		public static void DrawFrameR()
		{
			FrameDrawer.InsertScaledBlock(global::Resources.ResourceStrings.Gd(), global::Resources.ResourceStrings.GE());
		}

		public static void DrawFrameS()
		{
			FrameDrawer.InsertScaledBlock(global::Resources.ResourceStrings.Ge(), global::Resources.ResourceStrings.GF());
		}

		/// <summary>
		/// Builds four attribute values from one scale and inserts the block. With scale 50, the
		/// first two tags get 0.02 × 50 = 1, the third gets 0.04 × 50 = 2 followed by a fixed
		/// suffix, and the fourth gets the scale through a composite format. The first three use
		/// the same numeric pattern under InvariantCulture, so the decimal separator is a period
		/// whatever the system locale.
		/// </summary>
		private static void InsertScaledBlock(string fileName, string blockName)
		{
			double scale = DrawingSettings.DefaultWidth();
			Dictionary<string, string> values = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
			{
				{
					global::Resources.ResourceStrings.Gf(),
					(0.02 * scale).ToString(global::Resources.ResourceStrings.GG(), CultureInfo.InvariantCulture)
				},
				{
					global::Resources.ResourceStrings.Gg(),
					(0.02 * scale).ToString(global::Resources.ResourceStrings.GG(), CultureInfo.InvariantCulture)
				},
				{
					global::Resources.ResourceStrings.GH(),
					(0.04 * scale).ToString(global::Resources.ResourceStrings.GG(), CultureInfo.InvariantCulture) + global::Resources.ResourceStrings.Gh()
				},
				{
					global::Resources.ResourceStrings.GI(),
					string.Format(global::Resources.ResourceStrings.Gi(), scale)
				}
			};
			// Uses the same folder, layer and colour 250 as InsertFrameBlock, so the two kinds of
			// frame differ only in position and attribute values.
			FrameDrawer.InsertBlock(Path.Combine(global::Resources.ResourceStrings.GJ(), fileName), blockName, new Point3d(DrawingSettings.Depth(), DrawingSettings.Height(), 0.0), global::Resources.ResourceStrings.Gj(), 250, values);
		}

		/// <summary>
		/// Wraps InsertBlock with a single attribute value, the formatted scale under the given
		/// tag. Other non-constant attributes of the block keep their default text.
		/// </summary>
		private static void InsertFrameBlock(string fileName, string blockName, double x, double y, string tag, double scale)
		{
			// The dictionary ignores case, so InsertBlock matches this tag against the block's
			// attribute tags whatever their casing.
			Dictionary<string, string> values = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
			{
				{
					tag,
					string.Format(global::Resources.ResourceStrings.GK(), scale)
				}
			};
			FrameDrawer.InsertBlock(Path.Combine(global::Resources.ResourceStrings.GJ(), fileName), blockName, new Point3d(x, y, 0.0), global::Resources.ResourceStrings.Gj(), 250, values);
		}

		/// <summary>
		/// Places a caption block and then a line of multiline text 8 units above the block's
		/// insertion point. Both are added to the current layout.
		/// </summary>
		public static void AddCaptionText()
		{
			Document document = Application.DocumentManager.MdiActiveDocument;
			if (document == null)
			{
				return;
			}
			Database database = document.Database;
			Point3d point3d = new Point3d(DrawingSettings.OffsetZ(), DrawingSettings.Tolerance(), 0.0);
			// InsertBlock runs and commits its own transactions before the one below starts. If it
			// finds no block it returns a null id, and the text is still added.
			FrameDrawer.InsertBlock(Path.Combine(global::Resources.ResourceStrings.GJ(), global::Resources.ResourceStrings.Gk()), global::Resources.ResourceStrings.GL(), point3d, global::Resources.ResourceStrings.Gl(), 250, null);
			using (Transaction transaction = database.TransactionManager.StartTransaction())
			{
				BlockTableRecord blockTableRecord = FrameDrawer.GetCurrentSpace(database, transaction);
				TextStyleTable textStyleTable = (TextStyleTable)transaction.GetObject(database.TextStyleTableId, OpenMode.ForRead);
				// With MiddleCenter attachment, Location is the centre of the 40-unit-wide text
				// box. For example, a block at (100, 50) puts the text centre at (100, 58).
				MText mText = new MText
				{
					Contents = global::Resources.ResourceStrings.GM(),
					Location = new Point3d(DrawingSettings.OffsetZ(), DrawingSettings.Tolerance() + 8.0, 0.0),
					Width = 40.0,
					TextHeight = 3.0,
					ColorIndex = 112,
					Layer = global::Resources.ResourceStrings.Gm(),
					Attachment = AttachmentPoint.MiddleCenter
				};
				// Applies the named text style only if the drawing already defines it. Otherwise
				// no style is assigned here.
				if (textStyleTable.Has(global::Resources.ResourceStrings.GN()))
				{
					mText.TextStyleId = textStyleTable[global::Resources.ResourceStrings.GN()];
				}
				blockTableRecord.AppendEntity(mText);
				transaction.AddNewlyCreatedDBObject(mText, true);
				transaction.Commit();
			}
		}

		/// <summary>
		/// The image path and size both come from settings. InsertRasterImage does nothing if the
		/// path is empty, the file is missing, or either size is zero or negative.
		/// </summary>
		public static void InsertLegendA()
		{
			FrameDrawer.InsertRasterImage(DrawingSettings.TemplateName(), DrawingSettings.Elevation(), DrawingSettings.Thickness(), DrawingSettings.Angle(), DrawingSettings.Ratio());
		}

		public static void InsertLegendB()
		{
			FrameDrawer.InsertRasterImage(DrawingSettings.TemplateName(), DrawingSettings.Elevation(), DrawingSettings.Thickness(), DrawingSettings.Angle(), DrawingSettings.Ratio());
		}

		/// <summary>
		/// Both logos share the same lower-left corner (Elevation, Thickness). They differ only in
		/// file and fixed size: 84 × 16 here and 54 × 16 in InsertLogoSmall, in drawing units.
		/// </summary>
		public static void InsertLogoLarge()
		{
			FrameDrawer.InsertRasterImage(Path.Combine(global::Resources.ResourceStrings.Gn(), global::Resources.ResourceStrings.GO()), DrawingSettings.Elevation(), DrawingSettings.Thickness(), 84.0, 16.0);
		}

		public static void InsertLogoSmall()
		{
			FrameDrawer.InsertRasterImage(Path.Combine(global::Resources.ResourceStrings.Gn(), global::Resources.ResourceStrings.Go()), DrawingSettings.Elevation(), DrawingSettings.Thickness(), 54.0, 16.0);
		}

		/// <summary>
		/// Creates an image definition under a unique key in the drawing's image dictionary, then
		/// adds an image entity to the current layout that uses it. It returns silently on a bad
		/// path, a non-positive size or no active document.
		/// </summary>
		public static void InsertRasterImage(string imagePath, double x, double y, double width, double height)
		{
			if (string.IsNullOrWhiteSpace(imagePath) || !File.Exists(imagePath))
			{
				return;
			}
			if (width <= 0.0 || height <= 0.0)
			{
				return;
			}
			Document document = Application.DocumentManager.MdiActiveDocument;
			if (document == null)
			{
				return;
			}
			Database database = document.Database;
			using (Transaction transaction = database.TransactionManager.StartTransaction())
			{
				// A drawing that has never held an image has no image dictionary, so one is
				// created on first use.
				ObjectId objectId = RasterImageDef.GetImageDictionary(database);
				if (objectId.IsNull)
				{
					objectId = RasterImageDef.CreateImageDictionary(database);
				}
				DBDictionary dBDictionary = (DBDictionary)transaction.GetObject(objectId, OpenMode.ForWrite);
				// The key is a fixed prefix plus the file name in upper case. If that key is
				// taken, a counter starting at 1 is formatted in and raised until a free key is
				// found. For example, if the base key and the key built with 1 both exist, the key
				// built with 2 is used. This way inserting the same file twice never overwrites an
				// existing definition.
				string text = global::Resources.ResourceStrings.GP() + Path.GetFileNameWithoutExtension(imagePath).ToUpperInvariant();
				string text2 = text;
				int num = 1;
				while (dBDictionary.Contains(text2))
				{
					text2 = string.Format(global::Resources.ResourceStrings.Gp(), text, num++);
				}
				RasterImageDef rasterImageDef = new RasterImageDef
				{
					SourceFileName = imagePath
				};
				// Loads the file into the definition before it is stored, so the image entity has
				// data to display.
				rasterImageDef.Load();
				ObjectId objectId2 = dBDictionary.SetAt(text2, rasterImageDef);
				transaction.AddNewlyCreatedDBObject(rasterImageDef, true);
				BlockTableRecord blockTableRecord = FrameDrawer.GetCurrentSpace(database, transaction);
				// The orientation sets the lower-left corner at (x, y), with width along X and
				// height along Y. An 84 × 16 logo at (10, 20) therefore spans from (10, 20) to
				// (94, 36).
				RasterImage rasterImage = new RasterImage
				{
					ImageDefId = objectId2,
					Layer = global::Resources.ResourceStrings.aL(),
					ShowImage = true,
					Orientation = new CoordinateSystem3d(new Point3d(x, y, 0.0), new Vector3d(width, 0.0, 0.0), new Vector3d(0.0, height, 0.0))
				};
				blockTableRecord.AppendEntity(rasterImage);
				transaction.AddNewlyCreatedDBObject(rasterImage, true);
				// Associates the image with its definition only after both are in the database, so
				// the definition tracks this reference.
				RasterImage.EnableReactors(true);
				rasterImage.AssociateRasterDef(rasterImageDef);
				transaction.Commit();
				// Regenerates after commit so the new image is drawn at once.
				document.Editor.Regen();
			}
		}

		/// <summary>
		/// Masks a strip around the right edge. With Width 400, Pitch 20, Slope 10 and Radius 50,
		/// the rectangle runs from x 397 to 423 and from y 10 to 53. LineWeightIndex is passed as
		/// the colour index.
		/// </summary>
		public static void DrawWipeoutMain()
		{
			FrameDrawer.AddWipeout(DrawingSettings.Width() - 3.0, DrawingSettings.Slope(), DrawingSettings.Width() + DrawingSettings.Pitch() + 3.0, DrawingSettings.Radius() + 3.0, DrawingSettings.LineWeightIndex());
		}

		public static void DrawWipeoutSide()
		{
			// Masks a rectangle 110 units wide and 26 units tall whose lower-left corner is at
			// (Precision, Threshold − 26), so its top edge sits at Threshold.
			FrameDrawer.AddWipeout(DrawingSettings.Precision(), DrawingSettings.Threshold() - 26.0, DrawingSettings.Precision() + 110.0, DrawingSettings.Threshold(), DrawingSettings.LineWeightIndex());
		}

		/// <summary>
		/// Adds a rectangular wipeout between two opposite corners given in any order, on a fixed
		/// layer with the given colour.
		/// </summary>
		public static void AddWipeout(double x1, double y1, double x2, double y2, short colorIndex)
		{
			Document document = Application.DocumentManager.MdiActiveDocument;
			if (document == null)
			{
				return;
			}
			Database database = document.Database;
			// Sorting the coordinates makes the result the same whichever corner is passed first.
			double minX = Math.Min(x1, x2);
			double maxX = Math.Max(x1, x2);
			double minY = Math.Min(y1, y2);
			double maxY = Math.Max(y1, y2);
			using (Transaction transaction = database.TransactionManager.StartTransaction())
			{
				BlockTableRecord blockTableRecord = FrameDrawer.GetCurrentSpace(database, transaction);
				// The boundary repeats its first point as the fifth, so the rectangle is closed.
				Point2dCollection point2dCollection = new Point2dCollection();
				point2dCollection.Add(new Point2d(minX, minY));
				point2dCollection.Add(new Point2d(minX, maxY));
				point2dCollection.Add(new Point2d(maxX, maxY));
				point2dCollection.Add(new Point2d(maxX, minY));
				point2dCollection.Add(new Point2d(minX, minY));
				Wipeout wipeout = new Wipeout();
				// Database defaults are applied first, so the layer and colour set afterwards are
				// not overwritten.
				wipeout.SetDatabaseDefaults(database);
				wipeout.SetFrom(point2dCollection, Vector3d.ZAxis);
				wipeout.Layer = global::Resources.ResourceStrings.GQ();
				wipeout.ColorIndex = colorIndex;
				blockTableRecord.AppendEntity(wipeout);
				transaction.AddNewlyCreatedDBObject(wipeout, true);
				transaction.Commit();
			}
		}

		/// <summary>
		/// Inserts a reference to a named block at a position and returns its id, or a null id if
		/// there is no document, the file is missing, or the name is still undefined after import.
		/// The definition is imported from the drawing file only if the block table lacks the name.
		/// </summary>
		public static ObjectId InsertBlock(string filePath, string blockName, Point3d position, string layer, short colorIndex, Dictionary<string, string> atributos)
		{
			Document document = Application.DocumentManager.MdiActiveDocument;
			if (document == null)
			{
				return ObjectId.Null;
			}
			Database database = document.Database;
			bool flag;
			using (Transaction transaction = database.TransactionManager.StartTransaction())
			{
				// This short read-only transaction only checks whether the name exists, before any
				// file is read.
				flag = ((BlockTable)transaction.GetObject(database.BlockTableId, OpenMode.ForRead)).Has(blockName);
				transaction.Commit();
			}
			if (!flag)
			{
				if (!File.Exists(filePath))
				{
					return ObjectId.Null;
				}
				// The file is read into a separate database with no document, which is disposed
				// after its contents are copied in as a block definition.
				using (Database database2 = new Database(false, true))
				{
					database2.ReadDwgFile(filePath, FileOpenMode.OpenForReadAndAllShare, true, global::Resources.ResourceStrings.C());
					string text = global::Resources.ResourceStrings.Gq() + Path.GetFileNameWithoutExtension(filePath);
					// The definition is created under a prefixed file name, then renamed to
					// blockName below. It is renamed only when that name is still free and the
					// insert returned a valid id, so an existing block is never given a duplicate
					// name.
					ObjectId objectId = database.Insert(text, database2, true);
					using (Transaction transaction2 = database.TransactionManager.StartTransaction())
					{
						if (!((BlockTable)transaction2.GetObject(database.BlockTableId, OpenMode.ForRead)).Has(blockName) && !objectId.IsNull)
						{
							((BlockTableRecord)transaction2.GetObject(objectId, OpenMode.ForWrite)).Name = blockName;
						}
						transaction2.Commit();
					}
				}
			}
			using (Transaction transaction3 = database.TransactionManager.StartTransaction())
			{
				BlockTable blockTable = (BlockTable)transaction3.GetObject(database.BlockTableId, OpenMode.ForRead);
				// Returning here disposes the transaction without committing, which is harmless
				// because nothing has been added yet.
				if (!blockTable.Has(blockName))
				{
					return ObjectId.Null;
				}
				ObjectId objectId2 = blockTable[blockName];
				BlockTableRecord blockTableRecord = (BlockTableRecord)transaction3.GetObject(objectId2, OpenMode.ForRead);
				BlockTableRecord blockTableRecord2 = FrameDrawer.GetCurrentSpace(database, transaction3);
				BlockReference blockReference = new BlockReference(position, objectId2);
				blockReference.Layer = layer;
				blockReference.ColorIndex = colorIndex;
				BlockReference blockReference2 = blockReference;
				blockTableRecord2.AppendEntity(blockReference2);
				transaction3.AddNewlyCreatedDBObject(blockReference2, true);
				// Creates an attribute reference for each non-constant definition in the block.
				// Constant attributes are skipped because their value is held by the definition.
				if (blockTableRecord.HasAttributeDefinitions)
				{
					foreach (ObjectId entityId in blockTableRecord)
					{
						AttributeDefinition attributeDefinition = transaction3.GetObject(entityId, OpenMode.ForRead) as AttributeDefinition;
						if (attributeDefinition != null && !attributeDefinition.Constant)
						{
							AttributeReference attributeReference = new AttributeReference();
							// Copies the definition's properties through the block transform. The
							// position is then set explicitly from the transformed definition
							// position.
							attributeReference.SetAttributeFromBlock(attributeDefinition, blockReference2.BlockTransform);
							attributeReference.Position = attributeDefinition.Position.TransformBy(blockReference2.BlockTransform);
							string value;
							// Tags found in the dictionary get its value. Others keep the
							// definition's default text, and a null dictionary leaves every
							// attribute at its default.
							if (atributos != null && atributos.TryGetValue(attributeDefinition.Tag, out value))
							{
								attributeReference.TextString = value;
							}
							blockReference2.AttributeCollection.AppendAttribute(attributeReference);
							transaction3.AddNewlyCreatedDBObject(attributeReference, true);
						}
					}
				}
				transaction3.Commit();
				return blockReference2.ObjectId;
			}
		}

		/// <summary>
		/// Returns the block table record of the current layout, opened for write. Entities
		/// therefore go to model space when the Model tab is current, and to that layout's paper
		/// space otherwise.
		/// </summary>
		private static BlockTableRecord GetCurrentSpace(Database database, Transaction transaction)
		{
			LayoutManager current = LayoutManager.Current;
			ObjectId layoutId = current.GetLayoutId(current.CurrentLayout);
			Layout layout = (Layout)transaction.GetObject(layoutId, OpenMode.ForRead);
			return (BlockTableRecord)transaction.GetObject(layout.BlockTableRecordId, OpenMode.ForWrite);
		}
	}
}

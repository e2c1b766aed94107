/*
 * Turns a closed polyline in the active AutoCAD drawing into a Word report package. The parcel
 * entry point first reads the vertices, centroid, area and perimeter under a document lock. It
 * then fills the first template that applies: a user file, a catalog template, or a memory
 * template for the product code. If none applies, one of five builders lays out the report. Every
 * builder appends WordprocessingML elements, in reading order, to one shared list through the
 * small paragraph, table and run helpers below, and WriteDocx zips that list with fixed
 * relationship parts, styles, a header and a footer. Template filling instead copies an existing
 * archive, rewriting bracketed placeholders and swapping two marker paragraphs for generated
 * tables; the sample and sub-lot exports reuse the same helpers.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text;
using System.Xml.Linq;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using CadTools;
using AcadApplication = Autodesk.AutoCAD.ApplicationServices.Core.Application;
using Strings = Resources.ResourceStrings;

namespace App
{
    /// <summary>
    /// Holds no state besides the three namespace fields, so every export call builds its XML from
    /// its arguments alone and calls do not affect each other.
    /// </summary>
    public static class ReportExporter
    {
        /// <summary>
        /// Prefixes every element and attribute made by WordElement and WordAttribute, and is the
        /// namespace ReplacePlaceholders uses to find paragraphs and text nodes in template parts;
        /// template XML in any other namespace is copied without a single match.
        /// </summary>
        private static readonly XNamespace WordNs = Strings.WordNamespace();
        /// <summary>
        /// Used for the relationship id attributes on the header and footer references; those ids
        /// must agree with the ids inside the fixed document relationships XML written into the
        /// package, or the references point at nothing.
        /// </summary>
        private static readonly XNamespace RelationshipsNs = Strings.RelationshipsNamespace();
        /// <summary>
        /// Used only to put xml:space="preserve" on text nodes, so leading and trailing spaces in
        /// run text survive serialization.
        /// </summary>
        private static readonly XNamespace XmlNs = Strings.XmlNamespace();

        /// <summary>
        /// Forces the output name to end in the docx extension before exporting: a name that
        /// already ends with it (any letter case) is kept, otherwise Path.ChangeExtension swaps the
        /// last extension, so "plan.txt" loses ".txt" and "plan" just gets the extension appended.
        /// </summary>
        public static bool ExportParcelFile(PageSettings settings, string outputPath, out string details)
        {
            string docxPath = Path.GetExtension(outputPath).Equals(Strings.DocxExtension(), StringComparison.OrdinalIgnoreCase)
                ? outputPath
                : Path.ChangeExtension(outputPath, Strings.DocxExtension());
            return ExportParcelCore(settings, docxPath, out details);
        }

        /// <summary>
        /// Returns false with a message for a missing document, a null or erased anchor, a
        /// non-polyline entity or fewer than three distinct vertices; exceptions raised anywhere
        /// inside the try are also turned into a false result carrying the exception message, and
        /// every success path reports its details through ShowInfo.
        /// </summary>
        public static bool ExportParcelCore(PageSettings settings, string outputPath, out string details)
        {
            // An out parameter must be assigned on every path, so it starts empty and is
            // overwritten by whichever branch returns.
            details = Strings.Empty();
            Document document = AcadApplication.DocumentManager.MdiActiveDocument;
            if (document == null)
            {
                details = Strings.NoActiveDocument();
                return false;
            }

            // The anchor is checked before any lock or transaction is taken, so a stale selection
            // fails without touching the database.
            if (settings.Anchor.IsNull || settings.Anchor.IsErased)
            {
                details = Strings.NoPolylineSelected();
                return false;
            }

            try
            {
                List<Point2d> vertices;
                Point3d centroid;
                double area;
                double perimeter;

                // EnsureParcelXData runs while the lock is held and before the read transaction
                // opens; the geometry is then read inside that transaction.
                using (document.LockDocument())
                {
                    Database database = document.Database;
                    ParcelCommands.EnsureParcelXData(settings.Anchor);
                    using (Transaction transaction = database.TransactionManager.StartTransaction())
                    {
                        // The as-cast yields null for any other entity type, which becomes the
                        // invalid-polyline message instead of a cast exception; returning there
                        // leaves the transaction uncommitted and the using blocks dispose it and
                        // the lock.
                        Polyline polyline = transaction.GetObject(settings.Anchor, OpenMode.ForRead) as Polyline;
                        if (polyline == null)
                        {
                            details = Strings.InvalidPolyline();
                            return false;
                        }

                        // Everything later needs only these four values, which are copied into
                        // locals so the transaction and lock can close before any file work
                        // starts. GetVertices has already dropped repeated points.
                        vertices = GetVertices(polyline);
                        centroid = LotTools.GetPolygonCentroid(polyline);
                        area = polyline.Area;
                        perimeter = polyline.Length;
                        transaction.Commit();
                    }
                }

                // Checked after duplicate removal: a polyline stored as three points whose last
                // repeats the first shrinks to two vertices and is rejected here.
                if (vertices.Count < 3)
                {
                    details = Strings.TooFewVertices();
                    return false;
                }

                // The memory flag comes from a case-insensitive match of the memory key inside
                // Prefix, with null treated as empty. When set, it replaces the catalog product
                // code with the memory code, and it also decides the builder further down.
                string productKind = TemplateCatalog.NormalizeProductCode(settings.Kind);
                bool isMemory = StringExtensions.ContainsWithComparison(settings.Prefix ?? Strings.Empty(), Strings.MemoryPrefixKey(), StringComparison.OrdinalIgnoreCase);
                string productCode = isMemory ? Strings.MemoryProductCode() : TemplateCatalog.FindProductByCode(productKind).GetMembretesFolder();

                // The custom branch needs all three conditions: the selector equals the custom
                // key, Filter is not blank, and Filter names an existing file. Filter then serves
                // as the template path, and the three template branches are tried strictly in this
                // order.
                if (string.Equals(settings.Selector, Strings.CustomSelectorKey(), StringComparison.OrdinalIgnoreCase)
                    && !string.IsNullOrWhiteSpace(settings.Filter)
                    && File.Exists(settings.Filter))
                {
                    FillTemplate(settings.Filter, outputPath, settings, vertices, centroid, area, perimeter);
                    details = string.Concat(Strings.CustomTemplateUsedPrefix(), Path.GetFileName(settings.Filter), Strings.SavedToSeparator(), outputPath);
                    LotTools.ShowInfo(details);
                    return true;
                }

                // The catalog template path depends on Enabled and Prefix and is used only if it
                // names an existing file; otherwise control falls through to the memory template
                // lookup.
                string docxTemplate = TemplateCatalog.FindDocxTemplatePath(settings.Enabled, settings.Prefix);
                if (!string.IsNullOrWhiteSpace(docxTemplate) && File.Exists(docxTemplate))
                {
                    FillTemplate(docxTemplate, outputPath, settings, vertices, centroid, area, perimeter);
                    details = string.Concat(Strings.DocxTemplateUsedPrefix(), Path.GetFileName(docxTemplate), Strings.SavedToSeparator(), outputPath);
                    LotTools.ShowInfo(details);
                    return true;
                }

                // The memory template is looked up by product code, so a memory report and a
                // normal report of the same kind can resolve to different templates.
                if (TemplateCatalog.TryGetMemoryTemplate(productCode, out string memoryTemplate))
                {
                    FillTemplate(memoryTemplate, outputPath, settings, vertices, centroid, area, perimeter);
                    details = string.Concat(Strings.ProductPrefix(), productCode, Strings.ProductTemplateSeparator(), Path.GetFileName(memoryTemplate), Strings.SavedToSeparator(), outputPath);
                    LotTools.ShowInfo(details);
                    return true;
                }

                // Each builder appends its elements to this list in reading order; WriteDocx later
                // adds the section properties after them.
                List<XElement> body = new List<XElement>();
                // The memory flag is tested before the kind, so a memory prefix wins over any
                // product kind, and any kind matching none of the three named kinds gets the
                // standard report.
                if (isMemory)
                {
                    BuildDescriptiveMemory(body, settings, vertices, centroid, area, perimeter);
                }
                else if (productKind == Strings.TechnicalSheetKind())
                {
                    BuildTechnicalSheet(body, settings, vertices, centroid, area, perimeter);
                }
                else if (productKind == Strings.CertificateKind())
                {
                    BuildCertificate(body, settings, vertices, centroid, area, perimeter);
                }
                else if (productKind == Strings.SurveyReportKind())
                {
                    BuildSurveyReport(body, settings, vertices, centroid, area, perimeter);
                }
                else
                {
                    BuildStandardReport(body, settings, vertices, centroid, area, perimeter);
                }

                // The product code passed here ends up only in the header text of the written
                // package.
                WriteDocx(outputPath, productCode, settings, body);
                details = string.Concat(Strings.ProductPrefix(), productCode, Strings.GeneratedSeparator(), outputPath);
                LotTools.ShowInfo(details);
                return true;
            }
            catch (Exception ex)
            {
                // Covers failures in template filling, XML building and file writing alike;
                // details then carries the exception message after a fixed prefix.
                details = string.Concat(Strings.ExportErrorPrefix(), ex.Message);
                return false;
            }
        }

        /// <summary>
        /// Lays out the technical sheet: title block, general data, location, an optional footer
        /// section, boundary and neighbour tables, datum and legal paragraphs, observations and a
        /// single-column signature. Area appears in square metres and in hectares (area / 10000, so
        /// 12500 m² gives 1.25).
        /// </summary>
        private static void BuildTechnicalSheet(List<XElement> body, PageSettings settings, List<Point2d> vertices, Point3d centroid, double area, double perimeter)
        {
            // The zone taken from Mode feeds the projection row and the datum paragraph, so both
            // always name the same zone.
            string zone = ResolveZone(settings.Mode);
            // Unlike FormatToday, this date is upper-cased as a whole rather than title-cased, and
            // it uses its own format string.
            string date = DateTime.Today.ToString(Strings.UpperDateFormat(), new CultureInfo(Strings.CultureName())).ToUpperInvariant();
            // The length format is resolved from Width; BoundaryTable resolves the same format
            // from the same setting, so the perimeter here and the distances in the boundary table
            // are printed alike.
            string lengthFormat = DrawingSettings.ResolveLabel(settings.Width);

            body.Add(TitleBlock(Strings.ReportTitle(), OrDefault(settings.Format, Strings.TechnicalSheetSubtitle())));
            body.Add(Heading(Strings.GeneralDataHeading()));
            List<(string, string)> general = new List<(string, string)>
            {
                (Strings.PrefixLabel(), OrDefault(settings.Prefix, Strings.PrefixDefault())),
                (Strings.CaptionLabel(), OrDefault(settings.Caption, Strings.CaptionDefault())),
                (Strings.TagLabel(), OrDefault(settings.Tag, Strings.TagDefault())),
                (Strings.TemplateLabel(), OrDefault(settings.Template, Strings.TemplatePlaceholder())),
                (Strings.AreaLabel(), string.Format(Strings.AreaFormat(), area, area / 10000d)),
                (Strings.PerimeterLabel(), string.Concat(perimeter.ToString(lengthFormat, CultureInfo.InvariantCulture), Strings.MetersSuffix())),
                (Strings.CentroidLabel(), string.Format(Strings.CentroidFormat(), centroid.X, centroid.Y))
            };
            // Description and Label rows are added only when they hold non-blank text, so the
            // table length varies between seven and nine rows.
            if (!string.IsNullOrWhiteSpace(settings.Description))
            {
                general.Add((Strings.DescriptionLabel(), settings.Description));
            }
            if (!string.IsNullOrWhiteSpace(settings.Label))
            {
                general.Add((Strings.LabelFieldLabel(), settings.Label));
            }
            body.Add(KeyValueTable(general));

            body.Add(Heading(Strings.LocationHeading()));
            body.Add(KeyValueTable(new List<(string, string)>
            {
                (Strings.SourceLabel(), OrDefault(settings.Source, Strings.NotSpecified())),
                (Strings.AliasLabel(), OrDefault(settings.Alias, Strings.NotSpecified())),
                (Strings.KeyLabel(), OrDefault(settings.Key, Strings.NotSpecified())),
                (Strings.CategoryLabel(), OrDefault(settings.Category, Strings.Dash())),
                (Strings.SystemLabel(), Strings.SystemValue()),
                (Strings.ProjectionLabel(), string.Concat(Strings.ProjectionPrefix(), zone, Strings.ProjectionMiddle(), zone, Strings.ClosingSuffix())),
                (Strings.UnitsLabel(), Strings.UnitsValue())
            }));

            // The footer section exists only when Footer has text. Enabled picks a hectare-first
            // area text, otherwise square metres only; the column widths 4000 + 5400 add up to
            // 9400, the same total width as the key-value tables.
            if (!string.IsNullOrWhiteSpace(settings.Footer))
            {
                body.Add(Heading(Strings.FooterHeading()));
                string areaText = settings.Enabled
                    ? string.Format(Strings.AreaHectaresFormat(), area / 10000d, area)
                    : string.Format(Strings.SquareMetersTextFormat(), area);
                body.Add(DataTable(
                    new[] { Strings.FooterHeaderLeft(), Strings.FooterHeaderRight() },
                    new[] { 4000, 5400 },
                    new List<string[]>
                    {
                        new[] { Strings.DescriptionItemLabel(), OrDefault(settings.Description, Strings.NotApplicable()) },
                        new[] { Strings.FooterItemLabel(), settings.Footer },
                        new[] { Strings.AreaItemLabel(), areaText }
                    }));
            }

            body.Add(Heading(Strings.BoundaryHeading()));
            body.Add(BoundaryTable(settings, vertices, area, perimeter));
            body.Add(Heading(Strings.NeighborsHeading()));
            body.Add(NeighborsTable(settings));
            body.Add(Heading(Strings.DatumHeading()));
            // The datum paragraph repeats the zone that the projection row shows.
            body.Add(BodyParagraph(string.Concat(Strings.DatumPrefix(), zone, Strings.DatumSuffix())));
            body.Add(Heading(Strings.LegalHeading()));
            body.Add(BodyParagraph(string.Concat(
                Strings.LegalIntro(), OrDefault(settings.Key, Strings.KeyDefault()),
                Strings.LegalAfterKey(), OrDefault(settings.Alias, Strings.AliasDefault()),
                Strings.LegalAfterAlias(), OrDefault(settings.Category, Strings.CategoryDefault()),
                Strings.LegalAfterCategory(), OrDefault(settings.Template, Strings.TemplatePlaceholder()),
                Strings.LegalClosing())));
            body.Add(Heading(Strings.ObservationsHeading()));
            body.Add(BodyParagraph(Strings.ObservationsText()));
            // The place is Alias (or its default) followed by today's date; false selects the
            // single owner cell rather than the two-column signature.
            AddSignature(body, settings, string.Concat(OrDefault(settings.Alias, Strings.NotSpecified()), Strings.CommaSeparator(), date, Strings.Period()), false);
        }

        /// <summary>
        /// Lays out the certificate: upper-cased tag, information table, quoted template, body
        /// text, datum, boundary, neighbours, area summary, notes and legal text, then a two-column
        /// signature. The template value is resolved once and reused in four places so they always
        /// match.
        /// </summary>
        private static void BuildCertificate(List<XElement> body, PageSettings settings, List<Point2d> vertices, Point3d centroid, double area, double perimeter)
        {
            string zone = ResolveZone(settings.Mode);
            // FormatToday title-cases the date, unlike the upper-cased date in the technical
            // sheet.
            string date = FormatToday(Strings.DateFormat());
            string template = OrDefault(settings.Template, Strings.TemplateFallback());

            body.Add(TitleBlock(Strings.ReportTitle(), OrDefault(settings.Format, Strings.CertificateSubtitle())));
            body.Add(Heading(Strings.CertificateTagHeading()));
            body.Add(HighlightParagraph(OrDefault(settings.Tag, Strings.TagDefault()).ToUpperInvariant()));
            body.Add(Heading(Strings.CertificateInfoHeading()));
            // Category fills two rows with different labels. The unit row joins Unit and Code
            // directly, so a null value simply adds nothing to the concatenation.
            body.Add(KeyValueTable(new List<(string, string)>
            {
                (Strings.CertLabelLabel(), OrDefault(settings.Label, Strings.NotApplicable())),
                (Strings.CertCategoryLabel(), OrDefault(settings.Category, Strings.Dash())),
                (Strings.CertCategoryLabelAlt(), OrDefault(settings.Category, Strings.Dash())),
                (Strings.CertKeyLabel(), OrDefault(settings.Key, Strings.NotSpecified())),
                (Strings.CertAliasLabel(), OrDefault(settings.Alias, Strings.NotSpecified())),
                (Strings.CertSourceLabel(), OrDefault(settings.Source, Strings.NotSpecified())),
                (Strings.CertUnitLabel(), settings.Unit + Strings.UnitCodeSeparator() + settings.Code)
            }));
            body.Add(Heading(Strings.CertTemplateHeading()));
            body.Add(HighlightParagraph(Strings.Quote() + template + Strings.Quote()));
            body.Add(Heading(Strings.CertBodyHeading()));

            // Two sentence forms. With no description, Unit, Caption and Prefix are concatenated
            // raw, so null values add nothing. With a description, the label and footer clauses
            // are added only when those fields are not blank, and Caption always ends the
            // sentence.
            string text = string.IsNullOrWhiteSpace(settings.Description)
                ? Strings.CertNoDescStart() + template + Strings.CertNoDescUnit() + settings.Unit + Strings.CertNoDescCaption() + settings.Caption + Strings.CertNoDescPrefix() + settings.Prefix + Strings.CertNoDescEnd()
                : Strings.CertDescStart() + template + Strings.CertDescText() + settings.Description
                    + (string.IsNullOrWhiteSpace(settings.Label) ? Strings.Empty() : Strings.CertDescLabel() + settings.Label)
                    + (string.IsNullOrWhiteSpace(settings.Footer) ? Strings.Empty() : Strings.CertDescFooter() + settings.Footer)
                    + Strings.CertDescCaption() + settings.Caption + Strings.Period();
            body.Add(BodyParagraph(text));

            body.Add(Heading(Strings.CertDatumHeading()));
            body.Add(BodyParagraph(Strings.CertDatumPrefix() + zone + Strings.CertDatumSuffix()));
            // The heading text carries the zone, matching the datum paragraph just above it.
            body.Add(Heading(Strings.CertBoundaryPrefix() + zone + Strings.CertBoundarySuffix()));
            body.Add(BoundaryTable(settings, vertices, area, perimeter));
            body.Add(Heading(Strings.CertNeighborsHeading()));
            body.Add(NeighborsTable(settings));
            body.Add(Heading(Strings.CertSummaryHeading()));
            // Area appears both as hectares (area / 10000) and as square metres; the centroid uses
            // the shared coordinate format.
            body.Add(KeyValueTable(new List<(string, string)>
            {
                (Strings.UnitsRowLabel(), Strings.UnitsValue()),
                (Strings.HectaresLabel(), string.Format(Strings.HectaresFormat(), area / 10000d)),
                (Strings.SquareMetersLabel(), string.Format(Strings.SquareMetersTextFormat(), area)),
                (Strings.PerimeterRowLabel(), string.Format(Strings.PerimeterFormat(), perimeter)),
                (Strings.CentroidRowLabel(), string.Format(Strings.CoordinateFormat(), centroid.X, centroid.Y))
            }));
            body.Add(Heading(Strings.CertNotesHeading()));
            body.Add(BodyParagraph(Strings.CertNotesText()));
            body.Add(Heading(Strings.CertLegalHeading()));
            body.Add(BodyParagraph(
                Strings.CertLegalIntro() + OrDefault(settings.Category, Strings.CategoryDefault())
                + Strings.CertLegalAfterCategory() + template
                + Strings.CertLegalAfterTemplate() + OrDefault(settings.Alias, Strings.AliasFallback())
                + Strings.CertLegalAfterAlias() + OrDefault(settings.Key, Strings.KeyDefault())
                + Strings.CertLegalClosing()));
            // Passing true produces the two-column signature table, with the tag on the left and
            // the owner on the right.
            AddSignature(body, settings, OrDefault(settings.Alias, Strings.AliasFallback()) + Strings.CommaSeparator() + date + Strings.Period(), true);
        }

        /// <summary>
        /// Lays out the standard report, which is also the fallback for unrecognised kinds: general
        /// and location tables, an area section whose shape depends on Dirty, neighbours, the
        /// boundary table headed by the raw Mode text, a legal paragraph and a two-column
        /// signature.
        /// </summary>
        private static void BuildStandardReport(List<XElement> body, PageSettings settings, List<Point2d> vertices, Point3d centroid, double area, double perimeter)
        {
            string date = FormatToday(Strings.DateFormat());

            body.Add(TitleBlock(Strings.ReportTitle(), OrDefault(settings.Format, Strings.StandardSubtitle())));
            body.Add(Heading(Strings.StandardGeneralHeading()));
            // The template row appends Label after a space and trims the result, so a blank Label
            // leaves no trailing space behind the template name.
            List<(string, string)> general = new List<(string, string)>
            {
                (Strings.StandardPrefixLabel(), OrDefault(settings.Prefix, Strings.StandardPrefixDefault())),
                (Strings.CaptionRowLabel(), OrDefault(settings.Caption, Strings.CaptionDefaultAlt())),
                (Strings.SuffixRowLabel(), OrDefault(settings.Suffix, Strings.SuffixDefault())),
                (Strings.TagRowLabel(), OrDefault(settings.Tag, Strings.TagDefault())),
                (Strings.TemplateRowLabel(), (OrDefault(settings.Template, Strings.StandardTemplateDefault()) + Strings.Space() + settings.Label).Trim()),
                (Strings.TitleRowLabel(), OrDefault(settings.Title, Strings.TitleDefault()))
            };
            if (!string.IsNullOrWhiteSpace(settings.Description))
            {
                general.Add((Strings.DescriptionItemLabel(), settings.Description));
            }
            body.Add(KeyValueTable(general));

            body.Add(Heading(Strings.StandardLocationHeading()));
            body.Add(KeyValueTable(new List<(string, string)>
            {
                (Strings.CategoryRowLabel(), OrDefault(settings.Category, Strings.Dash())),
                (Strings.KeyLabel(), OrDefault(settings.Key, Strings.NotSpecified())),
                (Strings.AliasLabel(), OrDefault(settings.Alias, Strings.NotSpecified())),
                (Strings.SourceRowLabel(), OrDefault(settings.Source, Strings.NotSpecified())),
                (Strings.ModeRowLabel(), settings.Mode),
                (Strings.CentroidRowLabelAlt(), string.Format(Strings.CoordinateFormat(), centroid.X, centroid.Y))
            }));

            body.Add(Heading(Strings.AreaHeading()));
            // When Dirty is set, the area section becomes a six-row table: total area, perimeter,
            // the two areas parsed from Prompt and Message, their sum, and a percentage of the
            // total. Prompt and Message pass 0 as the ParseDouble fallback and Hint passes 30.
            // With area 1000 and a percent of 30, the last row shows 1000 × 30 / 100 = 300.
            if (settings.Dirty)
            {
                double promptArea = LotTools.ParseDouble(settings.Prompt, 0d);
                double messageArea = LotTools.ParseDouble(settings.Message, 0d);
                double sum = promptArea + messageArea;
                double percent = LotTools.ParseDouble(settings.Hint, 30d);
                double percentArea = area * percent / 100d;
                string number = Strings.DecimalFormat();
                body.Add(DataTable(
                    new[] { Strings.AreaColumnConcept(), Strings.AreaColumnValue(), Strings.AreaColumnUnit() },
                    new[] { 5200, 2600, 1600 },
                    new List<string[]>
                    {
                        new[] { Strings.TotalAreaLabel(), area.ToString(number, CultureInfo.InvariantCulture), Strings.SquareMetersUnit() },
                        new[] { Strings.PerimeterRowLabel(), perimeter.ToString(number, CultureInfo.InvariantCulture), Strings.MetersUnit() },
                        new[] { Strings.PromptAreaLabel(), promptArea.ToString(number, CultureInfo.InvariantCulture), Strings.SquareMetersUnit() },
                        new[] { Strings.MessageAreaLabel(), messageArea.ToString(number, CultureInfo.InvariantCulture), Strings.SquareMetersUnit() },
                        new[] { Strings.SumLabel(), sum.ToString(number, CultureInfo.InvariantCulture), Strings.SquareMetersUnit() },
                        new[] { string.Format(Strings.PercentLabelFormat(), percent), percentArea.ToString(number, CultureInfo.InvariantCulture), Strings.SquareMetersUnit() }
                    }));
            }
            else
            {
                // Without Dirty only area and perimeter are listed, in the same key-value layout
                // as the other sections.
                body.Add(KeyValueTable(new List<(string, string)>
                {
                    (Strings.AreaRowLabel(), string.Format(Strings.SquareMetersTextFormat(), area)),
                    (Strings.PerimeterRowLabel(), string.Format(Strings.PerimeterFormat(), perimeter))
                }));
            }

            body.Add(Heading(Strings.StandardNeighborsHeading()));
            body.Add(NeighborsTable(settings));
            // The heading appends Mode unchanged, with no OrDefault fallback, so a blank Mode
            // leaves just the prefix text.
            body.Add(Heading(Strings.StandardBoundaryPrefix() + settings.Mode));
            body.Add(BoundaryTable(settings, vertices, area, perimeter));
            body.Add(Heading(Strings.StandardLegalHeading()));
            body.Add(BodyParagraph(
                Strings.StandardLegalIntro() + OrDefault(settings.Category, Strings.StandardCategoryDefault())
                + Strings.StandardLegalAfterCategory() + OrDefault(settings.Key, Strings.KeyDefault())
                + Strings.LegalAfterKey() + OrDefault(settings.Alias, Strings.AliasDefault())
                + Strings.StandardLegalAfterAlias() + OrDefault(settings.Source, Strings.SourceDefault())
                + Strings.StandardLegalClosing()));
            AddSignature(body, settings, OrDefault(settings.Alias, Strings.AliasFallback()) + Strings.CommaSeparator() + date + Strings.Period(), true);
        }

        /// <summary>
        /// Lays out the survey report: general data including the joined address, an area table
        /// with both units plus mode and centroid, neighbours, the boundary table headed by Mode,
        /// notes and a two-column signature.
        /// </summary>
        private static void BuildSurveyReport(List<XElement> body, PageSettings settings, List<Point2d> vertices, Point3d centroid, double area, double perimeter)
        {
            string date = FormatToday(Strings.DateFormat());

            body.Add(TitleBlock(Strings.SurveyTitle(), OrDefault(settings.Format, Strings.SurveySubtitle())));
            body.Add(Heading(Strings.SurveyGeneralHeading()));
            body.Add(KeyValueTable(new List<(string, string)>
            {
                (Strings.SurveyTemplateLabel(), OrDefault(settings.Template, Strings.SurveyTemplateDefault())),
                (Strings.SurveyTagLabel(), OrDefault(settings.Tag, Strings.TagDefault())),
                (Strings.CaptionRowLabel(), OrDefault(settings.Caption, Strings.SurveyCaptionDefault())),
                (Strings.SuffixRowLabel(), OrDefault(settings.Suffix, Strings.SurveySuffixDefault())),
                (Strings.TitleRowLabel(), OrDefault(settings.Title, Strings.TitleDefault())),
                (Strings.AddressLabel(), JoinAddress(settings))
            }));
            body.Add(Heading(Strings.SurveyAreaHeading()));
            body.Add(KeyValueTable(new List<(string, string)>
            {
                (Strings.SurveyAreaLabel(), string.Format(Strings.AreaBothFormat(), area, area / 10000d)),
                (Strings.SurveyPerimeterLabel(), string.Format(Strings.PerimeterFormat(), perimeter)),
                (Strings.SurveyModeLabel(), settings.Mode),
                (Strings.SurveyCentroidLabel(), string.Format(Strings.CoordinateFormat(), centroid.X, centroid.Y))
            }));
            body.Add(Heading(Strings.SurveyNeighborsHeading()));
            body.Add(NeighborsTable(settings));
            body.Add(Heading(Strings.SurveyBoundaryPrefix() + settings.Mode));
            body.Add(BoundaryTable(settings, vertices, area, perimeter));
            body.Add(Heading(Strings.SurveyNotesHeading()));
            body.Add(BodyParagraph(Strings.SurveyNotesText()));
            AddSignature(body, settings, OrDefault(settings.Alias, Strings.AliasFallback()) + Strings.CommaSeparator() + date + Strings.Period(), true);
        }

        /// <summary>
        /// Lays out the descriptive memory, the report chosen whenever Prefix carries the memory
        /// key. A single general table also holds address, offset, spacing, area, perimeter and
        /// centroid; it is followed by the boundary and neighbour tables and a two-column
        /// signature.
        /// </summary>
        private static void BuildDescriptiveMemory(List<XElement> body, PageSettings settings, List<Point2d> vertices, Point3d centroid, double area, double perimeter)
        {
            string date = FormatToday(Strings.DateFormat());

            body.Add(TitleBlock(Strings.MemoryTitle(), OrDefault(settings.Format, Strings.MemorySubtitle())));
            body.Add(Heading(Strings.MemoryGeneralHeading()));
            body.Add(KeyValueTable(new List<(string, string)>
            {
                (Strings.MemoryTemplateLabel(), OrDefault(settings.Template, Strings.TemplateFallback())),
                (Strings.MemoryTagLabel(), OrDefault(settings.Tag, Strings.TagDefault())),
                (Strings.DescriptionItemLabel(), OrDefault(settings.Description, Strings.NotApplicable())),
                (Strings.MemoryLabelLabel(), OrDefault(settings.Label, Strings.NotApplicable())),
                (Strings.AddressLabel(), JoinAddress(settings)),
                (Strings.OffsetRowLabel(), string.Format(Strings.OffsetFormat(), settings.Offset)),
                (Strings.SpacingRowLabel(), string.Format(Strings.OffsetFormat(), settings.Spacing)),
                (Strings.MemoryAreaLabel(), string.Format(Strings.AreaBothFormat(), area, area / 10000d)),
                (Strings.MemoryPerimeterLabel(), string.Format(Strings.PerimeterFormat(), perimeter)),
                (Strings.CentroidRowLabelAlt(), string.Format(Strings.CoordinateFormat(), centroid.X, centroid.Y))
            }));
            body.Add(Heading(Strings.MemoryBoundaryPrefix() + settings.Mode));
            body.Add(BoundaryTable(settings, vertices, area, perimeter));
            body.Add(Heading(Strings.MemoryNeighborsHeading()));
            body.Add(NeighborsTable(settings));
            AddSignature(body, settings, OrDefault(settings.Alias, Strings.AliasFallback()) + Strings.CommaSeparator() + date + Strings.Period(), true);
        }

        /// <summary>
        /// Joins Category, Key, Alias and Source with the separator and trims only spaces and
        /// commas, and only at both ends. Blank fields at either end therefore leave no stray
        /// separator, while a blank field in the middle still leaves two separators next to each
        /// other.
        /// </summary>
        private static string JoinAddress(PageSettings settings)
        {
            string separator = Strings.CommaSeparator();
            return (settings.Category + separator + settings.Key + separator + settings.Alias + separator + settings.Source).Trim(' ', ',');
        }

        /// <summary>
        /// Formats today in the configured culture, then TextInfo.ToTitleCase capitalises the first
        /// letter of each word; words already written entirely in capitals are left as they are by
        /// that method.
        /// </summary>
        private static string FormatToday(string format)
        {
            CultureInfo culture = new CultureInfo(Strings.CultureName());
            return CultureInfo.GetCultureInfo(Strings.CultureName()).TextInfo.ToTitleCase(DateTime.Today.ToString(format, culture));
        }

        /// <summary>
        /// Writes a new package at path, replacing any existing file. The section properties,
        /// header, footer and styles are built here from settings and the product code, while the
        /// body comes from content as given. Relationship, content-type and package-level parts are
        /// written from fixed strings.
        /// </summary>
        private static void WriteDocx(string path, string code, PageSettings settings, List<XElement> content)
        {
            // Only a non-blank directory is created, so a bare file name is written into the
            // current directory without a directory call.
            string folder = Path.GetDirectoryName(path);
            if (!string.IsNullOrWhiteSpace(folder))
            {
                Directory.CreateDirectory(folder);
            }

            // The section element sets page size and margins and links the header and footer
            // through relationship ids, so it must stay consistent with the fixed document
            // relationships XML.
            XElement section = WordElement(Strings.SectionPropertiesElement(),
                WordElement(Strings.HeaderReferenceElement(),
                    WordAttribute(Strings.TypeAttribute(), Strings.DefaultValue()),
                    new XAttribute(RelationshipsNs + Strings.IdAttribute(), Strings.HeaderRelationId())),
                WordElement(Strings.FooterReferenceElement(),
                    WordAttribute(Strings.TypeAttribute(), Strings.DefaultValue()),
                    new XAttribute(RelationshipsNs + Strings.IdAttribute(), Strings.FooterRelationId())),
                WordElement(Strings.PageSizeElement(),
                    WordAttribute(Strings.WidthAttribute(), Strings.PageWidthValue()),
                    WordAttribute(Strings.HeightAttribute(), Strings.PageHeightValue())),
                WordElement(Strings.PageMarginElement(),
                    WordAttribute(Strings.Top(), Strings.MarginValue()),
                    WordAttribute(Strings.Right(), Strings.MarginValue()),
                    WordAttribute(Strings.Bottom(), Strings.MarginValue()),
                    WordAttribute(Strings.Left(), Strings.LeftMarginValue()),
                    WordAttribute(Strings.HeaderAttribute(), Strings.HeaderFooterMarginValue()),
                    WordAttribute(Strings.FooterAttribute(), Strings.HeaderFooterMarginValue()),
                    WordAttribute(Strings.GutterAttribute(), Strings.Zero())));

            // The section properties are added after all content because WordprocessingML expects
            // them as the last child of the body.
            XElement body = WordElement(Strings.BodyElement(), content);
            body.Add(section);

            // The namespace declarations on the root element make LINQ to XML write these prefixes
            // rather than generate its own when the tree is saved.
            XDocument document = new XDocument(
                NewDeclaration(),
                WordElement(Strings.DocumentElement(),
                    new XAttribute(XNamespace.Xmlns + Strings.WidthAttribute(), WordNs),
                    new XAttribute(XNamespace.Xmlns + Strings.RunElement(), RelationshipsNs),
                    body));

            // The header shows the product code and the upper-cased template name;
            // ExportPolylineGroup passes its fixed group code here instead of a product code.
            string headerText = Strings.HeaderTextPrefix() + code + Strings.HeaderTextSeparator() + OrDefault(settings.Template, Strings.TemplatePlaceholder()).ToUpperInvariant();
            XDocument header = new XDocument(
                NewDeclaration(),
                WordElement(Strings.HeaderElement(),
                    new XAttribute(XNamespace.Xmlns + Strings.WidthAttribute(), WordNs),
                    WordElement(Strings.ParagraphElement(),
                        WordElement(Strings.ParagraphPropertiesElement(),
                            WordElement(Strings.JustificationElement(), WordAttribute(Strings.ValAttribute(), Strings.Right())),
                            WordElement(Strings.ParagraphBorderElement(),
                                WordElement(Strings.Bottom(),
                                    WordAttribute(Strings.ValAttribute(), Strings.SingleBorder()),
                                    WordAttribute(Strings.SizeElement(), Strings.ThinBorderSize()),
                                    WordAttribute(Strings.SpaceAttribute(), Strings.BorderSpaceValue()),
                                    WordAttribute(Strings.ColorElement(), Strings.SecondaryAccentColor())))),
                        Run(headerText, 16, false, Strings.HeaderTextColor()))));

            // The footer places the Mode text, then a page-number field, a separator run and a
            // page-count field; the Run followed by an enumerable works because LINQ to XML
            // flattens nested sequences passed as content.
            XDocument footer = new XDocument(
                NewDeclaration(),
                WordElement(Strings.FooterElement(),
                    new XAttribute(XNamespace.Xmlns + Strings.WidthAttribute(), WordNs),
                    WordElement(Strings.ParagraphElement(),
                        WordElement(Strings.ParagraphPropertiesElement(),
                            WordElement(Strings.JustificationElement(), WordAttribute(Strings.ValAttribute(), Strings.Right())),
                            WordElement(Strings.ParagraphBorderElement(),
                                WordElement(Strings.Top(),
                                    WordAttribute(Strings.ValAttribute(), Strings.SingleBorder()),
                                    WordAttribute(Strings.SizeElement(), Strings.ThinBorderSize()),
                                    WordAttribute(Strings.SpaceAttribute(), Strings.BorderSpaceValue()),
                                    WordAttribute(Strings.ColorElement(), Strings.LightBorderColor())))),
                        Run(Strings.FooterTextPrefix() + settings.Mode + Strings.FooterTextSuffix(), 16, false, Strings.MutedTextColor()),
                        PageNumberRuns(Strings.PageField()),
                        Run(Strings.PageSeparatorText(), 16, false, Strings.MutedTextColor()),
                        PageNumberRuns(Strings.PageCountField()))));

            // The styles part only sets document defaults (font, size and colour); every run
            // written by Run repeats these properties explicitly as well.
            XDocument styles = new XDocument(
                NewDeclaration(),
                WordElement(Strings.StylesElement(),
                    new XAttribute(XNamespace.Xmlns + Strings.WidthAttribute(), WordNs),
                    WordElement(Strings.DocDefaultsElement(),
                        WordElement(Strings.RunDefaultsElement(),
                            WordElement(Strings.RunPropertiesElement(),
                                WordElement(Strings.FontsElement(),
                                    WordAttribute(Strings.AsciiAttribute(), Strings.FontName()),
                                    WordAttribute(Strings.HighAnsiAttribute(), Strings.FontName()),
                                    WordAttribute(Strings.ComplexScriptAttribute(), Strings.FontName())),
                                WordElement(Strings.SizeElement(), WordAttribute(Strings.ValAttribute(), Strings.DefaultFontSize())),
                                WordElement(Strings.ColorElement(), WordAttribute(Strings.ValAttribute(), Strings.TextColor())))))));

            // Disposing the archive before the stream writes the zip central directory. The fixed
            // parts go first, followed by styles, header, footer and the main document.
            using (FileStream stream = new FileStream(path, FileMode.Create, FileAccess.Write, FileShare.None))
            using (ZipArchive archive = new ZipArchive(stream, ZipArchiveMode.Create))
            {
                WriteEntry(archive, Strings.ContentTypesPart(), Strings.ContentTypesXml());
                WriteEntry(archive, Strings.PackageRelationshipsPart(), Strings.PackageRelationshipsXml());
                WriteEntry(archive, Strings.DocumentRelationshipsPart(), Strings.DocumentRelationshipsXml());
                WriteEntry(archive, Strings.StylesPart(), styles);
                WriteEntry(archive, Strings.HeaderPart(), header);
                WriteEntry(archive, Strings.FooterPart(), footer);
                WriteEntry(archive, Strings.DocumentPart(), document);
            }
        }

        /// <summary>
        /// Each XML part gets the same declaration built from the resource strings.
        /// </summary>
        private static XDeclaration NewDeclaration()
        {
            return new XDeclaration(Strings.XmlVersion(), Strings.XmlEncoding(), Strings.XmlStandalone());
        }

        /// <summary>
        /// UTF8Encoding(false) writes no byte-order mark. Disposing the writer closes the entry
        /// stream, which a Create-mode archive requires before the next entry can be created.
        /// </summary>
        private static void WriteEntry(ZipArchive archive, string name, string content)
        {
            using (StreamWriter writer = new StreamWriter(archive.CreateEntry(name, CompressionLevel.Optimal).Open(), new UTF8Encoding(false)))
            {
                writer.Write(content);
            }
        }

        /// <summary>
        /// DisableFormatting keeps the serializer from adding indentation whitespace between
        /// elements.
        /// </summary>
        private static void WriteEntry(ZipArchive archive, string name, XDocument content)
        {
            using (StreamWriter writer = new StreamWriter(archive.CreateEntry(name, CompressionLevel.Optimal).Open(), new UTF8Encoding(false)))
            {
                content.Save(writer, SaveOptions.DisableFormatting);
            }
        }

        /// <summary>
        /// Every element built for the report passes through here, so every one lands in WordNs;
        /// content may be elements, attributes, strings or sequences of them, and LINQ to XML skips
        /// null items.
        /// </summary>
        private static XElement WordElement(string name, params object[] content)
        {
            return new XElement(WordNs + name, content);
        }

        /// <summary>
        /// Creates a namespaced attribute; it also supplies the attributes of border side elements.
        /// </summary>
        private static XAttribute WordAttribute(string name, string value)
        {
            return new XAttribute(WordNs + name, value);
        }

        /// <summary>
        /// Builds paragraph properties from an alignment value plus a set of attributes gathered
        /// into a single spacing element, which BodyParagraph, Cell, SignatureCell and the
        /// signature paragraphs all pass in.
        /// </summary>
        private static XElement ParagraphProperties(string alignment, params object[] spacing)
        {
            return WordElement(Strings.ParagraphPropertiesElement(),
                WordElement(Strings.JustificationElement(), WordAttribute(Strings.ValAttribute(), alignment)),
                WordElement(Strings.SpacingElement(), spacing));
        }

        /// <summary>
        /// The title block is a one-row, one-cell table of full width with coloured top and bottom
        /// borders and no side borders. It holds the title (size 30, bold) above the subtitle (size
        /// 21, bold), both centred.
        /// </summary>
        private static XElement TitleBlock(string title, string subtitle)
        {
            return WordElement(Strings.TableElement(),
                WordElement(Strings.TablePropertiesElement(),
                    WordElement(Strings.TableWidthElement(),
                        WordAttribute(Strings.WidthAttribute(), Strings.FullTableWidth()),
                        WordAttribute(Strings.TypeAttribute(), Strings.DxaType())),
                    WordElement(Strings.JustificationElement(), WordAttribute(Strings.ValAttribute(), Strings.Center())),
                    WordElement(Strings.TableBordersElement(),
                        WordElement(Strings.Top(),
                            WordAttribute(Strings.ValAttribute(), Strings.SingleBorder()),
                            WordAttribute(Strings.SizeElement(), Strings.ThickBorderSize()),
                            WordAttribute(Strings.ColorElement(), Strings.AccentColor())),
                        WordElement(Strings.Bottom(),
                            WordAttribute(Strings.ValAttribute(), Strings.SingleBorder()),
                            WordAttribute(Strings.SizeElement(), Strings.ZoneCodeA()),
                            WordAttribute(Strings.ColorElement(), Strings.SecondaryBorderColor())),
                        WordElement(Strings.Left(), WordAttribute(Strings.ValAttribute(), Strings.NoBorder())),
                        WordElement(Strings.Right(), WordAttribute(Strings.ValAttribute(), Strings.NoBorder())))),
                WordElement(Strings.TableRowElement(),
                    WordElement(Strings.TableCellElement(),
                        WordElement(Strings.CellPropertiesElement(),
                            WordElement(Strings.CellWidthElement(),
                                WordAttribute(Strings.WidthAttribute(), Strings.FullTableWidth()),
                                WordAttribute(Strings.TypeAttribute(), Strings.DxaType())),
                            WordElement(Strings.ShadingElement(),
                                WordAttribute(Strings.ValAttribute(), Strings.ClearShading()),
                                WordAttribute(Strings.ColorElement(), Strings.Auto()),
                                WordAttribute(Strings.FillAttribute(), Strings.HeaderFill())),
                            WordElement(Strings.CellMarginElement(),
                                CellMargin(Strings.Top(), Strings.HeaderCellMargin()),
                                CellMargin(Strings.Bottom(), Strings.HeaderCellMargin()),
                                CellMargin(Strings.Left(), Strings.HeaderCellMargin()),
                                CellMargin(Strings.Right(), Strings.HeaderCellMargin()))),
                        WordElement(Strings.ParagraphElement(),
                            ParagraphProperties(Strings.Center(), WordAttribute(Strings.AfterAttribute(), Strings.TitleSpacingAfter())),
                            Run(title, 30, true, Strings.AccentColor())),
                        WordElement(Strings.ParagraphElement(),
                            ParagraphProperties(Strings.Center(), WordAttribute(Strings.AfterAttribute(), Strings.Zero())),
                            Run(subtitle, 21, true, Strings.SecondaryAccentColor())))));
        }

        /// <summary>
        /// The side string is the element name itself, so the same helper produces all four margin
        /// elements of a cell.
        /// </summary>
        private static XElement CellMargin(string side, string width)
        {
            return WordElement(side,
                WordAttribute(Strings.WidthAttribute(), width),
                WordAttribute(Strings.TypeAttribute(), Strings.DxaType()));
        }

        /// <summary>
        /// A heading is an ordinary paragraph rather than a named style: spacing before and after,
        /// an extra empty property element, a bottom border and a bold run of size 22 in the accent
        /// colour.
        /// </summary>
        private static XElement Heading(string text)
        {
            return WordElement(Strings.ParagraphElement(),
                WordElement(Strings.ParagraphPropertiesElement(),
                    WordElement(Strings.SpacingElement(),
                        WordAttribute(Strings.BeforeAttribute(), Strings.HeadingSpacingBefore()),
                        WordAttribute(Strings.AfterAttribute(), Strings.HeadingSpacingAfter())),
                    WordElement(Strings.KeepNextElement()),
                    WordElement(Strings.ParagraphBorderElement(),
                        WordElement(Strings.Bottom(),
                            WordAttribute(Strings.ValAttribute(), Strings.SingleBorder()),
                            WordAttribute(Strings.SizeElement(), Strings.MediumBorderSize()),
                            WordAttribute(Strings.SpaceAttribute(), Strings.BorderSpaceValue()),
                            WordAttribute(Strings.ColorElement(), Strings.LightBorderColor())))),
                Run(text, 22, true, Strings.AccentColor()));
        }

        /// <summary>
        /// Body text is justified, with auto line spacing and a size-20 run, so long legal and note
        /// paragraphs wrap evenly.
        /// </summary>
        private static XElement BodyParagraph(string text)
        {
            return WordElement(Strings.ParagraphElement(),
                ParagraphProperties(Strings.Justify(),
                    WordAttribute(Strings.BeforeAttribute(), Strings.SmallSpacing()),
                    WordAttribute(Strings.AfterAttribute(), Strings.StandardSpacing()),
                    WordAttribute(Strings.LineAttribute(), Strings.LineSpacingValue()),
                    WordAttribute(Strings.LineRuleAttribute(), Strings.Auto())),
                Run(text, 20, false, Strings.TextColor()));
        }

        /// <summary>
        /// A highlighted paragraph is a bold size-21 run in the highlight colour; it also carries
        /// the two table placeholders in the sample report.
        /// </summary>
        private static XElement HighlightParagraph(string text)
        {
            return WordElement(Strings.ParagraphElement(),
                WordElement(Strings.ParagraphPropertiesElement(),
                    WordElement(Strings.SpacingElement(),
                        WordAttribute(Strings.BeforeAttribute(), Strings.SmallSpacing()),
                        WordAttribute(Strings.AfterAttribute(), Strings.HeadingSpacingAfter()))),
                Run(text, 21, true, Strings.HighlightColor()));
        }

        /// <summary>
        /// Each row puts a bold label on the fixed label fill and a value whose fill alternates:
        /// odd indexes (second, fourth…) get the alternate fill and even ones white. The widths
        /// 3400 + 6000 add up to the 9400 total used by most tables.
        /// </summary>
        private static XElement KeyValueTable(List<(string Label, string Value)> rows)
        {
            List<XElement> tableRows = new List<XElement>();
            for (int index = 0; index < rows.Count; index++)
            {
                string fill = index % 2 == 1 ? Strings.AlternateRowFill() : Strings.White();
                tableRows.Add(WordElement(Strings.TableRowElement(),
                    Cell(rows[index].Label, 3400, true, Strings.AccentColor(), Strings.LabelCellFill(), Strings.Left(), 19),
                    Cell(rows[index].Value, 6000, false, Strings.TextColor(), fill, Strings.Left(), 19)));
            }
            return Table(tableRows, new[] { 3400, 6000 });
        }

        /// <summary>
        /// The first row is the header, marked as a table header row, in bold white text on the
        /// accent fill. Data rows are striped on odd indexes, with the first column left-aligned
        /// and the rest centred. Widths are read by column index, so headers and every row may not
        /// be longer than widths.
        /// </summary>
        private static XElement DataTable(string[] headers, int[] widths, List<string[]> rows)
        {
            List<XElement> tableRows = new List<XElement>
            {
                WordElement(Strings.TableRowElement(),
                    WordElement(Strings.RowPropertiesElement(), WordElement(Strings.TableHeaderElement())),
                    headers.Select((header, column) => Cell(header, widths[column], true, Strings.White(), Strings.AccentColor(), Strings.Center(), 18)))
            };

            for (int index = 0; index < rows.Count; index++)
            {
                string fill = index % 2 == 1 ? Strings.StripeFill() : Strings.White();
                tableRows.Add(WordElement(Strings.TableRowElement(),
                    rows[index].Select((value, column) => Cell(value, widths[column], false, Strings.TextColor(), fill, column == 0 ? Strings.Left() : Strings.Center(), 18))));
            }
            return Table(tableRows, widths);
        }

        /// <summary>
        /// Always four rows, one per side. The side labels switch set when Theme equals the
        /// alternate theme (case-insensitive). Revision, Stamp, Creator and Notes, in that order,
        /// are the neighbours; a blank one prints the no-neighbour text and a set one is trimmed
        /// and wrapped in the prefix and a period.
        /// </summary>
        private static XElement NeighborsTable(PageSettings settings)
        {
            string[] labels = string.Equals(settings.Theme, Strings.AlternateTheme(), StringComparison.OrdinalIgnoreCase)
                ? new[] { Strings.AltSideLabel1(), Strings.AltSideLabel2(), Strings.AltSideLabel3(), Strings.AltSideLabel4() }
                : new[] { Strings.SideLabel1(), Strings.SideLabel2(), Strings.SideLabel3(), Strings.SideLabel4() };
            string[] neighbors = { settings.Revision, settings.Stamp, settings.Creator, settings.Notes };

            List<string[]> rows = new List<string[]>();
            for (int index = 0; index < 4; index++)
            {
                string text = string.IsNullOrWhiteSpace(neighbors[index])
                    ? Strings.NoNeighbor()
                    : Strings.NeighborPrefix() + neighbors[index].Trim() + Strings.Period();
                rows.Add(new[] { labels[index], text });
            }
            return DataTable(new[] { Strings.SideHeader(), Strings.NeighborHeader() }, new[] { 2300, 7100 }, rows);
        }

        /// <summary>
        /// One row per vertex, then a totals row. Each row shows the vertex name, the side to the
        /// next vertex, the straight distance between the two, the interior angle, and the vertex
        /// coordinates. Lengths use the Width format and coordinates the Height format. The widths
        /// add up to 9400.
        /// </summary>
        private static XElement BoundaryTable(PageSettings settings, List<Point2d> vertices, double area, double perimeter)
        {
            int count = vertices.Count;
            // A negative shoelace area means the vertices run clockwise in an X-east, Y-north
            // frame, and InteriorAngle uses that to measure on the inside.
            bool clockwise = SignedArea(vertices) < 0d;
            string lengthFormat = DrawingSettings.ResolveLabel(settings.Width);
            string coordinateFormat = DrawingSettings.ResolveLabel(settings.Height);
            int[] widths = { 1050, 1250, 1400, 1700, 2000, 2000 };
            string[] headers =
            {
                Strings.VertexColumn(), Strings.SideColumn(), Strings.DistanceColumn(),
                Strings.AngleColumn(), Strings.EastColumn(), Strings.NorthColumn()
            };

            List<XElement> rows = new List<XElement>
            {
                WordElement(Strings.TableRowElement(),
                    WordElement(Strings.RowPropertiesElement(), WordElement(Strings.TableHeaderElement())),
                    headers.Select((header, column) => Cell(header, widths[column], true, Strings.White(), Strings.AccentColor(), Strings.Center(), 17)))
            };

            for (int index = 0; index < count; index++)
            {
                // Adding count before the modulo keeps the index non-negative: for four vertices,
                // vertex 0 takes vertex 3 as previous and vertex 3 takes vertex 0 as next, closing
                // the ring.
                Point2d previous = vertices[(index - 1 + count) % count];
                Point2d current = vertices[index];
                Point2d next = vertices[(index + 1) % count];
                double distance = current.GetDistanceTo(next);
                double angle = InteriorAngle(previous, current, next, clockwise);
                string name = VertexName(settings.Identifier, settings.Reference, index);
                // The side label also wraps around, so the last row reads from the last vertex
                // back to the first name.
                string nextName = VertexName(settings.Identifier, settings.Reference, (index + 1) % count);
                string fill = index % 2 == 1 ? Strings.StripeFill() : Strings.White();
                string[] values =
                {
                    name,
                    name + Strings.VertexSeparator() + nextName,
                    distance.ToString(lengthFormat, CultureInfo.InvariantCulture),
                    FormatDegrees(angle),
                    current.X.ToString(coordinateFormat, CultureInfo.InvariantCulture),
                    current.Y.ToString(coordinateFormat, CultureInfo.InvariantCulture)
                };
                // Only the first column (the vertex name) is bold; all cells are centred and
                // striped on odd indexes.
                rows.Add(WordElement(Strings.TableRowElement(),
                    values.Select((value, column) => Cell(value, widths[column], column == 0, Strings.TextColor(), fill, Strings.Center(), 17))));
            }

            // The angle total is the theoretical sum of a simple polygon, (n − 2) × 180, not the
            // sum of the printed angles: five vertices give 540. Area is shown both in square
            // metres and divided by 10000 in hectares.
            string[] totals =
            {
                Strings.TotalLabel(),
                string.Format(Strings.VertexCountFormat(), count),
                perimeter.ToString(lengthFormat, CultureInfo.InvariantCulture) + Strings.PerimeterSuffix(),
                string.Format(Strings.AngleSumFormat(), (count - 2) * 180),
                string.Format(Strings.SquareMetersFormat(), area),
                string.Format(Strings.HectaresFormat(), area / 10000d)
            };
            rows.Add(WordElement(Strings.TableRowElement(),
                totals.Select((value, column) => Cell(value, widths[column], true, Strings.AccentColor(), Strings.TotalRowFill(), Strings.Center(), 17))));

            return Table(rows, widths);
        }

        /// <summary>
        /// First adds the right-aligned place-and-date paragraph, then a borderless signature
        /// table. With two columns, the table holds two 4700-wide cells (the tag or its
        /// placeholder, and the owner). Otherwise it holds a single 9400-wide owner cell. A blank
        /// Owner falls back to the default name.
        /// </summary>
        private static void AddSignature(List<XElement> body, PageSettings settings, string placeAndDate, bool twoColumns)
        {
            string owner = string.IsNullOrWhiteSpace(settings.Owner) ? Strings.OwnerDefault() : settings.Owner.Trim();

            body.Add(WordElement(Strings.ParagraphElement(),
                ParagraphProperties(Strings.Right(),
                    WordAttribute(Strings.BeforeAttribute(), Strings.SignatureSpacingBefore()),
                    WordAttribute(Strings.AfterAttribute(), Strings.SignatureSpacingAfter())),
                Run(placeAndDate, 20, false, Strings.DateColor())));

            if (twoColumns)
            {
                body.Add(WordElement(Strings.TableElement(),
                    SignatureTableProperties(true),
                    WordElement(Strings.TableRowElement(),
                        SignatureCell(OrDefault(settings.Tag, Strings.TagPlaceholder()), Strings.SignatureCaptionLeft(), 4700),
                        SignatureCell(owner, Strings.SignatureCaptionRight(), 4700))));
                return;
            }

            body.Add(WordElement(Strings.TableElement(),
                SignatureTableProperties(false),
                WordElement(Strings.TableRowElement(),
                    SignatureCell(owner, Strings.SignatureCaptionRight(), 9400))));
        }

        /// <summary>
        /// Outer borders are always switched off; the inside borders are switched off only for the
        /// two-column table, whose cells could otherwise show a dividing line.
        /// </summary>
        private static XElement SignatureTableProperties(bool withInsideBorders)
        {
            XElement borders = WordElement(Strings.TableBordersElement(),
                WordElement(Strings.Top(), WordAttribute(Strings.ValAttribute(), Strings.NoBorder())),
                WordElement(Strings.Bottom(), WordAttribute(Strings.ValAttribute(), Strings.NoBorder())),
                WordElement(Strings.Left(), WordAttribute(Strings.ValAttribute(), Strings.NoBorder())),
                WordElement(Strings.Right(), WordAttribute(Strings.ValAttribute(), Strings.NoBorder())));
            if (withInsideBorders)
            {
                borders.Add(WordElement(Strings.InsideHorizontal(), WordAttribute(Strings.ValAttribute(), Strings.NoBorder())));
                borders.Add(WordElement(Strings.InsideVertical(), WordAttribute(Strings.ValAttribute(), Strings.NoBorder())));
            }

            return WordElement(Strings.TablePropertiesElement(),
                WordElement(Strings.TableWidthElement(),
                    WordAttribute(Strings.WidthAttribute(), Strings.FullTableWidth()),
                    WordAttribute(Strings.TypeAttribute(), Strings.DxaType())),
                WordElement(Strings.JustificationElement(), WordAttribute(Strings.ValAttribute(), Strings.Center())),
                borders);
        }

        /// <summary>
        /// A signature cell stacks three centred paragraphs: the signature line text, the
        /// upper-cased name in bold accent and the caption in muted text.
        /// </summary>
        private static XElement SignatureCell(string name, string caption, int width)
        {
            return WordElement(Strings.TableCellElement(),
                WordElement(Strings.CellPropertiesElement(),
                    WordElement(Strings.CellWidthElement(),
                        WordAttribute(Strings.WidthAttribute(), width.ToString()),
                        WordAttribute(Strings.TypeAttribute(), Strings.DxaType()))),
                WordElement(Strings.ParagraphElement(),
                    ParagraphProperties(Strings.Center(),
                        WordAttribute(Strings.BeforeAttribute(), Strings.SignatureLineSpacing()),
                        WordAttribute(Strings.AfterAttribute(), Strings.SmallSpacing())),
                    Run(Strings.SignatureLine(), 18, false, Strings.MutedTextColor())),
                WordElement(Strings.ParagraphElement(),
                    ParagraphProperties(Strings.Center(), WordAttribute(Strings.AfterAttribute(), Strings.DefaultFontSize())),
                    Run(name.ToUpperInvariant(), 18, true, Strings.AccentColor())),
                WordElement(Strings.ParagraphElement(),
                    ParagraphProperties(Strings.Center(), WordAttribute(Strings.AfterAttribute(), Strings.Zero())),
                    Run(caption, 16, false, Strings.MutedTextColor())));
        }

        /// <summary>
        /// The grid gets one column per width and the table width is their sum, so the cell widths
        /// passed by callers should add up to the same numbers; rows are appended after the
        /// properties and the grid.
        /// </summary>
        private static XElement Table(List<XElement> rows, int[] widths)
        {
            int totalWidth = widths.Sum();
            XElement table = WordElement(Strings.TableElement(),
                WordElement(Strings.TablePropertiesElement(),
                    WordElement(Strings.TableWidthElement(),
                        WordAttribute(Strings.WidthAttribute(), totalWidth.ToString()),
                        WordAttribute(Strings.TypeAttribute(), Strings.DxaType())),
                    WordElement(Strings.JustificationElement(), WordAttribute(Strings.ValAttribute(), Strings.Center())),
                    WordElement(Strings.TableBordersElement(),
                        TableBorder(Strings.Top(), Strings.MediumBorderSize(), Strings.TableBorderColor()),
                        TableBorder(Strings.Bottom(), Strings.MediumBorderSize(), Strings.TableBorderColor()),
                        TableBorder(Strings.Left(), Strings.MediumBorderSize(), Strings.TableBorderColor()),
                        TableBorder(Strings.Right(), Strings.MediumBorderSize(), Strings.TableBorderColor()),
                        TableBorder(Strings.InsideHorizontal(), Strings.ThinBorderSize(), Strings.LightBorderColor()),
                        TableBorder(Strings.InsideVertical(), Strings.ThinBorderSize(), Strings.LightBorderColor()))),
                WordElement(Strings.TableGridElement(),
                    widths.Select(width => WordElement(Strings.GridColumnElement(), WordAttribute(Strings.WidthAttribute(), width.ToString())))));

            foreach (XElement row in rows)
            {
                table.Add(row);
            }
            return table;
        }

        /// <summary>
        /// One helper shapes all six border sides with the same single style, so callers vary only
        /// the size and colour.
        /// </summary>
        private static XElement TableBorder(string side, string size, string color)
        {
            return WordElement(side,
                WordAttribute(Strings.ValAttribute(), Strings.SingleBorder()),
                WordAttribute(Strings.SizeElement(), size),
                WordAttribute(Strings.ColorElement(), color));
        }

        /// <summary>
        /// Every generated table cell goes through here. A null text becomes an empty run instead
        /// of failing, the cell is centred vertically, and paragraph spacing is zeroed so row
        /// heights come from the cell margins alone.
        /// </summary>
        private static XElement Cell(string text, int width, bool bold, string color, string fill, string alignment, int size)
        {
            return WordElement(Strings.TableCellElement(),
                WordElement(Strings.CellPropertiesElement(),
                    WordElement(Strings.CellWidthElement(),
                        WordAttribute(Strings.WidthAttribute(), width.ToString()),
                        WordAttribute(Strings.TypeAttribute(), Strings.DxaType())),
                    WordElement(Strings.ShadingElement(),
                        WordAttribute(Strings.ValAttribute(), Strings.ClearShading()),
                        WordAttribute(Strings.ColorElement(), Strings.Auto()),
                        WordAttribute(Strings.FillAttribute(), fill)),
                    WordElement(Strings.VerticalAlignElement(), WordAttribute(Strings.ValAttribute(), Strings.Center())),
                    WordElement(Strings.CellMarginElement(),
                        CellMargin(Strings.Top(), Strings.CellVerticalMargin()),
                        CellMargin(Strings.Bottom(), Strings.CellVerticalMargin()),
                        CellMargin(Strings.Left(), Strings.StandardSpacing()),
                        CellMargin(Strings.Right(), Strings.StandardSpacing()))),
                WordElement(Strings.ParagraphElement(),
                    ParagraphProperties(alignment,
                        WordAttribute(Strings.BeforeAttribute(), Strings.Zero()),
                        WordAttribute(Strings.AfterAttribute(), Strings.Zero())),
                    Run(text ?? Strings.Empty(), size, bold, color)));
        }

        /// <summary>
        /// Font, size and colour are written on every run, and the bold element is appended only
        /// when asked. The text node carries xml:space="preserve" so spaces at its edges are kept.
        /// </summary>
        private static XElement Run(string text, int size, bool bold, string color)
        {
            XElement properties = WordElement(Strings.RunPropertiesElement(),
                WordElement(Strings.FontsElement(),
                    WordAttribute(Strings.AsciiAttribute(), Strings.FontName()),
                    WordAttribute(Strings.HighAnsiAttribute(), Strings.FontName()),
                    WordAttribute(Strings.ComplexScriptAttribute(), Strings.FontName())),
                WordElement(Strings.SizeElement(), WordAttribute(Strings.ValAttribute(), size.ToString())),
                WordElement(Strings.ColorElement(), WordAttribute(Strings.ValAttribute(), color)));
            if (bold)
            {
                properties.Add(WordElement(Strings.BoldElement()));
            }

            return WordElement(Strings.RunElement(),
                properties,
                WordElement(Strings.TextElement(), new XAttribute(XmlNs + Strings.SpaceAttribute(), Strings.PreserveValue()), text));
        }

        /// <summary>
        /// Emits the five runs of a Word field in order: begin, instruction text (the field name
        /// padded with spaces), separate, a placeholder result and end. The sequence is lazy and is
        /// consumed when the footer element is built.
        /// </summary>
        private static IEnumerable<XElement> PageNumberRuns(string field)
        {
            yield return WordElement(Strings.RunElement(),
                WordElement(Strings.FieldCharElement(), WordAttribute(Strings.FieldCharTypeAttribute(), Strings.FieldBegin())));
            yield return WordElement(Strings.RunElement(),
                WordElement(Strings.InstructionTextElement(),
                    new XAttribute(XmlNs + Strings.SpaceAttribute(), Strings.PreserveValue()),
                    Strings.Space() + field + Strings.Space()));
            yield return WordElement(Strings.RunElement(),
                WordElement(Strings.FieldCharElement(), WordAttribute(Strings.FieldCharTypeAttribute(), Strings.FieldSeparate())));
            yield return WordElement(Strings.RunElement(),
                WordElement(Strings.TextElement(), Strings.FieldPlaceholder()));
            yield return WordElement(Strings.RunElement(),
                WordElement(Strings.FieldCharElement(), WordAttribute(Strings.FieldCharTypeAttribute(), Strings.FieldEnd())));
        }

        /// <summary>
        /// Writes a sample report from fixed resource values and needs no drawing. A null code
        /// takes the default, and the code is trimmed and upper-cased. The boundary and neighbour
        /// sections are written as the two placeholder paragraphs, which ReplacePlaceholders swaps
        /// for real tables when the sample is later used as a template.
        /// </summary>
        public static bool ExportSimpleReport(string code, string outputPath, out string details)
        {
            details = Strings.Empty();
            try
            {
                string productCode = (code ?? Strings.DefaultCode()).Trim().ToUpperInvariant();
                // Only Template and Mode are set because WriteDocx reads just those two, plus the
                // product code, for the header and footer text.
                PageSettings settings = new PageSettings
                {
                    Template = Strings.SampleTemplate(),
                    Mode = Strings.SampleMode()
                };

                List<XElement> body = new List<XElement>();
                body.Add(TitleBlock(Strings.ReportTitle(), Strings.SampleSubtitlePrefix() + productCode + Strings.ClosingSuffix()));
                body.Add(Heading(Strings.SampleGeneralHeading()));
                body.Add(KeyValueTable(new List<(string, string)>
                {
                    (Strings.SamplePrefixLabel(), Strings.SamplePrefixValue()),
                    (Strings.CaptionRowLabel(), Strings.SampleCaptionValue()),
                    (Strings.SuffixRowLabel(), Strings.SampleSuffixValue()),
                    (Strings.SampleTagLabel(), Strings.TagDefault()),
                    (Strings.SampleTemplateLabel(), Strings.SampleTemplate()),
                    (Strings.SampleLabelLabel(), Strings.SampleLabelValue()),
                    (Strings.DescriptionItemLabel(), Strings.SampleDescriptionValue()),
                    (Strings.TitleRowLabel(), Strings.SampleTitleValue())
                }));
                body.Add(Heading(Strings.LocationHeading()));
                body.Add(KeyValueTable(new List<(string, string)>
                {
                    (Strings.SampleCategoryLabel(), Strings.CategoryDefault()),
                    (Strings.KeyLabel(), Strings.KeyDefault()),
                    (Strings.AliasLabel(), Strings.AliasDefault()),
                    (Strings.SourceRowLabel(), Strings.SourceDefault()),
                    (Strings.SampleModeLabel(), Strings.SampleModeValue()),
                    (Strings.CentroidRowLabelAlt(), Strings.SampleCentroidValue())
                }));
                body.Add(Heading(Strings.SampleAreaHeading()));
                body.Add(KeyValueTable(new List<(string, string)>
                {
                    (Strings.SquareMetersLabel(), Strings.SampleSquareMetersValue()),
                    (Strings.HectaresLabel(), Strings.SampleHectaresValue()),
                    (Strings.PerimeterRowLabel(), Strings.SamplePerimeterValue()),
                    (Strings.UnitsRowLabel(), Strings.UnitsValue())
                }));
                body.Add(Heading(Strings.SampleBoundaryHeading()));
                body.Add(HighlightParagraph(Strings.BoundaryTablePlaceholder()));
                body.Add(Heading(Strings.NeighborsHeading()));
                body.Add(HighlightParagraph(Strings.NeighborsTablePlaceholder()));
                body.Add(Heading(Strings.SampleNotesHeading()));
                body.Add(BodyParagraph(Strings.SampleNotesText()));
                // The signature is assembled by hand from fixed sample text instead of going
                // through AddSignature, so no settings field is needed for the owner or the tag.
                body.Add(WordElement(Strings.ParagraphElement(),
                    ParagraphProperties(Strings.Right(),
                        WordAttribute(Strings.BeforeAttribute(), Strings.SignatureSpacingBefore()),
                        WordAttribute(Strings.AfterAttribute(), Strings.SampleSignatureSpacing())),
                    Run(Strings.SampleDateText(), 20, false, Strings.DateColor())));
                body.Add(WordElement(Strings.ParagraphElement(),
                    ParagraphProperties(Strings.Center(),
                        WordAttribute(Strings.BeforeAttribute(), Strings.SignatureSpacingBefore()),
                        WordAttribute(Strings.AfterAttribute(), Strings.SmallSpacing())),
                    Run(Strings.SampleSignatureLine(), 18, false, Strings.MutedTextColor())));
                body.Add(WordElement(Strings.ParagraphElement(),
                    ParagraphProperties(Strings.Center(), WordAttribute(Strings.AfterAttribute(), Strings.DefaultFontSize())),
                    Run(Strings.SampleSignatureName(), 19, true, Strings.AccentColor())));
                body.Add(WordElement(Strings.ParagraphElement(),
                    ParagraphProperties(Strings.Center(), WordAttribute(Strings.AfterAttribute(), Strings.Zero())),
                    Run(Strings.SignatureCaptionRight(), 16, false, Strings.MutedTextColor())));

                WriteDocx(outputPath, productCode, settings, body);
                details = Strings.SampleSavedPrefix() + productCode + Strings.SampleSavedSeparator() + outputPath + Strings.Period();
                return true;
            }
            catch (Exception ex)
            {
                details = Strings.SampleErrorPrefix() + ex.Message;
                return false;
            }
        }

        /// <summary>
        /// Copies the template archive entry by entry into a temporary file. Only the main document
        /// part and header and footer XML parts are parsed and get placeholders replaced; all other
        /// entries are copied byte for byte. The temporary file then replaces the output. The
        /// values dictionary maps placeholder names, without their delimiters, to text, and its
        /// keys match case-insensitively.
        /// </summary>
        private static void FillTemplate(string templatePath, string outputPath, PageSettings settings, List<Point2d> vertices, Point3d centroid, double area, double perimeter)
        {
            string folder = Path.GetDirectoryName(outputPath);
            if (!string.IsNullOrWhiteSpace(folder))
            {
                Directory.CreateDirectory(folder);
            }

            // Zone, date and length format are derived as in the built-in reports, so a filled
            // template shows the same text for these values.
            string zone = ResolveZone(settings.Mode);
            string date = FormatToday(Strings.DateFormat());
            string lengthFormat = DrawingSettings.ResolveLabel(settings.Width);

            // Several keys share one value so that alternative placeholder spellings in a template
            // all resolve; the indexer syntax assigns rather than adds, so a repeated key
            // overwrites the earlier value instead of throwing.
            Dictionary<string, string> values = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
            {
                [Strings.TagPlaceholder()] = OrDefault(settings.Tag, Strings.TagDefault()),
                [Strings.TagPlaceholderAlt()] = OrDefault(settings.Tag, Strings.TagDefault()),
                [Strings.TemplatePlaceholder()] = OrDefault(settings.Template, Strings.TemplatePlaceholder()),
                [Strings.PrefixPlaceholder()] = OrDefault(settings.Prefix, Strings.PrefixFallback()),
                [Strings.FormatPlaceholder()] = OrDefault(settings.Format, Strings.FormatFallback()),
                [Strings.FormatPlaceholderAlt()] = OrDefault(settings.Format, Strings.FormatFallback()),
                [Strings.SuffixPlaceholder()] = OrDefault(settings.Suffix, Strings.SuffixPlaceholder()),
                [Strings.CaptionPlaceholder()] = OrDefault(settings.Caption, Strings.CaptionFallback()),
                [Strings.KeyPlaceholder()] = OrDefault(settings.Key, Strings.NotSpecified()),
                [Strings.AliasPlaceholder()] = OrDefault(settings.Alias, Strings.NotSpecified()),
                [Strings.SourcePlaceholder()] = OrDefault(settings.Source, Strings.NotSpecified()),
                [Strings.CategoryPlaceholder()] = OrDefault(settings.Category, Strings.Dash()),
                [Strings.CategoryPlaceholderAlt()] = OrDefault(settings.Category, Strings.Dash()),
                [Strings.LabelPlaceholder()] = OrDefault(settings.Label, Strings.NotApplicable()),
                [Strings.LabelPlaceholderAlt()] = OrDefault(settings.Label, Strings.NotApplicable()),
                [Strings.LabelPlaceholderThird()] = OrDefault(settings.Label, Strings.NotApplicable()),
                [Strings.DescriptionPlaceholder()] = OrDefault(settings.Description, Strings.NotApplicable()),
                [Strings.TitlePlaceholder()] = OrDefault(settings.Title, Strings.TitleDefault()),
                [Strings.ModePlaceholder()] = OrDefault(settings.Mode, Strings.ModeFallback()),
                [Strings.ZonePlaceholder()] = zone
            };

            // A scale of zero or less falls back to 500 before formatting.
            values[Strings.ScalePlaceholder()] = string.Format(Strings.ScaleFormat(), settings.MinimumLength > 0d ? settings.MinimumLength : 500d);
            values[Strings.OwnerPlaceholder()] = OrDefault(settings.Owner, Strings.OwnerDefault());
            values[Strings.DatePlaceholder()] = date;
            values[Strings.SquareMetersPlaceholder()] = area.ToString(Strings.DecimalFormat(), CultureInfo.InvariantCulture);
            values[Strings.HectaresPlaceholder()] = (area / 10000d).ToString(Strings.HectaresNumberFormat(), CultureInfo.InvariantCulture);
            // Enabled chooses the text with hectares first and square metres after; otherwise only
            // square metres are printed, matching the technical sheet's footer rule.
            values[Strings.AreaTextPlaceholder()] = settings.Enabled
                ? string.Format(Strings.AreaTextFormat(), area / 10000d, area)
                : string.Format(Strings.SquareMetersTextFormat(), area);
            values[Strings.PerimeterPlaceholder()] = perimeter.ToString(lengthFormat, CultureInfo.InvariantCulture);
            values[Strings.EastPlaceholder()] = centroid.X.ToString(Strings.CoordinateNumberFormat(), CultureInfo.InvariantCulture);
            values[Strings.NorthPlaceholder()] = centroid.Y.ToString(Strings.CoordinateNumberFormat(), CultureInfo.InvariantCulture);
            values[Strings.RevisionPlaceholder()] = OrDefault(settings.Revision, Strings.NeighborFallback());
            values[Strings.StampPlaceholder()] = OrDefault(settings.Stamp, Strings.NeighborFallback());
            values[Strings.CreatorPlaceholder()] = OrDefault(settings.Creator, Strings.NeighborFallback());
            values[Strings.NotesPlaceholder()] = OrDefault(settings.Notes, Strings.NeighborFallback());
            values[Strings.FooterPlaceholder()] = OrDefault(settings.Footer, Strings.Dash());
            values[Strings.VertexCountPlaceholder()] = vertices.Count.ToString(CultureInfo.InvariantCulture);
            values[Strings.OffsetPlaceholder()] = settings.Offset.ToString(Strings.DecimalFormat(), CultureInfo.InvariantCulture);
            values[Strings.SpacingPlaceholder()] = settings.Spacing.ToString(Strings.DecimalFormat(), CultureInfo.InvariantCulture);

            string mode = settings.Mode ?? Strings.Empty();
            // Gives the yes text only when Mode contains the marker and does not contain the
            // exclusion marker; a null or blank Mode never contains the marker and gives no.
            values[Strings.ModeFlagPlaceholder()] =
                !StringExtensions.ContainsWithComparison(mode, Strings.ModeMarker(), StringComparison.OrdinalIgnoreCase)
                || StringExtensions.ContainsWithComparison(mode, Strings.ModeExclusionMarker(), StringComparison.OrdinalIgnoreCase)
                    ? Strings.ModeFlagNo()
                    : Strings.ModeFlagYes();
            values[Strings.YearPlaceholder()] = DateTime.Today.Year.ToString(CultureInfo.InvariantCulture);
            // The month name comes from FormatToday (title case) and is then upper-cased, so only
            // the format string decides which part of the date appears.
            values[Strings.MonthPlaceholder()] = FormatToday(Strings.MonthFormat()).ToUpperInvariant();

            // The theme test matches the one in NeighborsTable, so the placeholder side names
            // agree with the labels in any generated neighbour table.
            bool alternate = string.Equals(settings.Theme, Strings.AlternateTheme(), StringComparison.OrdinalIgnoreCase);
            values[Strings.ThemePlaceholder()] = alternate ? Strings.AlternateTheme() : Strings.DefaultTheme();
            values[Strings.SideOnePlaceholder()] = alternate ? Strings.AltSideOne() : Strings.SideOne();
            values[Strings.SideTwoPlaceholder()] = alternate ? Strings.AltSideTwo() : Strings.SideTwo();
            values[Strings.SideThreePlaceholder()] = alternate ? Strings.AltSideThree() : Strings.SideThree();
            values[Strings.SideFourPlaceholder()] = alternate ? Strings.AltSideFour() : Strings.SideFour();
            values[Strings.PromptPlaceholder()] = OrDefault(settings.Prompt, Strings.DecimalFormat());
            values[Strings.MessagePlaceholder()] = OrDefault(settings.Message, Strings.DecimalFormat());
            values[Strings.HintPlaceholder()] = OrDefault(settings.Hint, Strings.HintFallback());

            // The output is first written under a temporary name, and an existing output file is
            // deleted only after the new archive has been fully written and closed.
            string tempPath = string.Concat(outputPath, Strings.TempExtension());
            using (FileStream input = new FileStream(templatePath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
            using (ZipArchive source = new ZipArchive(input, ZipArchiveMode.Read))
            using (FileStream output = new FileStream(tempPath, FileMode.Create, FileAccess.Write, FileShare.None))
            using (ZipArchive target = new ZipArchive(output, ZipArchiveMode.Create))
            {
                // Entries keep their full names and their order from the template, so
                // relationships and content types inside the copy still point at the same parts.
                foreach (ZipArchiveEntry entry in source.Entries)
                {
                    ZipArchiveEntry copy = target.CreateEntry(entry.FullName, CompressionLevel.Optimal);
                    // Only the main document part may have paragraphs swapped for tables. Header
                    // and footer parts are matched by their name prefix plus the XML extension and
                    // get only text replacement.
                    bool isDocument = entry.FullName.Equals(Strings.DocumentPart(), StringComparison.OrdinalIgnoreCase);
                    bool isXmlPart = isDocument
                        || (entry.FullName.StartsWith(Strings.HeaderPartPrefix(), StringComparison.OrdinalIgnoreCase)
                            && entry.FullName.EndsWith(Strings.XmlExtension(), StringComparison.OrdinalIgnoreCase))
                        || (entry.FullName.StartsWith(Strings.FooterPartPrefix(), StringComparison.OrdinalIgnoreCase)
                            && entry.FullName.EndsWith(Strings.XmlExtension(), StringComparison.OrdinalIgnoreCase));

                    if (!isXmlPart)
                    {
                        using (Stream from = entry.Open())
                        using (Stream to = copy.Open())
                        {
                            from.CopyTo(to);
                        }
                        continue;
                    }

                    XDocument part;
                    using (Stream from = entry.Open())
                    {
                        // The whole part is loaded into memory because paragraphs are replaced and
                        // rewritten before anything is saved to the new entry.
                        part = XDocument.Load(from);
                    }

                    ReplacePlaceholders(part, values, settings, vertices, area, perimeter, isDocument);

                    using (StreamWriter writer = new StreamWriter(copy.Open(), new UTF8Encoding(false)))
                    {
                        part.Save(writer, SaveOptions.DisableFormatting);
                    }
                }
            }

            // File.Move on .NET Framework throws when the destination exists, so an earlier output
            // is deleted first.
            if (File.Exists(outputPath))
            {
                File.Delete(outputPath);
            }
            File.Move(tempPath, outputPath);
        }

        /// <summary>
        /// Works on whole paragraphs because Word often splits one placeholder across several runs.
        /// The text of all runs is joined, and paragraphs without '[' are skipped. In the main
        /// document, a paragraph containing a table placeholder is replaced by the generated table;
        /// otherwise each dictionary key, wrapped in the open and close strings, is replaced
        /// case-insensitively.
        /// </summary>
        private static void ReplacePlaceholders(XDocument part, Dictionary<string, string> values, PageSettings settings, List<Point2d> vertices, double area, double perimeter, bool isDocument)
        {
            // ToList takes a snapshot so that ReplaceWith can change the tree while the loop still
            // walks the original list of paragraphs.
            foreach (XElement paragraph in part.Descendants(WordNs + Strings.ParagraphElement()).ToList())
            {
                string text = string.Concat(paragraph.Descendants(WordNs + Strings.TextElement()).Select(element => element.Value));
                if (string.IsNullOrEmpty(text) || !StringExtensions.ContainsChar(text, '['))
                {
                    continue;
                }

                // The boundary marker is tested before the neighbour marker, so a paragraph
                // holding both becomes only the boundary table and any other text in that
                // paragraph is discarded.
                if (isDocument && StringExtensions.ContainsWithComparison(text, Strings.BoundaryTablePlaceholder(), StringComparison.OrdinalIgnoreCase))
                {
                    paragraph.ReplaceWith(BoundaryTable(settings, vertices, area, perimeter));
                    continue;
                }

                if (isDocument && StringExtensions.ContainsWithComparison(text, Strings.NeighborsTablePlaceholder(), StringComparison.OrdinalIgnoreCase))
                {
                    paragraph.ReplaceWith(NeighborsTable(settings));
                    continue;
                }

                string replaced = text;
                bool changed = false;
                // Replacements run in dictionary order over the growing string, and changed
                // records whether any key matched so untouched paragraphs keep their runs exactly
                // as they were.
                foreach (KeyValuePair<string, string> pair in values)
                {
                    string token = Strings.PlaceholderOpen() + pair.Key + Strings.PlaceholderClose();
                    if (StringExtensions.ContainsWithComparison(replaced, token, StringComparison.OrdinalIgnoreCase))
                    {
                        replaced = StringExtensions.ReplaceAll(replaced, token, pair.Value ?? Strings.Empty(), StringComparison.OrdinalIgnoreCase);
                        changed = true;
                    }
                }

                if (!changed)
                {
                    continue;
                }

                // The full new text goes into the first text node and the others are emptied, so
                // the paragraph takes the first run's formatting. If a paragraph's runs read
                // "Area: ", "[", "X", "]" and X maps to "120", the first run becomes "Area: 120".
                List<XElement> texts = paragraph.Descendants(WordNs + Strings.TextElement()).ToList();
                if (texts.Count > 0)
                {
                    texts[0].SetAttributeValue(XmlNs + Strings.SpaceAttribute(), Strings.PreserveValue());
                    texts[0].Value = replaced;
                    for (int index = 1; index < texts.Count; index++)
                    {
                        texts[index].Value = Strings.Empty();
                    }
                }
            }
        }

        /// <summary>
        /// Null, empty and whitespace-only values give the fallback; any other value is returned
        /// trimmed, so " Lot 4 " prints as "Lot 4".
        /// </summary>
        private static string OrDefault(string? value, string fallback)
        {
            if (!string.IsNullOrWhiteSpace(value))
            {
                return value.Trim();
            }
            return fallback;
        }

        /// <summary>
        /// The zone codes are tested in fixed order with an ordinal, case-sensitive Contains, so a
        /// datum containing both codes resolves to the first one; blank or unmatched datums get the
        /// default zone.
        /// </summary>
        private static string ResolveZone(string? datum)
        {
            if (string.IsNullOrWhiteSpace(datum))
            {
                return Strings.DefaultZone();
            }
            if (datum.Contains(Strings.ZoneCodeA()))
            {
                return Strings.ZoneCodeA();
            }
            if (datum.Contains(Strings.ZoneCodeB()))
            {
                return Strings.ZoneCodeB();
            }
            return Strings.DefaultZone();
        }

        /// <summary>
        /// Reads only the vertex points (bulges are not used). A point no more than 1e-6 from the
        /// last kept point is skipped, and a final point equal to the first is dropped. For example
        /// (0,0), (10,0), (10,0), (10,10), (0,0) becomes (0,0), (10,0), (10,10). Writing the test
        /// as !(d &gt; 1e-6) also skips a point whose distance is NaN.
        /// </summary>
        private static List<Point2d> GetVertices(Polyline polyline)
        {
            List<Point2d> vertices = new List<Point2d>();
            for (int index = 0; index < polyline.NumberOfVertices; index++)
            {
                Point2d point = polyline.GetPoint2dAt(index);
                if (vertices.Count > 0 && !(vertices[vertices.Count - 1].GetDistanceTo(point) > 1e-06))
                {
                    continue;
                }
                vertices.Add(point);
            }

            if (vertices.Count > 1 && vertices[0].GetDistanceTo(vertices[vertices.Count - 1]) <= 1e-06)
            {
                vertices.RemoveAt(vertices.Count - 1);
            }
            return vertices;
        }

        /// <summary>
        /// Shoelace formula with wraparound to the first vertex: the unit square (0,0), (1,0),
        /// (1,1), (0,1) gives +1, and the same square listed in reverse order gives −1.
        /// </summary>
        private static double SignedArea(List<Point2d> vertices)
        {
            double area = 0d;
            for (int index = 0; index < vertices.Count; index++)
            {
                Point2d current = vertices[index];
                Point2d next = vertices[(index + 1) % vertices.Count];
                area += (current.X * next.Y - current.Y * next.X) / 2d;
            }
            return area;
        }

        /// <summary>
        /// Measures the angle from the edge toward the previous vertex to the edge toward the next
        /// one. The sign of the cross product is flipped for clockwise rings so the angle is always
        /// taken on the interior side. For a counterclockwise unit square at (1,0): toPrevious =
        /// (−1,0), toNext = (0,1), cross = 1, dot = 0, and atan2 gives 90°.
        /// </summary>
        private static double InteriorAngle(Point2d previous, Point2d vertex, Point2d next, bool clockwise)
        {
            Vector2d toPrevious = previous - vertex;
            Vector2d toNext = next - vertex;
            double cross = clockwise
                ? toPrevious.X * toNext.Y - toPrevious.Y * toNext.X
                : toNext.X * toPrevious.Y - toNext.Y * toPrevious.X;
            double dot = toPrevious.X * toNext.X + toPrevious.Y * toNext.Y;
            double angle = Math.Atan2(cross, dot);
            // Atan2 returns values in (−π, π], so non-positive results are shifted up by a full
            // turn. Reflex corners then read above 180 and a zero-width spike reads 360, so the
            // result always lies in (0, 360].
            if (angle <= 0d)
            {
                angle += 2d * Math.PI;
            }
            return angle * 180d / Math.PI;
        }

        /// <summary>
        /// Splits decimal degrees into whole degrees, minutes and rounded seconds: 90.5 gives 90,
        /// 30, 0. Math.Round rounds halves to even by default.
        /// </summary>
        private static string FormatDegrees(double angle)
        {
            int degrees = (int)Math.Floor(angle);
            double minutesValue = (angle - degrees) * 60d;
            int minutes = (int)Math.Floor(minutesValue);
            int seconds = (int)Math.Round((minutesValue - minutes) * 60d);
            // Rounding can push seconds to 60, so the carry runs up to minutes and then degrees.
            // For example, 89.99999 first gives 59 minutes and 60 seconds, then 60 minutes, and
            // finally 90° 0' 0".
            if (seconds >= 60)
            {
                seconds = 0;
                minutes++;
            }
            if (minutes >= 60)
            {
                minutes = 0;
                degrees++;
            }
            return string.Format(Strings.AngleFormat(), degrees, minutes, seconds);
        }

        /// <summary>
        /// In numeric naming the prefix is combined with the 1-based index. Otherwise names run in
        /// spreadsheet-column letters and the prefix is unused: 0 → A, 25 → Z, 26 → AA, 27 → AB,
        /// 702 → AAA.
        /// </summary>
        private static string VertexName(string naming, string prefix, int index)
        {
            if (naming.Equals(Strings.NumericNaming(), StringComparison.OrdinalIgnoreCase))
            {
                return string.Format(Strings.NumberedVertexFormat(), prefix, index + 1);
            }

            int remaining = index + 1;
            string name = Strings.Empty();
            // Decrementing before each modulo makes the letters base 26 without a zero digit. For
            // index 26 the loop starts at 27, takes 26 % 26 = 0 (A), divides to 1, then takes 0
            // (A), giving "AA".
            for (; remaining > 0; remaining /= 26)
            {
                remaining--;
                name = string.Concat(((char)(65 + remaining % 26)).ToString(), name);
            }
            return name;
        }

        /// <summary>
        /// Reports a boundary polyline together with its lots. ParentId is used when it is set and
        /// not erased, otherwise EntityId. Each annotation whose TextStyleId opens as a polyline
        /// with at least three vertices becomes a lot, and others are skipped silently. The report
        /// covers the whole parcel, a breakdown table and one boundary table per lot.
        /// </summary>
        public static bool ExportPolylineGroup(Boundary boundary, List<Annotation> annotations, PageSettings settings, string outputPath, out string details)
        {
            details = Strings.Empty();
            Document document = AcadApplication.DocumentManager.MdiActiveDocument;
            if (document == null)
            {
                details = Strings.NoActiveDocument();
                return false;
            }

            ObjectId polylineId = !boundary.ParentId.IsNull && !boundary.ParentId.IsErased
                ? boundary.ParentId
                : boundary.EntityId;
            if (polylineId.IsNull || polylineId.IsErased)
            {
                details = Strings.NoBoundarySelected();
                return false;
            }

            try
            {
                // A lot keeps its name from the annotation text, area and length from its
                // polyline, OffsetX and Height from the annotation, and its cleaned vertex list.
                List<(string Name, double Area, double Perimeter, double OffsetX, double Height, List<Point2d> Vertices)> lots =
                    new List<(string, double, double, double, double, List<Point2d>)>();
                List<Point2d> vertices;
                Point3d centroid;
                double area;
                double perimeter;

                // Lock and transaction are taken in one using chain; an early return for a
                // non-polyline boundary disposes both without committing.
                using (document.LockDocument())
                using (Transaction transaction = document.Database.TransactionManager.StartTransaction())
                {
                    Polyline polyline = transaction.GetObject(polylineId, OpenMode.ForRead) as Polyline;
                    if (polyline == null)
                    {
                        details = Strings.InvalidBoundary();
                        return false;
                    }

                    vertices = GetVertices(polyline);
                    centroid = LotTools.GetPolygonCentroid(polyline);
                    area = polyline.Area;
                    perimeter = polyline.Length;

                    // A null annotations list makes this loop throw, and the catch below turns
                    // that into an error message like any other failure.
                    foreach (Annotation annotation in annotations)
                    {
                        if (annotation.TextStyleId.IsNull || annotation.TextStyleId.IsErased)
                        {
                            continue;
                        }

                        Polyline lot = transaction.GetObject(annotation.TextStyleId, OpenMode.ForRead) as Polyline;
                        if (lot == null)
                        {
                            continue;
                        }

                        List<Point2d> lotVertices = GetVertices(lot);
                        if (lotVertices.Count >= 3)
                        {
                            lots.Add((annotation.Text, lot.Area, lot.Length, annotation.OffsetX, annotation.Height, lotVertices));
                        }
                    }

                    transaction.Commit();
                }

                List<XElement> body = new List<XElement>();
                string date = FormatToday(Strings.DateFormat());

                body.Add(TitleBlock(Strings.GroupTitle(), OrDefault(settings.Template, Strings.GroupTemplateDefault()) + Strings.GroupTitleSeparator() + OrDefault(settings.Mode, Strings.GroupModeDefault())));
                body.Add(Heading(Strings.GroupGeneralHeading()));
                body.Add(KeyValueTable(new List<(string, string)>
                {
                    (Strings.GroupTemplateLabel(), OrDefault(settings.Template, Strings.GroupTemplateFallback())),
                    (Strings.TagRowLabel(), OrDefault(settings.Tag, Strings.TagDefault())),
                    (Strings.SuffixRowLabel(), OrDefault(settings.Suffix, Strings.SuffixDefault())),
                    (Strings.GroupDescriptionLabel(), OrDefault(settings.Description, Strings.NotApplicable())),
                    (Strings.TitleRowLabel(), OrDefault(settings.Title, Strings.TitleDefault())),
                    (Strings.GroupLocationLabel(),
                        OrDefault(settings.Category, Strings.Dash()) + Strings.GroupLocationSeparator1()
                        + OrDefault(settings.Key, Strings.Dash()) + Strings.GroupLocationSeparator2()
                        + OrDefault(settings.Alias, Strings.Dash()) + Strings.GroupLocationSeparator3()
                        + OrDefault(settings.Source, Strings.Dash())),
                    (Strings.GroupModeLabel(), OrDefault(settings.Mode, Strings.ModeFallback())),
                    (Strings.GroupDateLabel(), date)
                }));

                body.Add(Heading(Strings.GroupSummaryHeading()));
                // Boundary width is treated as a remainder area and added to the summary only when
                // above 0.01; otherwise the sentence simply ends with a period.
                body.Add(BodyParagraph(
                    Strings.CertDescStart() + OrDefault(settings.Template, Strings.GroupSummaryTemplateDefault())
                    + Strings.GroupSummaryText()
                    + string.Format(Strings.GroupAreaFormat(), area, area / 10000d, perimeter)
                    + string.Format(Strings.GroupCentroidFormat(), centroid.X, centroid.Y, OrDefault(settings.Mode, Strings.GroupModeDefault()))
                    + string.Format(Strings.GroupCountFormat(), lots.Count)
                    + (boundary.Width > 0.01 ? string.Format(Strings.GroupRemainderFormat(), boundary.Width) : Strings.Period())));
                // The parent boundary table comes straight after the summary paragraph with no
                // heading of its own.
                body.Add(BoundaryTable(settings, vertices, area, perimeter));

                body.Add(Heading(Strings.GroupBreakdownHeading()));
                List<string[]> rows = new List<string[]>();
                foreach (var lot in lots)
                {
                    // The lot's share is its area over the parent's, times 100: 250 of 1000 m²
                    // gives 25. When the parent area is zero or less, the annotation's Height is
                    // printed instead.
                    double percent = area > 0d ? lot.Area / area * 100d : lot.Height;
                    rows.Add(new[]
                    {
                        lot.Name,
                        string.Format(Strings.SquareMetersNumberFormat(), lot.Area),
                        string.Format(Strings.HectaresCellFormat(), lot.Area / 10000d),
                        string.Format(Strings.SquareMetersNumberFormat(), lot.Perimeter),
                        lot.OffsetX > 0d ? string.Format(Strings.SquareMetersNumberFormat(), lot.OffsetX) : Strings.Dash(),
                        string.Format(Strings.PercentFormat(), percent)
                    });
                }

                // The remainder row uses the same 0.01 threshold as the summary sentence, so the
                // two always agree on whether a remainder exists.
                if (boundary.Width > 0.01)
                {
                    double percent = area > 0d ? boundary.Width / area * 100d : 0d;
                    rows.Add(new[]
                    {
                        Strings.RemainderLabel(),
                        string.Format(Strings.SquareMetersNumberFormat(), boundary.Width),
                        string.Format(Strings.HectaresCellFormat(), boundary.Width / 10000d),
                        Strings.Dash(),
                        Strings.Dash(),
                        string.Format(Strings.PercentFormat(), percent)
                    });
                }

                // The total row always shows the full-percent text and the parent's own area and
                // perimeter, whatever the lot rows add up to.
                rows.Add(new[]
                {
                    Strings.TotalRowLabel(),
                    string.Format(Strings.SquareMetersNumberFormat(), area),
                    string.Format(Strings.HectaresCellFormat(), area / 10000d),
                    string.Format(Strings.SquareMetersNumberFormat(), perimeter),
                    Strings.Dash(),
                    Strings.FullPercent()
                });

                // Six columns whose widths add up to 9300; every row built above has exactly six
                // values, matching the header.
                body.Add(DataTable(
                    new[]
                    {
                        Strings.GroupNameColumn(), Strings.GroupSquareMetersColumn(), Strings.GroupHectaresColumn(),
                        Strings.GroupPerimeterColumn(), Strings.GroupOffsetColumn(), Strings.GroupPercentColumn()
                    },
                    new[] { 2500, 1500, 1450, 1400, 1300, 1150 },
                    rows));

                body.Add(Heading(string.Format(Strings.GroupDetailHeadingFormat(), lots.Count)));
                int number = 1;
                // Lots are numbered from 1 in the order their annotations were listed; each gets a
                // highlighted caption and its own boundary table, named with the same vertex
                // naming rule as the parent.
                foreach (var lot in lots)
                {
                    body.Add(HighlightParagraph(string.Format(Strings.LotHeadingFormat(), number, lot.Name.ToUpperInvariant(), lot.Area, lot.Area / 10000d, lot.Perimeter)));
                    body.Add(BoundaryTable(settings, lot.Vertices, lot.Area, lot.Perimeter));
                    number++;
                }

                body.Add(Heading(Strings.GroupNotesHeading()));
                body.Add(BodyParagraph(Strings.GroupNotesText()));
                AddSignature(body, settings, OrDefault(settings.Alias, Strings.NotSpecified()) + Strings.CommaSeparator() + date + Strings.Period(), true);

                // The fixed group code goes into the header text in place of a product code.
                WriteDocx(outputPath, Strings.GroupCode(), settings, body);
                details = string.Format(Strings.GroupSavedFormat(), lots.Count, outputPath);
                return true;
            }
            catch (Exception ex)
            {
                details = Strings.GroupErrorPrefix() + ex.Message;
                return false;
            }
        }
    }
}

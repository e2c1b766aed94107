using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using App;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Geometry;
using CadTools;
using ViewMode = CadTools.ViewMode;
using UglyToad.PdfPig.Content;
using UglyToad.PdfPig.Core;
using UglyToad.PdfPig.Fonts.Standard14Fonts;
using UglyToad.PdfPig.Writer;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Tests
{
    /// <summary>The jobs behind the licence gate, called as the commands call them, on the stand-in's drawing.</summary>
    public class JobTests
    {
        /// <summary>The plug-in is started through the stand-in host before any job runs, as the CAD host does.</summary>
        static JobTests()
        {
            var console = Console.Out;
            Host.Program.Run(new StringReader(""), new StringWriter());
            Console.SetOut(console);
        }

        static Document Doc => Application.DocumentManager.MdiActiveDocument ?? Application.DocumentManager.Add("test.dwt");

        static void Answer(params string[] lines)
        {
            var queue = new Queue<string>(lines);
            HostInput.ReadLine = () => queue.Count > 0 ? queue.Dequeue() : null;
        }

        static ObjectId Rectangle(double x, double y, double w, double h, bool closed = true)
        {
            var pl = new Polyline { Closed = closed };
            foreach (var p in new[] { new Point2d(x, y), new Point2d(x + w, y), new Point2d(x + w, y + h), new Point2d(x, y + h) })
                pl.AddVertexAt(pl.NumberOfVertices, p, 0, 0, 0);
            using (var tr = Doc.Database.TransactionManager.StartTransaction())
            {
                var ms = (BlockTableRecord)tr.GetObject(SymbolUtilityServices.GetBlockModelSpaceId(Doc.Database), OpenMode.ForWrite);
                ms.AppendEntity(pl); tr.AddNewlyCreatedDBObject(pl, true); tr.Commit();
            }
            return pl.ObjectId;
        }

        static List<T> Entities<T>(Func<T, bool> where) where T : Entity
        {
            using (var tr = Doc.Database.TransactionManager.StartTransaction())
            {
                var ms = (BlockTableRecord)tr.GetObject(SymbolUtilityServices.GetBlockModelSpaceId(Doc.Database), OpenMode.ForRead);
                return ms.Cast<ObjectId>().Select(id => tr.GetObject(id, OpenMode.ForRead)).OfType<T>().Where(where).ToList();
            }
        }

        static string Captured(Action action)
        {
            var old = Console.Out; var text = new StringWriter();
            Console.SetOut(text);
            try { action(); } finally { Console.SetOut(old); }
            return text.ToString();
        }

        /// <summary>Starts a server stand-in of stubs/ on a free port and points the plug-in's setting at it.</summary>
        static Process StartServer(string folder, string setting)
        {
            var listener = new TcpListener(IPAddress.Loopback, 0); listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port; listener.Stop();
            var server = Process.Start(new ProcessStartInfo("python3", "\"" + Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "../../../../stubs", folder, "server.py") + "\" " + port) { UseShellExecute = false, RedirectStandardOutput = true });
            server.StandardOutput.ReadLine();
            Environment.SetEnvironmentVariable(setting, "http://127.0.0.1:" + port);
            return server;
        }

        static Process StartLicenseServer() => StartServer("LicenseServer", "TORRINOR_LICENSE_SERVER");

        [Fact]
        public void LicenceGateRefusesEveryModuleWhileAccountRegistrationIsAnswered()
        {
            Assert.NotNull(Doc);
            Environment.SetEnvironmentVariable("TORRINOR_LICENSE_SERVER", null);
            Assert.Contains("no configurado", Captured(() => Assert.False(LicenseManager.EnsureLicensed("CYLAVEL_LOTIZAR", true))));

            var server = StartLicenseServer();
            try
            {
                Assert.Contains("rechazada", Captured(() => Assert.False(LicenseManager.EnsureLicensed("CYLAVEL_LOTIZAR", true))));
                var (activated, _) = LicenseManager.ActivateAsync("CLAVE-1", "ana", "ana@example.org").GetAwaiter().GetResult();
                Assert.False(activated);
                Assert.False(LicenseManager.LoadLicenseState().GetIsEnabled());
                var (registered, message) = LicenseManager.RegisterAsync("ana", "ana@example.org").GetAwaiter().GetResult();
                Assert.True(registered);
                Assert.Contains("ana", message);
            }
            finally
            {
                Environment.SetEnvironmentVariable("TORRINOR_LICENSE_SERVER", null);
                server.Kill();
            }
        }

        [Fact]
        public void LicenceGateHoldsWhenAServerSaysYesWithAnUnsignedToken()
        {
            Assert.NotNull(Doc);
            var listener = new TcpListener(IPAddress.Loopback, 0); listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port; listener.Stop();
            var http = new HttpListener();
            http.Prefixes.Add("http://127.0.0.1:" + port + "/");
            http.Start();
            http.BeginGetContext(result =>
            {
                var context = http.EndGetContext(result);
                string hwid = LicenseManager.ComputeHardwareId();
                string payload = "{\\\"hwid\\\":\\\"" + hwid + "\\\",\\\"estado\\\":\\\"activa\\\",\\\"es_permanente\\\":true}";
                byte[] body = System.Text.Encoding.UTF8.GetBytes("{\"ok\":true,\"codigo\":\"ok\",\"mensaje\":\"activa\",\"token\":{\"payload\":\"" + payload + "\",\"signature\":\"AAAA\"}}");
                context.Response.OutputStream.Write(body, 0, body.Length);
                context.Response.Close();
            }, null);
            Environment.SetEnvironmentVariable("TORRINOR_LICENSE_SERVER", "http://127.0.0.1:" + port);
            try
            {
                Assert.False(LicenseManager.EnsureLicensed("CYLAVEL_LOTIZAR", false));
                Assert.False(LicenseManager.LoadLicenseState().GetIsEnabled());
            }
            finally
            {
                Environment.SetEnvironmentVariable("TORRINOR_LICENSE_SERVER", null);
                http.Stop();
            }
        }

        [Fact]
        public void NumberSelectedPolygonsNumbersLotsFromTheStartNumberAndStopsAtAnOpenOutline()
        {
            ObjectId a = Rectangle(0, 0, 20, 30), b = Rectangle(20, 0, 20, 30), open = Rectangle(40, 0, 20, 30, false);
            Answer("5", a.Handle.ToString(), b.Handle.ToString(), open.Handle.ToString(), "cancel");
            string output = Captured(LotTools.NumberSelectedPolygons);
            var numbers = Entities<DBText>(t => t.Layer == LotTools.LotNumberLayer).Select(t => t.TextString).ToList();
            Assert.Contains("5", numbers);
            Assert.Contains("6", numbers);
            Assert.DoesNotContain("7", numbers);
            Assert.Contains("cerrado", output);
        }

        [Fact]
        public void DimensionParcelInModelWritesSidesAreaAndVertexLabelsAndRefusesAnOpenPolyline()
        {
            InResourceModelLayout(() =>
            {
                ObjectId parcel = Rectangle(1000, 1000, 40, 25);
                Answer(parcel.Handle.ToString());
                Assert.Contains("4 vertices", Captured(ParcelCommands.LabelPickedPolyline));
                var texts = Entities<DBText>(t => t.Layer == ParcelCommands.AcotadoModeloTag && t.Position.X > 990 && t.Position.X < 1050).Select(t => t.TextString).ToList();
                string suffix = StandardsManager.LoadConfig(false).SufijoDistancias;
                Assert.Equal(2, texts.Count(t => t == "40.00" + suffix));
                Assert.Equal(2, texts.Count(t => t == "25.00" + suffix));
                Assert.Contains(texts, t => t.StartsWith("AREA = 1000.00 m2"));
                Answer(Rectangle(2000, 0, 10, 10, false).Handle.ToString());
                Assert.Contains("cerrada", Captured(ParcelCommands.LabelPickedPolyline));
            });
        }

        [Fact]
        public void DatumConversionShiftsPsad56ToWgs84AndBackAndKeepsAPointWithinOneSystem()
        {
            var forward = new Preferences { Size = 18, Enabled = false, PrimaryMode = ViewMode.South, Priority = 18, IsPinned = true, SecondaryMode = ViewMode.South, Scale = 0, Opacity = 0, Spacing = 0, Tilt = 0 };
            var (x, y) = GeoImporter.ConvertPoint(278500, 8667000, forward);
            double shift = Math.Sqrt((x - 278500) * (x - 278500) + (y - 8667000) * (y - 8667000));
            Assert.InRange(shift, 200, 800);
            var back = new Preferences { Size = 18, Enabled = true, PrimaryMode = ViewMode.South, Priority = 18, IsPinned = false, SecondaryMode = ViewMode.South, Scale = 0, Opacity = 0, Spacing = 0, Tilt = 0 };
            var (x2, y2) = GeoImporter.ConvertPoint(x, y, back);
            Assert.InRange(x2, 278499.99, 278500.01);
            Assert.InRange(y2, 8666999.99, 8667000.01);
            var same = new Preferences { Size = 18, Enabled = true, PrimaryMode = ViewMode.South, Priority = 18, IsPinned = true, SecondaryMode = ViewMode.South };
            var (x3, y3) = GeoImporter.ConvertPoint(278500, 8667000, same);
            Assert.InRange(x3, 278499.999, 278500.001);
            Assert.InRange(y3, 8666999.999, 8667000.001);
        }

        static string Pdf(params string[] lines)
        {
            var builder = new PdfDocumentBuilder();
            var page = builder.AddPage(PageSize.A4);
            var font = builder.AddStandard14Font(Standard14Font.Helvetica);
            for (int i = 0; i < lines.Length; i++) page.AddText(lines[i], 10, new PdfPoint(40, 780 - 14 * i), font);
            string path = Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".pdf");
            File.WriteAllBytes(path, builder.Build());
            return path;
        }

        [Fact]
        public void PlanImportDrawsTheVertexTableOfAPdfAndReportsAPdfWithoutOne()
        {
            string plan = Pdf("CUADRO DE DATOS TECNICOS", "V1 278500.00 8667000.00", "V2 278540.00 8667000.00", "V3 278540.00 8667025.00", "V4 278500.00 8667025.00");
            Assert.True(PlanImporter.TryImportPointsAndDraw(plan, "11002233", "UC-7", "LIMA", true, out LabelData data, out string error), error);
            Assert.Equal(4, data.Outline.Count);
            var parcel = Entities<Polyline>(p => p.Layer == PlanImporter.Layer).Single(p => p.ObjectId == data.EntityId);
            Assert.True(parcel.Closed);
            Assert.InRange(parcel.Area, 999.99, 1000.01);
            Assert.Contains(Entities<MText>(m => m.Layer == PlanImporter.Layer), m => m.Contents.Contains("11002233") && m.Contents.Contains("UC-7") && m.Contents.Contains("1000.00"));
            Assert.False(PlanImporter.TryImportPoints(Pdf("Sin coordenadas"), "", "", "", out _, out error));
            Assert.Contains("vertices", error);
        }

        [Fact]
        public void TableImportFindsThePointColumnsAndAreaExportWritesAWorkbookOfTheSelectedLots()
        {
            string csv = Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".csv");
            File.WriteAllLines(csv, new[] { "PUNTO,ESTE,NORTE,COTA", "V1,500.5,8000,12", "V2,540.5,8000,13", "V3,x,8010,1" });
            var table = TableIO.ReadTables(csv, ",").Single();
            var (label, x, y, extra, header) = TableIO.DetectColumnMap(table);
            Assert.Equal((0, 1, 2, 3, 1), (label, x, y, extra, header));
            var points = TableIO.ReadPointRows(table, label, x, y, extra, header);
            Assert.Equal(new[] { "V1", "V2" }, points.Select(p => p.Label));
            Assert.Equal(540.5, points[1].Width);

            ObjectId lot = Rectangle(5000, 0, 50, 20);
            string book = Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".xlsx");
            Answer(lot.Handle.ToString());
            Assert.True(TableIO.ExportPolylineAreas(book, 2, 4, out int count, out string detail), detail);
            Assert.Equal(1, count);
            using (var read = new ClosedXML.Excel.XLWorkbook(book))
            {
                Assert.Equal(1000.0, read.Worksheet(1).Cell(2, 3).GetDouble());
                Assert.Equal(0.1, read.Worksheet(1).Cell(2, 4).GetDouble());
            }
            Answer("");
            Assert.False(TableIO.ExportPolylineAreas(book, 2, 4, out _, out detail));
        }

        [Fact]
        public void HatchAndAnnotateAreaHatchesTheLotAndLabelsItsAreaAndSides()
        {
            ObjectId lot = Rectangle(3000, 0, 40, 25);
            Answer(lot.Handle.ToString(), "g", "1");
            LotTools.HatchAndAnnotateArea();
            Assert.Contains(Entities<Hatch>(h => h.Layer == "CYLAVEL_MINEDU"), h => h.Area > 999 && h.Area < 1001);
            Assert.Contains(Entities<MText>(m => m.Layer == "CYLAVEL_MINEDU"), m => m.Contents.Contains("1000.0 m²") && m.Contents.Contains("130.0 m"));
            Assert.Equal(2, Entities<DBText>(t => t.Position.X >= 2990 && t.Position.X <= 3050).Count(t => t.TextString == "40.0"));
        }

        [Fact]
        public void TagPolylinesWritesTheOfferedLetterOrTheTypedTagAtEachFrontage()
        {
            ObjectId first = Rectangle(4000, 0, 10, 10), second = Rectangle(4020, 0, 10, 10);
            Answer(first.Handle.ToString(), "", second.Handle.ToString(), "F-2", "cancel");
            LotTools.TagPolylines();
            var tags = Entities<DBText>(t => t.Layer == LotTools.LotLayer && t.Position.X > 3990 && t.Position.X < 4040).ToDictionary(t => t.TextString, t => t.Position.X);
            Assert.InRange(tags["A"], 4004.9, 4005.1);
            Assert.InRange(tags["F-2"], 4024.9, 4025.1);
        }

        [Fact]
        public void ValidatePolylineStartsTheOutlineAtThePickedVertexAndRefusesAFarPoint()
        {
            ObjectId parcel = Rectangle(6000, 0, 30, 20);
            Answer(parcel.Handle.ToString(), "6030,20");
            ParcelPlotter.ValidatePolyline();
            var pl = Entities<Polyline>(p => p.ObjectId == parcel).Single();
            Assert.Equal(new Point2d(6030, 20), pl.GetPoint2dAt(0));
            Assert.InRange(pl.Area, 599.9, 600.1);
            Answer(parcel.Handle.ToString(), "7000,500");
            Assert.DoesNotContain("VerticesTagged", Captured(ParcelPlotter.ValidatePolyline));
        }

        [Fact]
        public void DivideIntoEqualPartsCutsTheParcelParallelToTheLineIntoPiecesOfEqualArea()
        {
            ObjectId parcel = Rectangle(8000, 0, 60, 20);
            var line = new Line(new Point3d(7990, -5, 0), new Point3d(7990, 25, 0));
            using (var tr = Doc.Database.TransactionManager.StartTransaction())
            {
                var ms = (BlockTableRecord)tr.GetObject(SymbolUtilityServices.GetBlockModelSpaceId(Doc.Database), OpenMode.ForWrite);
                ms.AppendEntity(line); tr.AddNewlyCreatedDBObject(line, true); tr.Commit();
            }
            Answer(parcel.Handle.ToString(), line.Handle.ToString(), "3");
            PolylineCommands.DivideEntityCommand();
            var pieces = Entities<Polyline>(p => p.Closed && p.GeometricExtents.MinPoint.X >= 7999.9 && p.GeometricExtents.MaxPoint.X <= 8060.1);
            Assert.True(parcel.IsErased);
            Assert.Equal(3, pieces.Count);
            Assert.All(pieces, p => Assert.InRange(p.Area, 399.9, 400.1));
            Assert.All(pieces, p => Assert.InRange(p.GeometricExtents.MaxPoint.X - p.GeometricExtents.MinPoint.X, 19.99, 20.01));
        }

        /// <summary>
        /// Runs a job that works in the layout named by the resource ak(): the stand-in's model
        /// layout takes that name for the run and gets its own back afterwards.
        /// </summary>
        static void InResourceModelLayout(Action body)
        {
            LayoutManager.Current.RenameLayout("Model", Resources.ResourceStrings.ak());
            LayoutManager.Current.CurrentLayout = Resources.ResourceStrings.ak();
            try { body(); }
            finally
            {
                LayoutManager.Current.RenameLayout(Resources.ResourceStrings.ak(), "Model");
                LayoutManager.Current.CurrentLayout = "Model";
            }
        }

        /// <summary>A window's private field and method, as its own buttons reach them.</summary>
        static T FieldOf<T>(object form, string name) => (T)form.GetType().GetField(name, System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance).GetValue(form);
        static object CallOn(object form, string name, params object[] args) => form.GetType().GetMethod(name, System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance).Invoke(form, args);

        /// <summary>Runs a form's action, answering every dialog it opens with its default button; returns the dialogs' texts.</summary>
        static string RunWithDialogs(Func<System.Threading.Tasks.Task> action)
        {
            var seen = new System.Text.StringBuilder();
            IEnumerable<System.Windows.Forms.Control> All(System.Windows.Forms.Control c) => new[] { c }.Concat(c.Controls.Cast<System.Windows.Forms.Control>().SelectMany(All));
            var timer = new System.Windows.Forms.Timer { Interval = 100 };
            timer.Tick += delegate
            {
                foreach (var dialog in System.Windows.Forms.Application.OpenForms.Cast<System.Windows.Forms.Form>().Where(f => f.Modal).ToList())
                {
                    seen.AppendLine(string.Join(" | ", All(dialog).OfType<System.Windows.Forms.Label>().Select(l => l.Text)));
                    dialog.DialogResult = System.Windows.Forms.DialogResult.OK;
                }
            };
            timer.Start();
            var task = action();
            var until = DateTime.Now.AddSeconds(20);
            while (!task.IsCompleted && DateTime.Now < until) { System.Windows.Forms.Application.DoEvents(); System.Threading.Thread.Sleep(10); }
            timer.Stop();
            task.GetAwaiter().GetResult();
            return seen.ToString();
        }

        [Fact]
        public void LoginFormRegistersTheTypedAccountAndReportsTheRefusedKey()
        {
            var server = StartLicenseServer();
            var form = new LoginForm();
            try
            {
                form.Show();
                T Field<T>(string name) => FieldOf<T>(form, name);
                System.Threading.Tasks.Task Call(string name) => (System.Threading.Tasks.Task)CallOn(form, name);
                Field<System.Windows.Forms.TextBox>("userTextBox").Text = "  ana ";
                Field<System.Windows.Forms.TextBox>("emailTextBox").Text = "ana@example.org";
                Assert.Contains("Cuenta registrada: ana", RunWithDialogs(() => Call("SignInAsync")));
                var account = AccountManager.LoadAccount();
                Assert.True(account.EstaLogueado);
                Assert.Equal("ana", account.NombreUsuario);
                Field<System.Windows.Forms.TextBox>("keyTextBox").Text = "clave-1";
                Assert.Contains("rechazada", RunWithDialogs(() => Call("ActivateAsync")));
                Field<System.Windows.Forms.TextBox>("userTextBox").Text = " ";
                Assert.DoesNotContain("Cuenta registrada", RunWithDialogs(() => Call("SignInAsync")));
            }
            finally
            {
                form.Close();
                Environment.SetEnvironmentVariable("TORRINOR_LICENSE_SERVER", null);
                server.Kill();
            }
        }

        [Fact]
        public void EraseLotsRemovesWhatLiesOnTheLotLayersOnly()
        {
            var lot = Rectangle(0, 0, 40, 25);
            using (var tr = Doc.Database.TransactionManager.StartTransaction()) { ((Entity)tr.GetObject(lot, OpenMode.ForWrite)).Layer = "PS"; tr.Commit(); }
            var other = Rectangle(100, 0, 30, 20);
            EntityCleaner.EraseLotEntities();
            Assert.True(lot.IsErased);
            Assert.False(other.IsErased);

            var gridLine = new Line(new Point3d(100, 0, 0), new Point3d(130, 0, 0)) { Layer = "Pr" };
            var gridText = new DBText { TextString = "N 100", Layer = "Pr" };
            var kept = Rectangle(100, 50, 10, 10);
            using (var tr = Doc.Database.TransactionManager.StartTransaction())
            {
                var ms = (BlockTableRecord)tr.GetObject(SymbolUtilityServices.GetBlockModelSpaceId(Doc.Database), OpenMode.ForWrite);
                foreach (Entity e in new Entity[] { gridLine, gridText }) { ms.AppendEntity(e); tr.AddNewlyCreatedDBObject(e, true); }
                ((Entity)tr.GetObject(kept, OpenMode.ForWrite)).Layer = "Pr";
                tr.Commit();
            }
            EntityCleaner.EraseGrillageEntities();
            Assert.True(gridLine.IsErased && gridText.IsErased);
            Assert.False(kept.IsErased);
        }

        [Fact]
        public void NumberPickedPolygonsNumbersTheLotsInTheOrderThePathCrossesThem()
        {
            Rectangle(25000, 0, 20, 30); Rectangle(25020, 0, 20, 30);
            Answer("10", "25050,15", "24990,15", "");
            LotTools.NumberPickedPolygons();
            string NumberIn(double x0) => Entities<DBText>(t => t.Layer == LotTools.LotNumberLayer && t.Position.X > x0 && t.Position.X < x0 + 20).Single().TextString;
            Assert.Equal("10", NumberIn(25020));
            Assert.Equal("11", NumberIn(25000));
        }

        [Fact]
        public void NumberTextsInPolygonsRewritesTheTextInsideEachCrossedLotAndSkipsALotWithoutText()
        {
            Rectangle(6000, 0, 20, 30); Rectangle(6020, 0, 20, 30); Rectangle(6040, 0, 20, 30);
            var texts = new[] { 6005.0, 6045.0 }.Select(x => new DBText { TextString = "x", Layer = "CYLAVEL_TEXTO", Position = new Point3d(x, 10, 0) }).ToList();
            using (var tr = Doc.Database.TransactionManager.StartTransaction())
            {
                var ms = (BlockTableRecord)tr.GetObject(SymbolUtilityServices.GetBlockModelSpaceId(Doc.Database), OpenMode.ForWrite);
                foreach (var t in texts) { ms.AppendEntity(t); tr.AddNewlyCreatedDBObject(t, true); }
                tr.Commit();
            }
            Answer("5990,15", "6070,15", "", "1");
            LotTools.NumberTextsInPolygons();
            Assert.Equal(new[] { "1", "2" }, texts.Select(t => t.TextString));
        }

        [Fact]
        public void SplitByFrontageCutsTheParcelIntoPiecesOfEqualAreaAlongThePickedEdge()
        {
            ObjectId parcel = Rectangle(7000, 0, 40, 20);
            Answer(parcel.Handle.ToString(), "7020,0", "cancel", "4");
            PolylineCommands.SplitPolygonCommand();
            var pieces = Entities<Polyline>(p => p.Closed && p.GeometricExtents.MinPoint.X >= 6999.9 && p.GeometricExtents.MaxPoint.X <= 7040.1);
            Assert.True(parcel.IsErased);
            Assert.Equal(4, pieces.Count);
            Assert.All(pieces, p => Assert.InRange(p.Area, 199.9, 200.1));
            Assert.All(pieces, p => Assert.InRange(p.GeometricExtents.MaxPoint.X - p.GeometricExtents.MinPoint.X, 9.9, 10.1));
            Assert.Empty(Entities<Line>(l => l.StartPoint.X >= 6999.9 && l.StartPoint.X <= 7040.1));
        }

        [Fact]
        public void AgentChatSendsThePromptToTheServerAndRunsTheActionsOfTheReply()
        {
            var server = StartServer("AiServer", "TORRINOR_AI_SERVER");
            ThemeManager.ShowExportDialog();
            var form = System.Windows.Forms.Application.OpenForms.OfType<MainForm>().Single();
            try
            {
                var history = FieldOf<List<ChatMessage>>(form, "_history");
                System.Threading.Tasks.Task Send(string text) => (System.Threading.Tasks.Task)CallOn(form, "SendChatAsync", text);
                FieldOf<System.Windows.Forms.TextBox>(form, "_apiKeyBox").Text = "";
                RunWithDialogs(() => Send("hola"));
                Assert.Empty(history);

                FieldOf<System.Windows.Forms.TextBox>(form, "_apiKeyBox").Text = "clave-de-prueba-ia";
                FieldOf<System.Windows.Forms.CheckBox>(form, "_autoRunCheck").Checked = true;
                // A second prompt sent while the first awaits its reply is not sent.
                RunWithDialogs(() => System.Threading.Tasks.Task.WhenAll(Send("Crea la capa. [CW_ACCION]{\"tipo\":\"create_layer\",\"layer\":\"CW_IA_PRUEBA\",\"color\":3}[/CW_ACCION] [CW_ACCION]{sin tipo}[/CW_ACCION]"), Send("otra")));
                Assert.Equal(2, history.Count);
                Assert.Contains("[CW_ACCION]", history[1].Content);

                var providers = FieldOf<System.Windows.Forms.ComboBox>(form, "_providerCombo");
                providers.Items.Add("OPENAI"); providers.SelectedItem = "OPENAI";
                RunWithDialogs(() => (System.Threading.Tasks.Task)CallOn(form, "CheckApiKeyAsync", false));
                Assert.Equal("gpt-eco", FieldOf<System.Windows.Forms.ComboBox>(form, "_modelCombo").Text);
                using (var tr = Doc.Database.TransactionManager.StartTransaction())
                {
                    var layers = (LayerTable)tr.GetObject(Doc.Database.LayerTableId, OpenMode.ForRead);
                    Assert.True(layers.Has("CW_IA_PRUEBA"));
                    Assert.Equal(3, ((LayerTableRecord)tr.GetObject(layers["CW_IA_PRUEBA"], OpenMode.ForRead)).Color.ColorIndex);
                }
            }
            finally
            {
                form.Close();
                Environment.SetEnvironmentVariable("TORRINOR_AI_SERVER", null);
                server.Kill();
            }
        }

        [Fact]
        public void VersionWindowsShowTheInstalledVersionAndTheUpdateCheckReadsTheFeed()
        {
            Assert.Contains(UpdateForm.Version, RunWithDialogs(() => { ThemeManager.ShowModalInfo(); return System.Threading.Tasks.Task.CompletedTask; }));
            using (var form = new UpdateForm())
                Assert.Equal(UpdateForm.Version, FieldOf<System.Windows.Forms.Label>(form, "currentVersionLabel").Text);
            var server = StartLicenseServer();
            try
            {
                Environment.SetEnvironmentVariable("TORRINOR_UPDATE_URL", Environment.GetEnvironmentVariable("TORRINOR_LICENSE_SERVER") + "/actualizacion");
                var update = UpdateForm.FetchUpdateInfoAsync().GetAwaiter().GetResult();
                Assert.True(update.ShowBorder && update.ShowLabels);
                Assert.Equal("v2027.2.0", update.Subtitle);
                server.Kill(); server.WaitForExit();
                update = UpdateForm.FetchUpdateInfoAsync().GetAwaiter().GetResult();
                Assert.False(update.ShowBorder || update.ShowLabels);
            }
            finally
            {
                Environment.SetEnvironmentVariable("TORRINOR_UPDATE_URL", null);
                Environment.SetEnvironmentVariable("TORRINOR_LICENSE_SERVER", null);
                if (!server.HasExited) server.Kill();
            }
        }

        /// <summary>Closed rectangles on the given layers, made as the drawing's lots and land uses are.</summary>
        static ObjectId OnLayer(string layer, double x, double y, double w, double h)
        {
            var id = Rectangle(x, y, w, h);
            using (var tr = Doc.Database.TransactionManager.StartTransaction()) { ((Entity)tr.GetObject(id, OpenMode.ForWrite)).Layer = layer; tr.Commit(); }
            return id;
        }

        [Fact]
        public void ParcelScaleIsTheSmallestStandardScaleThatFitsTheOutlineOnTheSheet()
        {
            Answer(Rectangle(31000, 0, 130, 80).Handle.ToString());
            TableCommands.ReportPolylineScale();
            Assert.Equal(750, TableCommands.GetScaleValue());
        }

        [Fact]
        public void AreaTablesCountTheLandUsesInsideTheBoundaryAndReportABoundaryWithoutLots()
        {
            var boundary = Rectangle(32000, 0, 100, 100);
            OnLayer("PU", 32010, 10, 20, 20); OnLayer("PU", 32040, 10, 20, 20); OnLayer("PW", 32010, 50, 10, 10);
            Answer(boundary.Handle.ToString(), "32200,100");
            TableCommands.BuildPolylineTables();
            var tables = Entities<Table>(t => t.Position.X == 32200);
            Assert.Equal(new[] { 6, 7 }, tables.Select(t => t.NumRows).OrderBy(n => n));
            Assert.All(tables, t => Assert.Equal("GQ", t.Layer));

            Answer(Rectangle(33000, 0, 10, 10).Handle.ToString(), "33200,0");
            Assert.Contains("uY", Captured(TableCommands.BuildPolylineTables));
            Assert.Empty(Entities<Table>(t => t.Position.X == 33200));
        }

        [Fact]
        public void SummaryTablesDrawOneTablePerLotInsideTheBoundaryASummaryAndTheAreaTables()
        {
            var boundary = Rectangle(34000, 0, 100, 100);
            OnLayer("PU", 34010, 10, 20, 20); OnLayer("PU", 34040, 10, 20, 20); OnLayer("PU", 34500, 10, 20, 20);
            DrawingSettings.FirstLayerId(ObjectId.Null);
            InResourceModelLayout(() =>
            {
                Answer("34200,100", boundary.Handle.ToString());
                TableCommands.BuildSummaryTables();
            });
            var tables = Entities<Table>(t => t.Position.X >= 34200 && t.Position.X < 34300);
            Assert.Equal(2 + 1 + 2, tables.Count);
        }

        [Fact]
        public void LotTablesReportAnEmptySelection()
        {
            Answer("35000,0", "all");
            Assert.Contains("aeJ", Captured(TableCommands.BuildBomTables));
        }

        /// <summary>Saves a drawing holding one circle at the given path, as the plug-in's block and drawing files are.</summary>
        static void SaveDrawing(string path)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(path)));
            using (var db = new Database(true, true))
            {
                using (var tr = db.TransactionManager.StartTransaction())
                {
                    var ms = (BlockTableRecord)tr.GetObject(SymbolUtilityServices.GetBlockModelSpaceId(db), OpenMode.ForWrite);
                    var circle = new Circle(new Point3d(0, 0, 0), Vector3d.ZAxis, 5);
                    ms.AppendEntity(circle); tr.AddNewlyCreatedDBObject(circle, true); tr.Commit();
                }
                db.SaveAs(path, DwgVersion.Current);
            }
        }

        [Fact]
        public void FrameBlocksAreInsertedFromTheirFilesInAColumnBelowTheSheetCorner()
        {
            foreach (var file in new[] { "aCU", "aCV", "aCW", "aCX" }) SaveDrawing(Path.Combine("aCt", file));
            try
            {
                DrawingSettings.Width(40000); DrawingSettings.Height(280);
                LayoutBuilder.InsertFrameBlocks();
                var blocks = Entities<BlockReference>(b => b.Position.X == 40000);
                Assert.Equal(new[] { "aCu", "aCv", "aCw", "aCx" }, blocks.Select(b => b.Name));
                Assert.Equal(new[] { 244.0, 203, 135, 47 }, blocks.Select(b => b.Position.Y));
                Assert.All(blocks, b => Assert.Equal("Gl", b.Layer));
            }
            finally { Directory.Delete("aCt", true); }
        }

        [Fact]
        public void LayoutReportListsTheLayoutsOfTheDrawingsFoundAndReportsNoneFound()
        {
            Assert.Contains("ZV", RunWithDialogs(() => { TitleBlockDrawer.OpenLayoutReport(); return System.Threading.Tasks.Task.CompletedTask; }));
            SaveDrawing(Path.Combine("aCp", "Zt"));
            Directory.CreateDirectory(Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory));
            try
            {
                RunWithDialogs(() => { TitleBlockDrawer.OpenLayoutReport(); return System.Threading.Tasks.Task.CompletedTask; });
                Assert.True(TitleBlockDrawer.WriteLayoutReport(out var report, out _));
                var text = File.ReadAllText(report);
                Assert.Contains("ZXZt", text);
                Assert.Contains("ZYModelZy", text);
            }
            finally { Directory.Delete("aCp", true); }
        }

        [Fact]
        public void LinkCommandsHandTheirAddressToTheShellAndReportIt()
        {
            string dialogs = "";
            string output = Captured(() => dialogs = RunWithDialogs(() => { HelpLinks.OpenYoutubeChannel(); return System.Threading.Tasks.Task.CompletedTask; }));
            Assert.Contains("pB", output + dialogs);
        }

        [Fact]
        public void SheetLayoutRefusesAParcelThatIsNoLongerInTheDrawing()
        {
            var erased = Rectangle(42000, 0, 10, 10);
            using (var tr = Doc.Database.TransactionManager.StartTransaction()) { tr.GetObject(erased, OpenMode.ForWrite).Erase(); tr.Commit(); }
            Assert.False(TitleBlockDrawer.PlaceNorthArrow(new PageSettings { Anchor = erased }, out var message, out var layout));
            Assert.Contains("ya no está disponible", message);
            Assert.Equal("", layout);
        }

        [Fact]
        public void NorthLinkTurnsTheViewportToTheNorthBlockAndTagsBothAsLinked()
        {
            var viewport = new Viewport { CenterPoint = new Point3d(150, 100, 0), Width = 200, Height = 150, ViewCenter = new Point2d(43000, 50), CustomScale = 0.5, Number = 2 };
            BlockReference north;
            using (var tr = Doc.Database.TransactionManager.StartTransaction())
            {
                var blocks = (BlockTable)tr.GetObject(Doc.Database.BlockTableId, OpenMode.ForWrite);
                var definition = new BlockTableRecord { Name = "ET_NORTE_PRUEBA" };
                blocks.Add(definition); tr.AddNewlyCreatedDBObject(definition, true);
                north = new BlockReference(new Point3d(280, 180, 0), definition.ObjectId) { Rotation = 0.5 };
                var ms = (BlockTableRecord)tr.GetObject(SymbolUtilityServices.GetBlockModelSpaceId(Doc.Database), OpenMode.ForWrite);
                foreach (Entity e in new Entity[] { viewport, north }) { ms.AppendEntity(e); tr.AddNewlyCreatedDBObject(e, true); }
                tr.Commit();
            }
            TORRINOR.VinculoNorteGrilla.VincularNorteYViewport(Doc.Database, viewport.ObjectId, north.ObjectId, 0.05, 2.0, 250, false, true);
            Assert.Equal(0.5, viewport.TwistAngle, 6);
            Assert.Equal(viewport.Handle.ToString(), north.GetXDataForApplication(TORRINOR.VinculoNorteGrilla.NorthLinkTag).AsArray()[2].Value);
            Assert.Equal(north.Handle.ToString(), viewport.GetXDataForApplication(TORRINOR.VinculoNorteGrilla.NorthLinkTag).AsArray()[2].Value);
        }

        [Fact]
        public void LayerFilterAtStartIsAddedOnceAndAChangedExpressionIsReset()
        {
            LayerFilterTools.ApplyCwLayerFilterToActiveDocument();
            var tree = Doc.Database.LayerFilters;
            var filter = tree.Root.NestedFilters.Cast<Autodesk.AutoCAD.LayerManager.LayerFilter>().Single(f => f.Name == LayerFilterTools.BrandLabel);
            filter.FilterExpression = "NAME==\"OTRO*\"";
            Doc.Database.LayerFilters = tree;
            LayerFilterTools.ApplyCwLayerFilterToActiveDocument();
            var filters = Doc.Database.LayerFilters.Root.NestedFilters.Cast<Autodesk.AutoCAD.LayerManager.LayerFilter>().Where(f => f.Name == LayerFilterTools.BrandLabel).ToList();
            Assert.Equal("NAME==\"BELROREN*\"", Assert.Single(filters).FilterExpression);
        }

        [Fact]
        public void SheetStylesAreSavedAndReadBackByTheNextWindow()
        {
            ThemeManager.ShowCurrentPanel();
            var form = System.Windows.Forms.Application.OpenForms.OfType<SheetLayoutForm>().Single();
            FieldOf<System.Windows.Forms.TextBox>(form, "_hatchPatternBox").Text = "ANSI37";
            RunWithDialogs(() => { CallOn(form, "SaveStyles"); return System.Threading.Tasks.Task.CompletedTask; });
            form.Close();
            ThemeManager.ShowCurrentPanel();
            form = System.Windows.Forms.Application.OpenForms.OfType<SheetLayoutForm>().Single();
            try { Assert.Equal("ANSI37", FieldOf<System.Windows.Forms.TextBox>(form, "_hatchPatternBox").Text); }
            finally { form.Close(); }
        }

        [Fact]
        public void AppliedSheetStylesDimensionTheParcelWithTheirSizesColoursMarksAndModelHatch()
        {
            var parcel = Rectangle(44500, 0, 60, 30);
            ThemeManager.ShowCurrentPanel();
            var form = System.Windows.Forms.Application.OpenForms.OfType<SheetLayoutForm>().Single();
            void Set(string name, object value) => form.GetType().GetField(name, System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance).SetValue(form, value);
            List<Entity> Apply(string vertexHeight, short vertexColor, bool marks, bool hatch)
            {
                var before = new HashSet<ObjectId>(Entities<Entity>(e => true).Select(e => e.ObjectId));
                FieldOf<System.Windows.Forms.TextBox>(form, "_vertexHeightBox").Text = vertexHeight;
                Set("_vertexColor", vertexColor); Set("_angleColor", (short)4); Set("_hatchColor", (short)3);
                foreach (var check in new[] { "_vertexCircleCheck", "_vertexCircleFillCheck", "_showAnglesCheck" }) FieldOf<System.Windows.Forms.CheckBox>(form, check).Checked = marks;
                FieldOf<System.Windows.Forms.CheckBox>(form, "_hatchCheck").Checked = hatch;
                FieldOf<System.Windows.Forms.TextBox>(form, "_hatchPatternBox").Text = "ANSI37";
                FieldOf<System.Windows.Forms.TextBox>(form, "_hatchScaleBox").Text = "2";
                FieldOf<System.Windows.Forms.ComboBox>(form, "_vertexStyleCombo").Text = "TEST_VERTICES";
                FieldOf<System.Windows.Forms.ComboBox>(form, "_distanceStyleCombo").Text = "TEST_DISTANCIAS";
                FieldOf<System.Windows.Forms.TextBox>(form, "_angleArcRadiusBox").Text = "5.6"; Set("_angleArcColor", (short)2);
                RunWithDialogs(() => { CallOn(form, "ApplyStyles"); return System.Threading.Tasks.Task.CompletedTask; });
                return Entities<Entity>(e => !before.Contains(e.ObjectId));
            }
            try
            {
                InResourceModelLayout(() =>
                {
                    Answer(parcel.Handle.ToString());
                    RunWithDialogs(() => { CallOn(form, "PickPolyline"); return System.Threading.Tasks.Task.CompletedTask; });
                    var first = Apply("2.8", 1, true, true);
                    var second = Apply("5.6", 6, false, false);
                    var firstVertices = first.OfType<DBText>().Where(t => t.ColorIndex == 1).ToList();
                    var secondVertices = second.OfType<DBText>().Where(t => t.ColorIndex == 6).ToList();
                    Assert.Equal(4, firstVertices.Count);
                    Assert.Equal(4, secondVertices.Count);
                    Assert.Equal(2 * firstVertices[0].Height, secondVertices[0].Height, 6);
                    Assert.Equal(4, first.OfType<Circle>().Count());
                    Assert.Equal(4, first.OfType<DBText>().Count(t => t.ColorIndex == 4));
                    Assert.All(firstVertices, t => Assert.Equal("TEST_VERTICES", t.TextStyleName));
                    Assert.Equal(4, first.OfType<DBText>().Count(t => t.TextStyleName == "TEST_DISTANCIAS"));
                    // Each corner's arc has twice the vertex text's height (5.6 mm against 2.8 mm) and spans its right angle.
                    var arcs = first.OfType<Arc>().ToList();
                    Assert.Equal(4, arcs.Count);
                    Assert.All(arcs, a => { Assert.Equal(2 * firstVertices[0].Height, a.Radius, 6); Assert.Equal(2, a.ColorIndex); Assert.Equal(Math.PI / 2, a.TotalAngle, 6); });
                    var parcelHatch = Assert.Single(first.OfType<Hatch>(), h => h.PatternName == "ANSI37");
                    Assert.Equal(2.0, parcelHatch.PatternScale);
                    Assert.Equal(3, parcelHatch.ColorIndex);
                    Assert.Equal(1800.0, parcelHatch.Area, 6);
                    Assert.Equal(4, first.OfType<Hatch>().Count(h => h.Area < 1800));
                    Assert.Empty(second.OfType<Circle>());
                    Assert.Empty(second.OfType<Arc>());
                    Assert.Empty(second.OfType<Hatch>());
                    Assert.DoesNotContain(second.OfType<DBText>(), t => t.ColorIndex == 4);
                });
            }
            finally { form.Close(); }
        }

        [Fact]
        public void ParcelDataWindowPreviewsAndSavesARowPerVertexOfTheCapturedParcel()
        {
            var parcel = Rectangle(44000, 100, 30, 20);
            var form = new MainForm3();
            var file = Path.GetTempFileName();
            try
            {
                form.Show();
                Answer(parcel.Handle.ToString());
                InResourceModelLayout(() => RunWithDialogs(() => { CallOn(form, "CaptureOnly"); return System.Threading.Tasks.Task.CompletedTask; }));
                var grid = FieldOf<System.Windows.Forms.DataGridView>(form, "grid");
                Assert.Equal(4, grid.Rows.Count);
                Assert.True(PolygonReport.ExportCsv(FieldOf<GeometryEntry>(form, "table"), FieldOf<ToolOptions>(form, "presets"), file, out var detail), detail);
                Assert.Equal(1 + 4 + 1, File.ReadAllLines(file).Length);
            }
            finally { form.Close(); File.Delete(file); }
        }

        [Fact]
        public void DrawingStandardsCreateTheLayersAndStylesOnceAndKeepAChangedLayer()
        {
            TextAndTableSetup.BuildDrawingStandards();
            using (var tr = Doc.Database.TransactionManager.StartTransaction())
            {
                var layers = (LayerTable)tr.GetObject(Doc.Database.LayerTableId, OpenMode.ForRead);
                var layer = (LayerTableRecord)tr.GetObject(layers[Resources.ResourceStrings.PU()], OpenMode.ForWrite);
                Assert.Equal(152, layer.Color.ColorIndex);
                layer.Color = Autodesk.AutoCAD.Colors.Color.FromColorIndex(Autodesk.AutoCAD.Colors.ColorMethod.ByAci, 3);
                Assert.True(((TextStyleTable)tr.GetObject(Doc.Database.TextStyleTableId, OpenMode.ForRead)).Has(Resources.ResourceStrings.GN()));
                Assert.True(((DBDictionary)tr.GetObject(Doc.Database.TableStyleDictionaryId, OpenMode.ForRead)).Contains(Resources.ResourceStrings.PZ()));
                tr.Commit();
            }
            TextAndTableSetup.BuildDrawingStandards();
            using (var tr = Doc.Database.TransactionManager.StartTransaction())
            {
                var layers = (LayerTable)tr.GetObject(Doc.Database.LayerTableId, OpenMode.ForRead);
                Assert.Equal(3, ((LayerTableRecord)tr.GetObject(layers[Resources.ResourceStrings.PU()], OpenMode.ForRead)).Color.ColorIndex);
            }
        }

        [Fact]
        public void KmlExportWritesAClosedRingPerEntityPlusTheWindowFrameAndRefusesAnEmptyWindow()
        {
            ObjectId parcel = Rectangle(278500, 8667000, 40, 25);
            var options = new SheetOptions { Title = "predio", Priority = 18, IsVisible = true, Origin = new Point3d(278490, 8666990, 0), Extent = new Point3d(278550, 8667030, 0), Entities = new List<ObjectId> { parcel } };
            string target = Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".kml");
            Assert.True(GeoExporter.ExportDrawingToFile(options, target, out string path, out string message), message);
            // The KML names and number formats are resources whose text is not in this source, so
            // the check reads the structure the export builds through those same accessors.
            var kml = System.Xml.Linq.XDocument.Load(path);
            var placemarks = kml.Descendants().Where(e => e.Name.LocalName == Resources.ResourceStrings.PlacemarkElementName()).ToList();
            Assert.Equal(2, placemarks.Count);
            string ring = placemarks[0].Descendants().Single(e => e.Name.LocalName == Resources.ResourceStrings.CoordinatesElementName()).Value;
            Assert.Equal(5, ring.Split(new[] { Resources.ResourceStrings.CoordinateSuffix() }, StringSplitOptions.None).Length - 1);
            options.Entities = new List<ObjectId>();
            options.IsLocked = false;
            Assert.False(GeoExporter.ExportDrawingToFile(options, target, out _, out message));
        }

        [Fact]
        public void ShapefileExportWritesTheOuterRingOfACounterClockwiseParcelClockwise()
        {
            ObjectId parcel = Rectangle(278600, 8667000, 40, 25);
            var options = new SheetOptions { Entities = new List<ObjectId> { parcel } };
            string target = Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".shp");
            Assert.True(GeoExporter.ExportShapefiles(options, target, out _, out string message), message);
            // The first record's points start after the file header, the record header and the
            // polygon's type, box, counts and part index.
            byte[] shp = File.ReadAllBytes(target);
            int count = BitConverter.ToInt32(shp, 148);
            double X(int i) => BitConverter.ToDouble(shp, 156 + 16 * i);
            double Y(int i) => BitConverter.ToDouble(shp, 164 + 16 * i);
            double twiceArea = 0;
            for (int i = 0; i + 1 < count; i++)
                twiceArea += X(i) * Y(i + 1) - X(i + 1) * Y(i);
            Assert.Equal(5, count);
            Assert.Equal(-2000, twiceArea, 3);
        }

        [Fact]
        public void NumberLotTextsNumbersTheBlocksOfEachLotInsideThePickedAreaFromOne()
        {
            ObjectId area = Rectangle(9000, 0, 100, 50);
            ObjectId lot = Rectangle(9000, 0, 50, 50), block1 = Rectangle(9005, 5, 20, 20), block2 = Rectangle(9025, 25, 20, 20), outside = Rectangle(9060, 5, 20, 20);
            using (var tr = Doc.Database.TransactionManager.StartTransaction())
            {
                ((Entity)tr.GetObject(lot, OpenMode.ForWrite)).Layer = "CYLAVEL_LOTE";
                foreach (var id in new[] { block1, block2, outside }) ((Entity)tr.GetObject(id, OpenMode.ForWrite)).Layer = "CYLAVEL_MANZANA";
                tr.Commit();
            }
            Answer(area.Handle.ToString());
            LotTools.NumberLotTexts();
            var numbers = Entities<DBText>(t => t.Layer == LotTools.LotNumberLayer && t.Position.X > 9000 && t.Position.X < 9100).ToDictionary(t => t.TextString, t => t.Position);
            Assert.Equal(2, numbers.Count);
            Assert.InRange(numbers["1"].X, 9014.9, 9015.1);
            Assert.InRange(numbers["2"].Y, 34.9, 35.1);
            Answer(outside.Handle.ToString());
            Assert.Contains("no contiene", Captured(LotTools.NumberLotTexts));
        }

        [Fact]
        public void UnitConverterConvertsLengthsAndAreasAndRefusesMixingThem()
        {
            Assert.Equal(10000.0, UnitsForm.Convert(1, "ha", "m2"));
            Assert.InRange(UnitsForm.Convert(100, "ft", "m").Value, 30.4799, 30.4801);
            Assert.InRange(UnitsForm.Convert(1, "acre", "ha").Value, 0.40468, 0.40469);
            Assert.Null(UnitsForm.Convert(1, "m", "m2"));
        }

        [Fact]
        public void BaseTemplatesAreCreatedOnceForEveryProductAndReportThenSkipped()
        {
            string sheets = TemplateCatalog.EnsureSflpFolder(), documents = TemplateCatalog.EnsureDocxFolder();
            foreach (var product in TemplateCatalog.Products) File.Delete(Path.Combine(sheets, product.GetViasFolder() + Resources.ResourceStrings.aAW()));
            foreach (string report in new[] { Resources.ResourceStrings.aAx(), Resources.ResourceStrings.aAY(), Resources.ResourceStrings.aAy(), Resources.ResourceStrings.Ya(), Resources.ResourceStrings.Vo() })
                File.Delete(Path.Combine(documents, report + Resources.ResourceStrings.bp()));
            RunWithDialogs(() => { TitleBlockDrawer.RunBatch(); return System.Threading.Tasks.Task.CompletedTask; });
            var created = TemplateCatalog.Products.Select(p => Path.Combine(sheets, p.GetViasFolder() + Resources.ResourceStrings.aAW())).ToList();
            Assert.All(created, path => Assert.True(File.Exists(path), path));
            Assert.Contains(File.ReadAllLines(created[0]), line => line.Contains("Paper_Space") || line.Contains("Layout") || line.Contains("Line"));
            DateTime stamp = File.GetLastWriteTimeUtc(created[0]);
            RunWithDialogs(() => { TitleBlockDrawer.RunBatch(); return System.Threading.Tasks.Task.CompletedTask; });
            Assert.Equal(stamp, File.GetLastWriteTimeUtc(created[0]));
        }

        [Fact]
        public void DocumentTemplateResetKeepsASettingsFileItCannotReadAndReportsIt()
        {
            string path = (string)typeof(TemplateCatalog).GetField("ConfigFilePath", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Static).GetValue(null);
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            File.WriteAllText(path, "{ \"Personalizadas\": ");
            try
            {
                Assert.False(TemplateCatalog.ResetMemoryTemplate("MEMORIA", out _));
                Assert.Equal("{ \"Personalizadas\": ", File.ReadAllText(path));
            }
            finally { File.Delete(path); }
            Assert.True(TemplateCatalog.ResetMemoryTemplate("MEMORIA", out string message), message);
            Assert.True(TemplateCatalog.LoadTemplateConfig().MemoriasPersonalizadas.ContainsKey("MEMORIA"));
            File.Delete(path);
        }

        [Fact]
        public void IndependenceTableGivesAdjacentLotsTheSameNumberForTheirSharedVertices()
        {
            InResourceModelLayout(() =>
            {
                ObjectId first = Rectangle(11000, 0, 40, 20), second = Rectangle(11040, 0, 30, 20);
                int before = Entities<Table>(t => true).Count;
                Answer("11000,100", first.Handle.ToString(), second.Handle.ToString(), "");
                TableExporter.Export();
                var tables = Entities<Table>(t => true).Skip(before).ToList();
                Assert.Equal(3, tables.Count);
                string[] Labels(Table t) => Enumerable.Range(2, t.Rows.Count - 2).Select(r => t.Cells[r, 0].TextString).ToArray();
                var a = Labels(tables[0]); var b = Labels(tables[1]);
                Assert.Equal(4, a.Length);
                Assert.Equal(4, b.Length);
                Assert.Equal(2, a.Intersect(b).Count());
                Assert.Equal(6, a.Union(b).Distinct().Count());
                Assert.Equal(2, tables[2].Rows.Count - 3);
            });
        }

        [Fact]
        public void PlanLayoutIsNamedAfterTheLotNumberInsideTheBoundaryAndIsNotMadeTwice()
        {
            InResourceModelLayout(() =>
            {
                DrawingSettings.FirstLayerId(ObjectId.Null);
                ObjectId boundary = Rectangle(12000, 0, 60, 40);
                using (var tr = Doc.Database.TransactionManager.StartTransaction())
                {
                    var ms = (BlockTableRecord)tr.GetObject(SymbolUtilityServices.GetBlockModelSpaceId(Doc.Database), OpenMode.ForWrite);
                    var number = new DBText { TextString = " 17 ", Position = new Point3d(12030, 20, 0), Layer = Resources.ResourceStrings.PV() };
                    ms.AppendEntity(number); tr.AddNewlyCreatedDBObject(number, true); tr.Commit();
                }
                Answer(boundary.Handle.ToString());
                LayoutBuilder.CreateFirstLayout();
                string name = Resources.ResourceStrings.aCy() + "17";
                Assert.True(LayoutManager.Current.LayoutExists(name));
                using (var tr = Doc.Database.TransactionManager.StartTransaction())
                {
                    var layout = (Layout)tr.GetObject(LayoutManager.Current.GetLayoutId(name), OpenMode.ForRead);
                    var space = (BlockTableRecord)tr.GetObject(layout.BlockTableRecordId, OpenMode.ForRead);
                    Assert.NotEmpty(space.Cast<ObjectId>().Select(id => tr.GetObject(id, OpenMode.ForRead)).OfType<Viewport>());
                }
                LayoutManager.Current.CurrentLayout = Resources.ResourceStrings.ak();
                Assert.Contains(name, Captured(LayoutBuilder.CreateFirstLayout));
                DrawingSettings.FirstLayerId(ObjectId.Null);
            });
        }

        [Fact]
        public void TheCommandsWindowsOpenAndAreNotOpenedTwice()
        {
            var opened = new List<string>();
            foreach (var (show, type) in new (Action, Type)[]
            {
                (ThemeManager.ShowHelpDialog, typeof(EstimatorForm)), (() => ThemeManager.ShowMainDialog(0), typeof(LotSplitForm)),
                (() => ThemeManager.ShowSflpPanel(true, 0), typeof(SheetLayoutForm)), (ThemeManager.ShowSecondaryDialog, typeof(EarthForm)),
                (ThemeManager.ShowProfileDialog, typeof(UnitsForm)), (ThemeManager.ShowTooltipDialog, typeof(MainForm2)),
                (ThemeManager.ShowImportDialog, typeof(MainForm3)), (ThemeManager.ShowAboutDialog, typeof(MainForm4)),
            })
            {
                show();
                var form = System.Windows.Forms.Application.OpenForms.Cast<System.Windows.Forms.Form>().SingleOrDefault(f => f.GetType() == type);
                Assert.True(form != null, type.Name);
                Assert.True(form.Visible && form.Controls.Count > 0, type.Name);
                show();
                Assert.Single(System.Windows.Forms.Application.OpenForms.Cast<System.Windows.Forms.Form>(), f => f.GetType() == type);
                form.Close();
            }
        }

        [Fact]
        public void ParcelDataDrawsVertexMarksInteriorAnglesAndTheDataTable()
        {
            ObjectId parcel = Rectangle(13000, 0, 40, 25);
            int tables = Entities<Table>(t => true).Count;
            Answer(parcel.Handle.ToString(), "13000,0", "2", "13100,0");
            ParcelPlotter.DrawParcel();
            Assert.Equal(4, Entities<Circle>(c => c.Layer == Resources.ResourceStrings.VertexLayerName() && c.Center.X >= 13000 && c.Center.X <= 13040).Count);
            var angles = Entities<Point3AngularDimension>(d => d.CenterPoint.X >= 13000 && d.CenterPoint.X <= 13040);
            Assert.Equal(4, angles.Count);
            Assert.All(angles, d => Assert.InRange(d.Measurement, Math.PI / 2 - 1e-9, Math.PI / 2 + 1e-9));
            Assert.Equal(tables + 1, Entities<Table>(t => true).Count);
        }

        [Fact]
        public void SubdivisionDataMarksEachVertexSharedByAdjacentLotsOnce()
        {
            // The job works in the layout whose name is the resource LayoutName(); the stand-in's drawing gets one.
            if (!LayoutManager.Current.LayoutExists(Resources.ResourceStrings.LayoutName())) LayoutManager.Current.CreateLayout(Resources.ResourceStrings.LayoutName());
            try
            {
                ObjectId first = Rectangle(14000, 0, 40, 20), second = Rectangle(14040, 0, 30, 20);
                Answer("2", "2", "14200,0", first.Handle.ToString(), "14000,0", second.Handle.ToString());
                ParcelPlotter.DrawParcelSequence();
                var marks = Entities<Circle>(c => c.Layer == Resources.ResourceStrings.VertexLayerName() && c.Center.X >= 14000 && c.Center.X <= 14070);
                Assert.Equal(6, marks.Count);
                Assert.Equal(6, marks.Select(c => (c.Center.X, c.Center.Y)).Distinct().Count());
            }
            finally
            {
                LayoutManager.Current.CurrentLayout = "Model";
            }
        }

        [Fact]
        public void LotDivisionWindowDividesThePickedLotIntoPartsWhoseAreasSumToIt()
        {
            ObjectId parcel = Rectangle(15000, 0, 60, 30);
            int before = Entities<Polyline>(p => p.Closed).Count;
            var form = new LotSplitForm(0);
            try
            {
                form.Show();
                T Field<T>(string name) => FieldOf<T>(form, name);
                void Call(string name, params object[] args) => CallOn(form, name, args);
                Answer(parcel.Handle.ToString(), "15030,0");
                string dialogs = RunWithDialogs(() => { Call("PickLot"); return System.Threading.Tasks.Task.CompletedTask; });
                Assert.NotNull(Field<object>("_lot"));
                Field<System.Windows.Forms.TextBox>("_countTextBox").Text = "3";
                dialogs += RunWithDialogs(() => { Call("RecalculateSublots"); Call("ExecuteSubdivision", true, false); return System.Threading.Tasks.Task.CompletedTask; });
                var lots = Entities<Polyline>(p => p.Closed && p.ObjectId != parcel && p.GeometricExtents.MinPoint.X >= 14999.9 && p.GeometricExtents.MaxPoint.X <= 15060.1 && p.GeometricExtents.MaxPoint.Y <= 30.1);
                Assert.True(lots.Count == 3, dialogs + " lots=" + lots.Count);
                Assert.InRange(lots.Sum(p => p.Area), 1799.9, 1800.1);
                Assert.All(lots, p => Assert.InRange(p.Area, 599.9, 600.1));
                // The vertex tables list the rectangular lots clockwise; every corner reads as its interior 90°.
                Answer("15000,-100");
                RunWithDialogs(() => { Call("DrawAreaTable"); return System.Threading.Tasks.Task.CompletedTask; });
                var vertexTables = Entities<Table>(t => t.Layer == "CYLAVEL_TABLAS_LD" && t.Position.X == 15000);
                Assert.Equal(4, vertexTables.Count);
                Assert.All(vertexTables, t => Assert.All(Enumerable.Range(2, 4), r => Assert.Equal("90°00'00\"", t.Cells[r, 3].TextString)));
                // A blank name typed into a row and left for the next cell, which opens its editor at once, gives the old name back.
                var grid = Field<System.Windows.Forms.DataGridView>("_sublotGrid");
                object name = grid.Rows[0].Cells[0].Value;
                grid.CurrentCell = grid.Rows[0].Cells[0];
                grid.EditingControl.Text = "";
                grid.CurrentCell = grid.Rows[1].Cells[0];
                RunWithDialogs(() => System.Threading.Tasks.Task.Delay(300));
                Assert.Equal(name, grid.Rows[0].Cells[0].Value);
            }
            finally { form.Close(); }
        }

        [Fact]
        public void LotDivisionByAreaCutsLotsOfTheTypedAreaAndLeavesTheRemainder()
        {
            ObjectId parcel = Rectangle(16000, 0, 60, 30);
            var form = new LotSplitForm(0);
            try
            {
                form.Show();
                Answer(parcel.Handle.ToString(), "16030,0");
                RunWithDialogs(() => { CallOn(form, "PickLot"); return System.Threading.Tasks.Task.CompletedTask; });
                CallOn(form, "SelectMode", 1);
                FieldOf<System.Windows.Forms.TextBox>(form, "_valueTextBox").Text = "500";
                FieldOf<System.Windows.Forms.ComboBox>(form, "_repeatCombo").SelectedIndex = 1;
                string dialogs = RunWithDialogs(() => { CallOn(form, "RecalculateSublots"); CallOn(form, "ExecuteSubdivision", true, false); return System.Threading.Tasks.Task.CompletedTask; });
                var areas = Entities<Polyline>(p => p.Closed && p.ObjectId != parcel && p.GeometricExtents.MinPoint.X >= 15999.9 && p.GeometricExtents.MaxPoint.X <= 16060.1 && p.GeometricExtents.MaxPoint.Y <= 30.1)
                    .Select(p => Math.Round(p.Area, 1)).OrderBy(a => a).ToList();
                Assert.True(areas.SequenceEqual(new[] { 300.0, 500, 500, 500 }), dialogs + string.Join(" ", areas));
            }
            finally { form.Close(); }
        }

        [Fact]
        public void StreetCutThroughTheMiddleReportsTheTwoResidualPiecesAndTheirArea()
        {
            ObjectId parcel = Rectangle(16500, 0, 60, 30);
            var form = new LotSplitForm(0);
            try
            {
                form.Show();
                Answer(parcel.Handle.ToString(), "16530,0");
                RunWithDialogs(() => { CallOn(form, "PickLot"); return System.Threading.Tasks.Task.CompletedTask; });
                FieldOf<System.Windows.Forms.TextBox>(form, "_cutValueTextBox").Text = "6";
                Answer("");
                string dialogs = RunWithDialogs(() => { CallOn(form, "CutLot"); return System.Threading.Tasks.Task.CompletedTask; });
                string info = FieldOf<System.Windows.Forms.Label>(form, "_lotInfoLabel").Text;
                Assert.True(info.Contains("Área residual: 720 m2 en 2 poligonos. Áreas seccionadas: 1440 m2."), dialogs + info);
            }
            finally { form.Close(); }
        }

        [Fact]
        public void DivisionSettingsAreSavedAndReadBackByTheNextWindow()
        {
            var form = new LotSplitForm(2);
            string saved;
            try
            {
                form.Show();
                var prefix = FieldOf<System.Windows.Forms.TextBox>(form, "_labelPrefixTextBox");
                saved = "MZ-" + Guid.NewGuid().ToString("N").Substring(0, 4);
                prefix.Text = saved;
                RunWithDialogs(() => { CallOn(form, "SaveSettings"); return System.Threading.Tasks.Task.CompletedTask; });
            }
            finally { form.Close(); }
            Assert.Equal(saved, LotSplitHelper.LoadConfig().PrefijoDefecto);
            var next = new LotSplitForm(2);
            try
            {
                Assert.Equal(saved, FieldOf<System.Windows.Forms.TextBox>(next, "_labelPrefixTextBox").Text);
            }
            finally { next.Close(); }
        }

        [Fact]
        public void DatumWindowConvertsACoordinateFileBesideIt()
        {
            string input = Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".csv");
            File.WriteAllLines(input, new[] { "P1,278500,8667000,100", "P2,278540,8667025,101" });
            var form = new EstimatorForm();
            try
            {
                form.Show();
                FieldOf<System.Windows.Forms.TextBox>(form, "filePathTextBox").Text = input;
                string dialogs = RunWithDialogs(() => { CallOn(form, "ConvertFile"); return System.Threading.Tasks.Task.CompletedTask; });
                string output = Path.Combine(Path.GetDirectoryName(input), Path.GetFileNameWithoutExtension(input) + "_convertido.csv");
                Assert.True(File.Exists(output), dialogs);
                var rows = File.ReadAllLines(output).Skip(1).Select(l => l.Split(',')).ToList();
                Assert.StartsWith("PUNTO,", File.ReadAllLines(output)[0]);
                Assert.Equal(new[] { "P1", "P2" }, rows.Select(r => r[0]));
                double dx = double.Parse(rows[1][1], System.Globalization.CultureInfo.InvariantCulture) - double.Parse(rows[0][1], System.Globalization.CultureInfo.InvariantCulture);
                Assert.InRange(dx, 39.9, 40.1);
                Assert.Equal("101.0000", rows[1][3]);
            }
            finally { form.Close(); }
        }

        [Fact]
        public void BrowserWindowsOpenOnTheAddressTheirCommandAsksFor()
        {
            IEnumerable<System.Windows.Forms.Control> All(System.Windows.Forms.Control c) => new[] { c }.Concat(c.Controls.Cast<System.Windows.Forms.Control>().SelectMany(All));
            foreach (var (show, type, address) in new (Action, Type, string)[]
            {
                (ThemeManager.ShowReportDialog, typeof(BrowserForm), "https://sarp.example/busqueda"),
                (ThemeManager.ShowLogDialog, typeof(MainForm5), Resources.ResourceStrings.MapHomeUrl()),
            })
            {
                show();
                var form = System.Windows.Forms.Application.OpenForms.Cast<System.Windows.Forms.Form>().Single(f => f.GetType() == type);
                for (int i = 0; i < 50 && All(form).OfType<Microsoft.Web.WebView2.WinForms.WebView2>().Single().CoreWebView2?.Source == null; i++) { System.Windows.Forms.Application.DoEvents(); System.Threading.Thread.Sleep(10); }
                Assert.Equal(address, All(form).OfType<Microsoft.Web.WebView2.WinForms.WebView2>().Single().CoreWebView2.Source);
                form.Close();
            }
        }
    }
}

// Stand-in for the CAD host's application services (Autodesk.AutoCAD.ApplicationServices): one open
// document over the in-memory drawing, system variables in a table, dialogs shown with WinForms.
// Not the host; the stand-in host program (stubs/Host) drives it.
using System;
using System.Collections;
using System.Collections.Generic;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;

namespace Autodesk.AutoCAD.ApplicationServices
{
    public enum DocumentLockMode { NotLocked = 0, Read = 1, Write = 2, ProtectedAutoWrite = 4, AutoWrite = 8, ExclusiveWrite = 16 }

    public sealed class DocumentLock : IDisposable { public void Dispose() { } }

    public class CommandEventArgs : EventArgs
    {
        public CommandEventArgs(string name) { GlobalCommandName = name; }
        public string GlobalCommandName { get; }
    }
    public delegate void CommandEventHandler(object sender, CommandEventArgs e);

    public class Document
    {
        public Document(Database db, string name) { Database = db; Name = name; Editor = new Editor(this); }
        public Database Database { get; }
        public Editor Editor { get; }
        public MainWindowStandIn Window { get; } = new MainWindowStandIn();
        public string Name { get; internal set; }
        public bool IsDisposed => false;
        public string CommandInProgress { get; internal set; } = "";
        public event CommandEventHandler CommandWillStart;
        public event CommandEventHandler CommandEnded;
        public event CommandEventHandler CommandCancelled;
        public event EventHandler BeginDocumentClose;
        /// <summary>
        /// No lock is taken: both overloads return a lock whose Dispose does nothing, whereas
        /// AutoCAD locks the document until the lock is disposed.
        /// </summary>
        public DocumentLock LockDocument() => new DocumentLock();
        public DocumentLock LockDocument(DocumentLockMode mode, string globalCommandName, string localCommandName, bool promptIfFails) => new DocumentLock();
        /// <summary>Queues the text as if typed on the command line; the stand-in host runs it after the current command.</summary>
        public void SendStringToExecute(string command, bool activate, bool wrapUpInactiveDoc, bool echoCommand) => Application.Pending.Enqueue(command);
        public void Save() => Database.SaveAs(Name, DwgVersion.Current);
        /// <summary>
        /// Does nothing here; AutoCAD closes the document without saving it.
        /// </summary>
        public void CloseAndDiscard() { }
        public object UserData { get; } = new Hashtable();
        internal void RaiseCommand(string name, bool start)
        {
            CommandInProgress = start ? name : "";
            (start ? CommandWillStart : CommandEnded)?.Invoke(this, new CommandEventArgs(name));
        }
    }

    public class DocumentCollectionEventArgs : EventArgs
    {
        public DocumentCollectionEventArgs(Document d) { Document = d; }
        public Document Document { get; }
    }
    public delegate void DocumentCollectionEventHandler(object sender, DocumentCollectionEventArgs e);

    public class DocumentCollection : IEnumerable
    {
        readonly List<Document> docs = new List<Document>();
        public Document MdiActiveDocument { get; set; }
        public int Count => docs.Count;
        public bool IsApplicationContext => false;
        public event DocumentCollectionEventHandler DocumentCreated;
        public event DocumentCollectionEventHandler DocumentActivated;
        public event DocumentCollectionEventHandler DocumentToBeDestroyed;
        /// <summary>
        /// The template name is ignored, so each new document gets the default drawing.
        /// </summary>
        public Document Add(string template)
        {
            var db = new Database(true, false);
            var d = new Document(db, "Drawing" + (docs.Count + 1) + ".dwg");
            docs.Add(d); MdiActiveDocument = d; HostApplicationServices.WorkingDatabase = db;
            DocumentCreated?.Invoke(this, new DocumentCollectionEventArgs(d));
            DocumentActivated?.Invoke(this, new DocumentCollectionEventArgs(d));
            return d;
        }
        public Document Open(string fileName) => Open(fileName, false);
        /// <summary>
        /// forReadOnly is ignored, and ReadDwgFile only checks that the file exists, so the opened
        /// document holds the default drawing rather than the file's contents.
        /// </summary>
        public Document Open(string fileName, bool forReadOnly)
        {
            var db = new Database(false, true);
            db.ReadDwgFile(fileName, FileOpenMode.OpenForReadAndAllShare, true, null);
            var d = new Document(db, fileName);
            docs.Add(d); MdiActiveDocument = d; HostApplicationServices.WorkingDatabase = db;
            DocumentCreated?.Invoke(this, new DocumentCollectionEventArgs(d));
            DocumentActivated?.Invoke(this, new DocumentCollectionEventArgs(d));
            return d;
        }
        public IEnumerator GetEnumerator() => docs.GetEnumerator();
    }

    public class SystemVariableChangedEventArgs : EventArgs
    {
        public SystemVariableChangedEventArgs(string name) { Name = name; }
        public string Name { get; }
        public bool Changed => true;
    }
    public delegate void SystemVariableChangedEventHandler(object sender, SystemVariableChangedEventArgs e);

    public class MainWindowStandIn
    {
        /// <summary>
        /// Always zero here rather than the host's window handle.
        /// </summary>
        public IntPtr Handle => IntPtr.Zero;
        public void Focus() { }
        public string Text { get; set; } = "CAD host stand-in";
        public System.Windows.Forms.IWin32Window AsWindow => null;
    }

    public static class Application
    {
        internal static readonly Queue<string> Pending = new Queue<string>();
        /// <summary>Commands queued by SendStringToExecute, taken by the stand-in host.</summary>
        public static string TakePendingCommand() => Pending.Count > 0 ? Pending.Dequeue() : null;

        public static DocumentCollection DocumentManager { get; } = new DocumentCollection();
        public static MainWindowStandIn MainWindow { get; } = new MainWindowStandIn();
        public static event EventHandler Idle;
        public static event SystemVariableChangedEventHandler SystemVariableChanged;
        public static event EventHandler QuitWillStart;
        /// <summary>Called by the stand-in host when it is waiting for input, as the CAD host does when idle.</summary>
        public static void RaiseIdle() => Idle?.Invoke(null, EventArgs.Empty);

        static readonly Dictionary<string, object> vars = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase)
        {
            ["CLAYER"] = "0", ["OSMODE"] = (short)0, ["ORTHOMODE"] = (short)0, ["LUNITS"] = (short)2, ["LUPREC"] = (short)4,
            ["AUNITS"] = (short)0, ["AUPREC"] = (short)0, ["ANGBASE"] = 0.0, ["ANGDIR"] = (short)0, ["INSUNITS"] = (short)6,
            ["TEXTSIZE"] = 2.5, ["DIMSCALE"] = 1.0, ["CMDECHO"] = (short)1, ["FILEDIA"] = (short)1, ["TILEMODE"] = (short)1,
            ["PDMODE"] = (short)0, ["PDSIZE"] = 0.0, ["LTSCALE"] = 1.0, ["CTAB"] = "Model", ["DWGPREFIX"] = "", ["DWGNAME"] = "Drawing1.dwg",
            ["VIEWCTR"] = new Geometry.Point3d(0, 0, 0), ["VIEWSIZE"] = 100.0, ["SCREENSIZE"] = new Geometry.Point2d(1000, 700),
            ["PICKFIRST"] = (short)1, ["BLIPMODE"] = (short)0, ["HIGHLIGHT"] = (short)1, ["DYNMODE"] = (short)0, ["COLORTHEME"] = (short)0,
            ["MEASUREMENT"] = (short)1, ["LOCALE"] = "ESP", ["ACADVER"] = "25.0s (stand-in)", ["PSLTSCALE"] = (short)1,
        };

        public static object GetSystemVariable(string name)
        {
            if (string.Equals(name, "CLAYER", StringComparison.OrdinalIgnoreCase) && DocumentManager.MdiActiveDocument?.Database.Clayer.IsValid == true)
                return ((SymbolTableRecord)DocumentManager.MdiActiveDocument.Database.Clayer.Obj).Name;
            // An unknown name gives null in this stub, unlike AutoCAD, which throws.
            return vars.TryGetValue(name, out var v) ? v : null;
        }

        public static void SetSystemVariable(string name, object value)
        {
            // Any name and any value type are stored, unlike AutoCAD, which throws for an unknown
            // name or a value of the wrong type.
            vars[name] = value;
            SystemVariableChanged?.Invoke(null, new SystemVariableChangedEventArgs(name));
        }

        public static System.Windows.Forms.DialogResult ShowModalDialog(System.Windows.Forms.Form form) => form.ShowDialog();
        public static System.Windows.Forms.DialogResult ShowModalDialog(System.Windows.Forms.IWin32Window owner, System.Windows.Forms.Form form) => form.ShowDialog(owner);
        /// <summary>
        /// persist is ignored, so no dialog size or position is remembered between showings as
        /// AutoCAD does.
        /// </summary>
        public static System.Windows.Forms.DialogResult ShowModalDialog(System.Windows.Forms.IWin32Window owner, System.Windows.Forms.Form form, bool persist) => form.ShowDialog(owner);
        public static void ShowModelessDialog(System.Windows.Forms.Form form) => form.Show();
        public static void ShowModelessDialog(System.Windows.Forms.IWin32Window owner, System.Windows.Forms.Form form) => form.Show(owner);
        public static bool? ShowModalWindow(System.Windows.Window window) => window.ShowDialog();
        /// <summary>
        /// Writes the message to the console instead of showing a message box.
        /// </summary>
        public static void ShowAlertDialog(string message) => Console.WriteLine("[alert] " + message);
        public static void DoEvents() => System.Windows.Forms.Application.DoEvents();
        public static void UpdateScreen() { }
        public static string Version => "25.0";
    }
}

namespace Autodesk.AutoCAD.ApplicationServices.Core
{
    /// <summary>Same services as ApplicationServices.Application, under the name the host's core assembly uses.</summary>
    public static class Application
    {
        public static DocumentCollection DocumentManager => ApplicationServices.Application.DocumentManager;
        public static MainWindowStandIn MainWindow => ApplicationServices.Application.MainWindow;
        public static event EventHandler Idle { add => ApplicationServices.Application.Idle += value; remove => ApplicationServices.Application.Idle -= value; }
        public static event SystemVariableChangedEventHandler SystemVariableChanged { add => ApplicationServices.Application.SystemVariableChanged += value; remove => ApplicationServices.Application.SystemVariableChanged -= value; }
        public static object GetSystemVariable(string name) => ApplicationServices.Application.GetSystemVariable(name);
        public static void SetSystemVariable(string name, object value) => ApplicationServices.Application.SetSystemVariable(name, value);
        public static System.Windows.Forms.DialogResult ShowModalDialog(System.Windows.Forms.Form form) => form.ShowDialog();
        public static System.Windows.Forms.DialogResult ShowModalDialog(System.Windows.Forms.IWin32Window owner, System.Windows.Forms.Form form) => form.ShowDialog(owner);
        public static System.Windows.Forms.DialogResult ShowModalDialog(System.Windows.Forms.IWin32Window owner, System.Windows.Forms.Form form, bool persist) => form.ShowDialog(owner);
        public static void ShowModelessDialog(System.Windows.Forms.Form form) => form.Show();
        public static void ShowModelessDialog(System.Windows.Forms.IWin32Window owner, System.Windows.Forms.Form form) => form.Show(owner);
        public static void ShowAlertDialog(string message) => ApplicationServices.Application.ShowAlertDialog(message);
        public static void DoEvents() => System.Windows.Forms.Application.DoEvents();
        public static void UpdateScreen() { }
    }
}

// Stand-in for the CAD host's drawing database (Autodesk.AutoCAD.DatabaseServices): a plain in-memory
// drawing with symbol tables, dictionaries, entities and their geometry. Not the host; no rendering,
// no DWG file format. Written from the plug-in's calls.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using Autodesk.AutoCAD.Colors;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.GraphicsInterface;
using Autodesk.AutoCAD.Runtime;

namespace Autodesk.AutoCAD.DatabaseServices
{
    public enum OpenMode { ForRead = 0, ForWrite = 1, ForNotify = 2 }

    public struct Handle
    {
        public long Value { get; }
        public Handle(long v) { Value = v; }
        public override string ToString() => Value.ToString("X");
    }

    public struct ObjectId : IComparable<ObjectId>
    {
        internal readonly DBObject Obj;
        internal ObjectId(DBObject o) { Obj = o; }
        public static ObjectId Null => default(ObjectId);
        public bool IsNull => Obj == null;
        public bool IsValid => Obj != null;
        public bool IsErased => Obj != null && Obj.IsErased;
        public bool IsEffectivelyErased => IsErased;
        public Handle Handle => Obj?.Handle ?? default(Handle);
        public Database Database => Obj?.Database;
        public RXClass ObjectClass => Obj == null ? null : RXClass.GetClass(Obj.GetType());
        /// <summary>
        /// Both return the object whatever the mode, with no open transaction needed and no erased
        /// check; AutoCAD opens through the top transaction and throws for an erased object.
        /// </summary>
        public DBObject GetObject(OpenMode mode) => Obj;
        public DBObject Open(OpenMode mode) => Obj;
        public long OldIdPtr => Obj?.Handle.Value ?? 0;
        public int CompareTo(ObjectId o) => Handle.Value.CompareTo(o.Handle.Value);
        public static bool operator ==(ObjectId a, ObjectId b) => ReferenceEquals(a.Obj, b.Obj);
        public static bool operator !=(ObjectId a, ObjectId b) => !ReferenceEquals(a.Obj, b.Obj);
        public override bool Equals(object o) => o is ObjectId i && i == this;
        public override int GetHashCode() => Obj == null ? 0 : Obj.GetHashCode();
        public override string ToString() => "(" + Handle + ")";
    }

    public class ObjectIdCollection : List<ObjectId>, IDisposable
    {
        public ObjectIdCollection() { }
        public ObjectIdCollection(ObjectId[] ids) : base(ids) { }
        public new int Add(ObjectId id) { base.Add(id); return Count - 1; }
        public void Dispose() { }
    }

    public class DBObjectCollection : List<DBObject>, IDisposable
    {
        public new int Add(DBObject o) { base.Add(o); return Count - 1; }
        public void Dispose() { }
    }

    public abstract class DisposableWrapper : IDisposable
    {
        public bool IsDisposed { get; private set; }
        public virtual void Dispose() { IsDisposed = true; }
    }

    public abstract class RXObject : DisposableWrapper
    {
        public static RXClass GetClass(Type t) => RXClass.GetClass(t);
    }

    public class DBObject : RXObject
    {
        internal Database Db;
        internal ObjectId OwnerIdValue;
        public ObjectId ObjectId => Db == null ? ObjectId.Null : new ObjectId(this);
        public ObjectId Id => ObjectId;
        public Handle Handle { get; internal set; }
        public Database Database => Db;
        public ObjectId OwnerId => OwnerIdValue;
        public bool IsErased { get; private set; }
        /// <summary>
        /// Always true here because open modes are not tracked; for the same reason UpgradeOpen and
        /// DowngradeOpen do nothing.
        /// </summary>
        public bool IsWriteEnabled => true;
        public bool IsReadEnabled => true;
        /// <summary>
        /// Always false, even for an object just created, unlike AutoCAD.
        /// </summary>
        public bool IsNewObject => false;
        public ObjectId ExtensionDictionary { get; private set; }
        /// <summary>
        /// Stored as given, with no check that the application name is registered in the
        /// RegAppTable, unlike AutoCAD, which rejects unregistered names.
        /// </summary>
        public ResultBuffer XData { get; set; }
        public void Erase() => Erase(true);
        public virtual void Erase(bool erase)
        {
            IsErased = erase;
            // Erasing also takes the entity out of its block record's list, and unerasing adds it
            // back at the end, so erased entities are never listed and an unerased one changes
            // position.
            if (OwnerIdValue.Obj is BlockTableRecord b) { if (erase) b.Items.Remove(ObjectId); else if (!b.Items.Contains(ObjectId)) b.Items.Add(ObjectId); }
        }
        public void UpgradeOpen() { }
        public void DowngradeOpen() { }
        public void CreateExtensionDictionary()
        {
            if (!ExtensionDictionary.IsNull || Db == null) return;
            var d = new DBDictionary(); Db.Register(d); d.OwnerIdValue = ObjectId; ExtensionDictionary = d.ObjectId;
        }
        public ResultBuffer GetXDataForApplication(string app)
        {
            if (XData == null) return null;
            var vals = XData.AsArray();
            for (int i = 0; i < vals.Length; i++)
                if (vals[i].TypeCode == (short)DxfCode.ExtendedDataRegAppName && string.Equals((string)vals[i].Value, app, StringComparison.OrdinalIgnoreCase))
                {
                    var rb = new ResultBuffer(vals[i]);
                    for (int j = i + 1; j < vals.Length && vals[j].TypeCode != (short)DxfCode.ExtendedDataRegAppName; j++) rb.Add(vals[j]);
                    return rb;
                }
            return null;
        }
        public virtual object Clone()
        {
            var c = (DBObject)MemberwiseClone();
            c.Db = null; c.Handle = default(Handle); c.OwnerIdValue = ObjectId.Null; c.IsErased = false; c.ExtensionDictionary = ObjectId.Null;
            c.CloneParts();
            return c;
        }
        protected virtual void CloneParts() { }
    }

    public enum DxfCode
    {
        Start = 0, Text = 1, XRefPath = 1, ShapeName = 2, BlockName = 2, AttributeTag = 2, SymbolTableName = 2, AttributeDefaultValue = 1,
        Handle = 5, LinetypeName = 6, TextStyleName = 7, LayerName = 8, XCoordinate = 10, YCoordinate = 20, Real = 40, TxtSize = 40,
        Int16 = 70, Int32 = 90, Int64 = 160, Color = 62, Operator = -4, ExtendedDataAsciiString = 1000, ExtendedDataRegAppName = 1001,
        ExtendedDataReal = 1040, ExtendedDataInteger16 = 1070, ExtendedDataInteger32 = 1071, ExtendedDataHandle = 1005, ExtendedDataXCoordinate = 1010,
        ExtendedDataControlString = 1002, ExtendedDataDist = 1041, ExtendedDataScale = 1042, Bool = 290, SoftPointerId = 330, HardPointerId = 340,
        NormalX = 210, Subclass = 100, ControlString = 102, ExtendedDataWorldXCoordinate = 1011, DxfName = -1
    }

    public struct TypedValue
    {
        public short TypeCode { get; }
        public object Value { get; }
        public TypedValue(int code, object value) { TypeCode = (short)code; Value = value; }
        public TypedValue(int code) { TypeCode = (short)code; Value = null; }
        public override string ToString() => "(" + TypeCode + "," + Value + ")";
    }

    public class ResultBuffer : DisposableWrapper, IEnumerable<TypedValue>
    {
        private readonly List<TypedValue> values = new List<TypedValue>();
        public ResultBuffer() { }
        public ResultBuffer(params TypedValue[] v) { values.AddRange(v); }
        public void Add(TypedValue v) => values.Add(v);
        public TypedValue[] AsArray() => values.ToArray();
        public IEnumerator<TypedValue> GetEnumerator() => values.GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => values.GetEnumerator();
    }

    public class Xrecord : DBObject
    {
        public ResultBuffer Data { get; set; }
    }

    public class DBDictionary : DBObject, IEnumerable<DBDictionaryEntry>
    {
        internal readonly Dictionary<string, ObjectId> Map = new Dictionary<string, ObjectId>(StringComparer.OrdinalIgnoreCase);
        public bool Contains(string key) => Map.ContainsKey(key) && !Map[key].IsErased;
        public bool Contains(ObjectId id) => Map.ContainsValue(id);
        public ObjectId GetAt(string key) => Contains(key) ? Map[key] : throw new Runtime.Exception(ErrorStatus.KeyNotFound);
        public ObjectId this[string key] => GetAt(key);
        public ObjectId SetAt(string key, DBObject obj)
        {
            if (obj.Db == null) (Db ?? throw new Runtime.Exception(ErrorStatus.NoDatabase)).Register(obj);
            obj.OwnerIdValue = ObjectId; Map[key] = obj.ObjectId; return obj.ObjectId;
        }
        public void Remove(string key) => Map.Remove(key);
        public int Count => Map.Count;
        public IEnumerator<DBDictionaryEntry> GetEnumerator() => Map.Where(k => !k.Value.IsErased).Select(k => new DBDictionaryEntry(k.Key, k.Value)).ToList().GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    public struct DBDictionaryEntry
    {
        public string Key { get; }
        public ObjectId Value { get; }
        public ObjectId m_value => Value;
        public DBDictionaryEntry(string k, ObjectId v) { Key = k; Value = v; }
    }

    // ---------------- Symbol tables ----------------

    public abstract class SymbolTableRecord : DBObject
    {
        public string Name { get; set; } = "";
        public bool IsDependent => Name.Contains("|");
        public bool IsResolved => true;
    }

    public abstract class SymbolTable : DBObject, IEnumerable<ObjectId>
    {
        internal readonly List<ObjectId> Records = new List<ObjectId>();
        public bool Has(string name) => Find(name) != null;
        public bool Has(ObjectId id) => Records.Contains(id) && !id.IsErased;
        internal SymbolTableRecord Find(string name) => Records.Select(r => (SymbolTableRecord)r.Obj).FirstOrDefault(r => !r.IsErased && string.Equals(r.Name, name, StringComparison.OrdinalIgnoreCase));
        public ObjectId this[string name] => Find(name)?.ObjectId ?? throw new Runtime.Exception(ErrorStatus.KeyNotFound, name);
        public ObjectId Add(SymbolTableRecord rec)
        {
            if (string.IsNullOrEmpty(rec.Name) && !(rec is BlockTableRecord)) throw new Runtime.Exception(ErrorStatus.InvalidInput);
            if (Find(rec.Name) != null) throw new Runtime.Exception(ErrorStatus.DuplicateRecordName, rec.Name);
            Db.Register(rec); rec.OwnerIdValue = ObjectId; Records.Add(rec.ObjectId); return rec.ObjectId;
        }
        public IEnumerator<ObjectId> GetEnumerator() => Records.Where(r => !r.IsErased).ToList().GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
        public SymbolTable IncludingErased => this;
    }

    public class BlockTable : SymbolTable { }
    public class LayerTable : SymbolTable { }
    public class TextStyleTable : SymbolTable { }
    public class LinetypeTable : SymbolTable { }
    public class DimStyleTable : SymbolTable { }
    public class RegAppTable : SymbolTable { }
    public class ViewTable : SymbolTable { }
    public class UcsTable : SymbolTable { }
    public class ViewportTable : SymbolTable { }

    public class RegAppTableRecord : SymbolTableRecord { }
    public class ViewTableRecord : SymbolTableRecord
    {
        public Point2d CenterPoint { get; set; }
        public double Height { get; set; } = 100;
        public double Width { get; set; } = 100;
        public Point3d Target { get; set; }
        public Vector3d ViewDirection { get; set; } = Vector3d.ZAxis;
        public double ViewTwist { get; set; }
    }
    public class ViewportTableRecord : ViewTableRecord { }
    public class UcsTableRecord : SymbolTableRecord { }

    public class LinetypeTableRecord : SymbolTableRecord
    {
        public string AsciiDescription { get; set; } = "";
        public double PatternLength { get; set; }
        public int NumDashes { get; set; }
        /// <summary>
        /// Ignores both arguments, so no dash lengths are stored.
        /// </summary>
        public void SetDashLengthAt(int i, double v) { }
    }

    public class TextStyleTableRecord : SymbolTableRecord
    {
        public string FileName { get; set; } = "txt";
        public string BigFontFileName { get; set; } = "";
        public double TextSize { get; set; }
        public double XScale { get; set; } = 1;
        public double ObliquingAngle { get; set; }
        public FontDescriptor Font { get; set; }
    }

    public class DimStyleTableRecord : SymbolTableRecord
    {
        public double Dimtxt { get; set; } = 2.5;
        public double Dimasz { get; set; } = 2.5;
        public double Dimexo { get; set; }
        public double Dimexe { get; set; }
        public double Dimgap { get; set; }
        public double Dimscale { get; set; } = 1;
        public int Dimdec { get; set; } = 2;
        public int Dimtad { get; set; }
        public bool Dimtih { get; set; }
        public bool Dimtoh { get; set; }
        public ObjectId Dimtxsty { get; set; }
        public Color Dimclrt { get; set; }
        public Color Dimclrd { get; set; }
        public Color Dimclre { get; set; }
        public string Dimpost { get; set; } = "";
        public double Dimlfac { get; set; } = 1;
    }

    public class LayerTableRecord : SymbolTableRecord
    {
        public Color Color { get; set; } = Color.FromColorIndex(ColorMethod.ByAci, 7);
        public bool IsOff { get; set; }
        public bool IsFrozen { get; set; }
        public bool IsLocked { get; set; }
        public bool IsPlottable { get; set; } = true;
        public bool IsHidden { get; set; }
        public ObjectId LinetypeObjectId { get; set; }
        public LineWeight LineWeight { get; set; } = LineWeight.ByLineWeightDefault;
        public Transparency Transparency { get; set; }
        public string Description { get; set; } = "";
    }

    public class BlockTableRecord : SymbolTableRecord, IEnumerable<ObjectId>
    {
        public const string ModelSpace = "*Model_Space";
        public const string PaperSpace = "*Paper_Space";
        internal readonly List<ObjectId> Items = new List<ObjectId>();
        public Point3d Origin { get; set; }
        public ObjectId LayoutId { get; set; }
        public bool IsLayout => !LayoutId.IsNull || Name.StartsWith("*Model_Space", StringComparison.OrdinalIgnoreCase) || Name.StartsWith("*Paper_Space", StringComparison.OrdinalIgnoreCase);
        public bool IsAnonymous => Name.StartsWith("*");
        public bool IsFromExternalReference => false;
        public bool IsDynamicBlock => false;
        public bool HasAttributeDefinitions => Items.Any(i => i.Obj is AttributeDefinition);
        public string Comments { get; set; } = "";
        public UnitsValue Units { get; set; }
        public bool Explodable { get; set; } = true;
        public ObjectId AppendEntity(Entity e)
        {
            if (Db == null) throw new Runtime.Exception(ErrorStatus.NoDatabase);
            if (e.Db == null) Db.Register(e);
            e.OwnerIdValue = ObjectId; Items.Add(e.ObjectId); return e.ObjectId;
        }
        public ObjectIdCollection GetBlockReferenceIds(bool directOnly, bool forceValidity)
        {
            var c = new ObjectIdCollection();
            // directOnly and forceValidity are ignored: only references made directly from this
            // record are found, where AutoCAD with directOnly false also counts nested ones.
            foreach (var o in Db.AllObjects()) if (o is BlockReference r && r.BlockTableRecord == ObjectId && !r.IsErased) c.Add(r.ObjectId);
            return c;
        }
        /// <summary>
        /// Always empty, unlike AutoCAD, which lists the anonymous blocks made from a dynamic
        /// block.
        /// </summary>
        public ObjectIdCollection GetAnonymousBlockIds() => new ObjectIdCollection();
        public IEnumerator<ObjectId> GetEnumerator() => Items.Where(i => !i.IsErased).ToList().GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
        /// <summary>
        /// Returns the record itself, so erased entities are still left out.
        /// </summary>
        public BlockTableRecord IncludingErased => this;
    }

    public enum UnitsValue { Undefined = 0, Inches = 1, Feet = 2, Millimeters = 4, Centimeters = 5, Meters = 6, Kilometers = 7 }

    public enum LineWeight
    {
        ByLineWeightDefault = -3, ByBlock = -2, ByLayer = -1, LineWeight000 = 0, LineWeight005 = 5, LineWeight009 = 9, LineWeight013 = 13,
        LineWeight015 = 15, LineWeight018 = 18, LineWeight020 = 20, LineWeight025 = 25, LineWeight030 = 30, LineWeight035 = 35, LineWeight040 = 40,
        LineWeight050 = 50, LineWeight053 = 53, LineWeight060 = 60, LineWeight070 = 70, LineWeight080 = 80, LineWeight090 = 90, LineWeight100 = 100,
        LineWeight106 = 106, LineWeight120 = 120, LineWeight140 = 140, LineWeight158 = 158, LineWeight200 = 200, LineWeight211 = 211
    }

    // ---------------- Database and transactions ----------------

    public class Database : DisposableWrapper
    {
        private long nextHandle = 1;
        private readonly List<DBObject> objects = new List<DBObject>();
        public ObjectId BlockTableId { get; }
        public ObjectId LayerTableId { get; }
        public ObjectId TextStyleTableId { get; }
        public ObjectId LinetypeTableId { get; }
        public ObjectId DimStyleTableId { get; }
        public ObjectId RegAppTableId { get; }
        public ObjectId ViewTableId { get; }
        public ObjectId UcsTableId { get; }
        public ObjectId ViewportTableId { get; }
        public ObjectId NamedObjectsDictionaryId { get; }
        public ObjectId LayoutDictionaryId { get; }
        public ObjectId GroupDictionaryId { get; }
        public ObjectId TableStyleDictionaryId { get; }
        public ObjectId MLeaderStyleDictionaryId { get; }
        public ObjectId PlotSettingsDictionaryId { get; }
        public ObjectId Clayer { get; set; }
        public LayerManager.LayerFilterTree LayerFilters { get; set; } = new LayerManager.LayerFilterTree();
        public ObjectId Textstyle { get; set; }
        public ObjectId Dimstyle { get; set; }
        public ObjectId Celtype { get; set; }
        public ObjectId Tablestyle { get; set; }
        public ObjectId CurrentSpaceId { get; set; }
        public ObjectId ContinuousLinetype { get; }
        public ObjectId ByLayerLinetype { get; }
        public ObjectId ByBlockLinetype { get; }
        public UnitsValue Insunits { get; set; } = UnitsValue.Meters;
        public double Ltscale { get; set; } = 1;
        public bool TileMode { get; set; } = true;
        public int Lunits { get; set; } = 2;
        public int Luprec { get; set; } = 4;
        public int Auprec { get; set; }
        public int Aunits { get; set; }
        public int Pdmode { get; set; }
        public double Pdsize { get; set; }
        public double Textsize { get; set; } = 2.5;
        public bool LineWeightDisplay { get; set; }
        public Color Cecolor { get; set; } = Color.FromColorIndex(ColorMethod.ByLayer, 256);
        public Point3d Extmin { get; set; }
        public Point3d Extmax { get; set; }
        public Point3d Insbase { get; set; }
        public string Filename { get; private set; } = "";
        public string OriginalFileName => Filename;
        public TransactionManager TransactionManager { get; }
        public static Database LastCreated { get; private set; }

        public Database() : this(true, true) { }
        /// <summary>
        /// Both arguments are ignored: every database gets the default tables, layer 0, the three
        /// basic linetypes, Standard styles, model and paper space and two layouts, whereas AutoCAD
        /// builds an empty database when buildDefaultDrawing is false.
        /// </summary>
        public Database(bool buildDefaultDrawing, bool noDocument)
        {
            TransactionManager = new TransactionManager(this);
            BlockTableId = Reg(new BlockTable());
            LayerTableId = Reg(new LayerTable());
            TextStyleTableId = Reg(new TextStyleTable());
            LinetypeTableId = Reg(new LinetypeTable());
            DimStyleTableId = Reg(new DimStyleTable());
            RegAppTableId = Reg(new RegAppTable());
            ViewTableId = Reg(new ViewTable());
            UcsTableId = Reg(new UcsTable());
            ViewportTableId = Reg(new ViewportTable());
            NamedObjectsDictionaryId = Reg(new DBDictionary());
            var nod = (DBDictionary)NamedObjectsDictionaryId.Obj;
            LayoutDictionaryId = nod.SetAt("ACAD_LAYOUT", new DBDictionary());
            GroupDictionaryId = nod.SetAt("ACAD_GROUP", new DBDictionary());
            TableStyleDictionaryId = nod.SetAt("ACAD_TABLESTYLE", new DBDictionary());
            MLeaderStyleDictionaryId = nod.SetAt("ACAD_MLEADERSTYLE", new DBDictionary());
            PlotSettingsDictionaryId = nod.SetAt("ACAD_PLOTSETTINGS", new DBDictionary());
            Clayer = ((LayerTable)LayerTableId.Obj).Add(new LayerTableRecord { Name = "0" });
            var lt = (LinetypeTable)LinetypeTableId.Obj;
            ByBlockLinetype = lt.Add(new LinetypeTableRecord { Name = "ByBlock" });
            ByLayerLinetype = lt.Add(new LinetypeTableRecord { Name = "ByLayer" });
            ContinuousLinetype = lt.Add(new LinetypeTableRecord { Name = "Continuous" });
            Celtype = ByLayerLinetype;
            Textstyle = ((TextStyleTable)TextStyleTableId.Obj).Add(new TextStyleTableRecord { Name = "Standard" });
            Dimstyle = ((DimStyleTable)DimStyleTableId.Obj).Add(new DimStyleTableRecord { Name = "Standard" });
            var ts = new TableStyle { Name = "Standard" };
            Tablestyle = ((DBDictionary)TableStyleDictionaryId.Obj).SetAt("Standard", ts);
            var bt = (BlockTable)BlockTableId.Obj;
            var ms = new BlockTableRecord { Name = BlockTableRecord.ModelSpace };
            bt.Add(ms);
            var ps = new BlockTableRecord { Name = BlockTableRecord.PaperSpace };
            bt.Add(ps);
            var layouts = (DBDictionary)LayoutDictionaryId.Obj;
            var model = new Layout { LayoutName = "Model", TabOrder = 0 };
            layouts.SetAt("Model", model); model.BlockTableRecordId = ms.ObjectId; ms.LayoutId = model.ObjectId;
            var l1 = new Layout { LayoutName = "Layout1", TabOrder = 1 };
            layouts.SetAt("Layout1", l1); l1.BlockTableRecordId = ps.ObjectId; ps.LayoutId = l1.ObjectId;
            CurrentSpaceId = ms.ObjectId;
            LastCreated = this;
        }

        private ObjectId Reg(DBObject o) { Register(o); return o.ObjectId; }

        /// <summary>Adds the named linetype from the file; the stand-in reads no .lin file, it records the name.</summary>
        public void LoadLineTypeFile(string name, string fileName)
        {
            var table = (LinetypeTable)LinetypeTableId.Obj;
            if (table.Has(name)) throw new Runtime.Exception(ErrorStatus.DuplicateRecordName);
            table.Add(new LinetypeTableRecord { Name = name });
        }

        internal void Register(DBObject o)
        {
            if (o.Db == this) return;
            o.Db = this; o.Handle = new Handle(nextHandle++); objects.Add(o);
        }

        internal IEnumerable<DBObject> AllObjects() => objects.ToList();

        public ObjectId GetObjectId(bool createIfNotFound, Handle h, int reserved)
        {
            var o = objects.FirstOrDefault(x => x.Handle.Value == h.Value);
            if (o == null) throw new Runtime.Exception(ErrorStatus.UnknownHandle);
            return o.ObjectId;
        }

        public bool TryGetObjectId(Handle h, out ObjectId id)
        {
            var o = objects.FirstOrDefault(x => x.Handle.Value == h.Value);
            id = o?.ObjectId ?? ObjectId.Null; return o != null;
        }

        public void SaveAs(string fileName, DwgVersion version) { SaveAs(fileName, false, version, null); }
        /// <summary>
        /// bBakAndRename, version and security are ignored.
        /// </summary>
        public void SaveAs(string fileName, bool bBakAndRename, DwgVersion version, object security)
        {
            // Plain text listing: the stand-in has no DWG writer.
            System.IO.File.WriteAllLines(fileName, DrawingDump.Lines(this));
            Filename = fileName;
        }
        /// <summary>
        /// Only checks that the file exists and records its name; nothing is read from it, and
        /// share, allowCPConversion and password are ignored.
        /// </summary>
        public void ReadDwgFile(string fileName, System.IO.FileShare share, bool allowCPConversion, string password)
        {
            if (!System.IO.File.Exists(fileName)) throw new Runtime.Exception(ErrorStatus.FileNotFound, fileName);
            Filename = fileName;
        }
        public void ReadDwgFile(string fileName, FileOpenMode mode, bool allowCPConversion, string password) => ReadDwgFile(fileName, System.IO.FileShare.Read, allowCPConversion, password);
        public void CloseInput(bool close) { }
        /// <summary>
        /// Does nothing, so Extmin and Extmax keep whatever was last assigned to them.
        /// </summary>
        public void UpdateExt(bool b) { }
        /// <summary>
        /// preserveSourceDatabase is ignored, and only the source's model-space entities are
        /// copied, not its layers, styles or other records, which AutoCAD brings along.
        /// </summary>
        public ObjectId Insert(string blockName, Database source, bool preserveSourceDatabase)
        {
            var bt = (BlockTable)BlockTableId.Obj;
            var rec = bt.Find(blockName) as BlockTableRecord;
            if (rec == null) { rec = new BlockTableRecord { Name = blockName }; bt.Add(rec); }
            var srcMs = (BlockTableRecord)((BlockTable)source.BlockTableId.Obj).Find(BlockTableRecord.ModelSpace);
            foreach (var id in srcMs) rec.AppendEntity((Entity)((Entity)id.Obj).Clone());
            return rec.ObjectId;
        }
        /// <summary>
        /// drc is ignored, and the copies come from Clone, so object ids held inside a copy still
        /// point at the source objects instead of being translated to the new ones.
        /// </summary>
        public void WblockCloneObjects(ObjectIdCollection ids, ObjectId owner, IdMapping map, DuplicateRecordCloning drc, bool deferTranslation) => DeepCloneObjects(ids, owner, map, deferTranslation);
        public void DeepCloneObjects(ObjectIdCollection ids, ObjectId owner, IdMapping map, bool deferTranslation)
        {
            foreach (var id in ids)
            {
                var copy = (DBObject)id.Obj.Clone();
                if (owner.Obj is BlockTableRecord btr && copy is Entity e) btr.AppendEntity(e);
                else if (owner.Obj is SymbolTable st && copy is SymbolTableRecord r) { if (!st.Has(r.Name)) st.Add(r); }
                else owner.Database.Register(copy);
                map?.Add(new IdPair(id, copy.ObjectId, true));
            }
        }
        public ObjectId AddDBObject(DBObject o) { Register(o); return o.ObjectId; }

        /// <summary>Raised when a transaction that opened an object for write commits.</summary>
        public event ObjectEventHandler ObjectModified;
        internal void RaiseModified(DBObject o) => ObjectModified?.Invoke(this, new ObjectEventArgs(o));
    }

    public delegate void ObjectEventHandler(object sender, ObjectEventArgs e);
    public class ObjectEventArgs : EventArgs
    {
        public ObjectEventArgs(DBObject o) { DBObject = o; }
        public DBObject DBObject { get; }
    }

    public enum DwgVersion { Current = 0, AC1800 = 23, AC1024 = 29, AC1027 = 31, AC1032 = 33, Newest = 33 }
    public enum FileOpenMode { OpenForReadAndReadShare = 1, OpenForReadAndWriteNoShare = 2, OpenForReadAndAllShare = 3, OpenTryForReadShare = 4 }
    public enum DuplicateRecordCloning { NotApplicable = 0, Ignore = 1, Replace = 2, XrefMangleName = 3, MangleName = 4 }

    public struct IdPair
    {
        public ObjectId Key { get; }
        public ObjectId Value { get; }
        public bool IsCloned { get; }
        public IdPair(ObjectId k, ObjectId v, bool cloned) { Key = k; Value = v; IsCloned = cloned; }
    }

    public class IdMapping : DisposableWrapper, IEnumerable<IdPair>
    {
        private readonly List<IdPair> pairs = new List<IdPair>();
        public void Add(IdPair p) => pairs.Add(p);
        public IdPair this[ObjectId key] => pairs.First(p => p.Key == key);
        public bool Contains(ObjectId key) => pairs.Any(p => p.Key == key);
        public IEnumerator<IdPair> GetEnumerator() => pairs.GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    public class TransactionManager
    {
        private readonly Database db;
        private readonly Stack<Transaction> open = new Stack<Transaction>();
        internal TransactionManager(Database d) { db = d; }
        public Transaction StartTransaction() { var t = new Transaction(db, this); open.Push(t); return t; }
        public Transaction StartOpenCloseTransaction() => StartTransaction();
        public Transaction TopTransaction => open.Count > 0 ? open.Peek() : null;
        public int NumberOfActiveTransactions => open.Count;
        internal void Ended(Transaction t) { if (open.Count > 0 && open.Peek() == t) open.Pop(); }
        /// <summary>
        /// With no open transaction this reads through a throwaway transaction, where AutoCAD
        /// throws.
        /// </summary>
        public DBObject GetObject(ObjectId id, OpenMode mode) => (TopTransaction ?? new Transaction(db, this)).GetObject(id, mode);
        public DBObject GetObject(ObjectId id, OpenMode mode, bool openErased) => GetObject(id, mode);
        /// <summary>
        /// With no open transaction the call is ignored, where AutoCAD throws.
        /// </summary>
        public void AddNewlyCreatedDBObject(DBObject o, bool add) => TopTransaction?.AddNewlyCreatedDBObject(o, add);
        public void QueueForGraphicsFlush() { }
        public void FlushGraphics() { }
        public void EnableGraphicsFlush(bool b) { }
    }

    /// <summary>Changes land at once; Abort (or Dispose without Commit) erases the objects this transaction added.</summary>
    public class Transaction : DisposableWrapper
    {
        private readonly Database db;
        private readonly TransactionManager tm;
        private readonly List<DBObject> added = new List<DBObject>();
        private readonly List<DBObject> written = new List<DBObject>();
        private bool done;
        internal Transaction(Database d, TransactionManager m) { db = d; tm = m; }
        public TransactionManager TransactionManager => tm;
        public DBObject GetObject(ObjectId id, OpenMode mode) => GetObject(id, mode, false, false);
        public DBObject GetObject(ObjectId id, OpenMode mode, bool openErased) => GetObject(id, mode, openErased, false);
        public DBObject GetObject(ObjectId id, OpenMode mode, bool openErased, bool forceOpenOnLockedLayer)
        {
            if (id.IsNull) throw new Runtime.Exception(ErrorStatus.NullObjectId);
            if (id.IsErased && !openErased) throw new Runtime.Exception(ErrorStatus.WasErased);
            if (mode == OpenMode.ForWrite && !written.Contains(id.Obj)) written.Add(id.Obj);
            return id.Obj;
        }
        public void AddNewlyCreatedDBObject(DBObject o, bool add) { if (add) added.Add(o); }
        public void Commit()
        {
            done = true; tm.Ended(this);
            foreach (var o in written) if (!added.Contains(o)) db.RaiseModified(o);
        }
        /// <summary>
        /// Edits to objects opened for write stay in place; AutoCAD's Abort rolls those back as
        /// well.
        /// </summary>
        public void Abort()
        {
            if (done) return;
            done = true; tm.Ended(this);
            foreach (var o in added) if (!o.IsErased) o.Erase(true);
        }
        public override void Dispose() { if (!done) Abort(); base.Dispose(); }
    }

    public static class SymbolUtilityServices
    {
        public static ObjectId GetBlockModelSpaceId(Database db) => ((BlockTable)db.BlockTableId.Obj)[BlockTableRecord.ModelSpace];
        public static ObjectId GetBlockPaperSpaceId(Database db) => ((BlockTable)db.BlockTableId.Obj)[BlockTableRecord.PaperSpace];
        public static ObjectId GetLinetypeContinuousId(Database db) => db.ContinuousLinetype;
        public static ObjectId GetLinetypeByLayerId(Database db) => db.ByLayerLinetype;
        public static ObjectId GetLayerZeroId(Database db) => ((LayerTable)db.LayerTableId.Obj)["0"];
        public static ObjectId GetTextStyleStandardId(Database db) => ((TextStyleTable)db.TextStyleTableId.Obj)["Standard"];
        public static bool IsLayerZeroName(string n) => n == "0";
        public static string LinetypeContinuousName => "Continuous";
        public static string BlockModelSpaceName => BlockTableRecord.ModelSpace;
        public static void ValidateSymbolName(string name, bool allowVerticalBar)
        {
            if (string.IsNullOrWhiteSpace(name) || name.IndexOfAny("<>/\\\":;?*=`".ToCharArray()) >= 0 || (!allowVerticalBar && name.Contains("|")))
                throw new Runtime.Exception(ErrorStatus.InvalidInput, name);
        }
        public static string RepairSymbolName(string name, bool allowVerticalBar)
        {
            var chars = name.Select(c => "<>/\\\":;?*=`|".IndexOf(c) >= 0 && !(allowVerticalBar && c == '|') ? '_' : c).ToArray();
            return new string(chars);
        }
    }

    public static class HostApplicationServices
    {
        public static Database WorkingDatabase { get; set; }
        public static HostServices Current { get; } = new HostServices();
    }

    public class HostServices
    {
        /// <summary>
        /// Looks only at the name as given, relative to the working directory, and ignores db and
        /// hint; AutoCAD also searches the drawing's folder and the support paths.
        /// </summary>
        public string FindFile(string fileName, Database db, FindFileHint hint) => System.IO.File.Exists(fileName) ? fileName : throw new Runtime.Exception(ErrorStatus.FilerError, fileName);
        public string UserRegistryProductRootKey => @"Software\Stand-in\CAD";
        public string MachineRegistryProductRootKey => @"Software\Stand-in\CAD";
    }

    public enum FindFileHint { Default = 0, FontFile = 1, CompiledShapeFile = 2, TrueTypeFontFile = 3, PatternFile = 8, XRefDrawing = 12 }
}

// Stand-in for the CAD host's runtime types (Autodesk.AutoCAD.Runtime): the command attribute the host
// looks up, the extension-application interface it calls at load, and the host's exception. Not the host.
using System;

namespace Autodesk.AutoCAD.Runtime
{
    public interface IExtensionApplication { void Initialize(); void Terminate(); }

    [Flags] public enum CommandFlags { Modal = 0, Transparent = 1, UsePickSet = 2, Redraw = 4, NoPaperSpace = 8, Session = 0x200000 }

    [AttributeUsage(AttributeTargets.Method, AllowMultiple = true)]
    public sealed class CommandMethodAttribute : Attribute
    {
        public string GlobalName { get; }
        public CommandFlags Flags { get; }
        public CommandMethodAttribute(string globalName) { GlobalName = globalName; }
        public CommandMethodAttribute(string globalName, CommandFlags flags) { GlobalName = globalName; Flags = flags; }
        /// <summary>
        /// The group argument is dropped, while the host's attribute keeps it as GroupName.
        /// </summary>
        public CommandMethodAttribute(string group, string globalName, CommandFlags flags) { GlobalName = globalName; Flags = flags; }
    }

    public enum ErrorStatus { OK = 0, KeyNotFound, NoDatabase, InvalidInput, DuplicateRecordName, DuplicateKey, NullObjectId, WasErased, InvalidExtents, NotApplicable, InvalidIndex, UserBreak, FileNotFound, NotOpenForWrite, UnknownHandle, FilerError, PointNotOnEntity }

    public class Exception : System.Exception
    {
        public ErrorStatus ErrorStatus { get; }
        public Exception(ErrorStatus status) : base(status.ToString()) { ErrorStatus = status; }
        public Exception(ErrorStatus status, string message) : base(message) { ErrorStatus = status; }
    }

    public class RXClass
    {
        readonly Type type;
        RXClass(Type t) { type = t; }
        public static RXClass GetClass(Type t) => new RXClass(t);
        /// <summary>
        /// The name is built from the .NET type name, so DBText gives AcDbDBText and DBPoint gives
        /// AcDbDBPoint, where the host reports AcDbText and AcDbPoint.
        /// </summary>
        public string Name => "AcDb" + type.Name;
        public string DxfName
        {
            get
            {
                switch (type.Name)
                {
                    case "Polyline": return "LWPOLYLINE";
                    case "Polyline2d": case "Polyline3d": return "POLYLINE";
                    case "DBText": return "TEXT";
                    case "BlockReference": return "INSERT";
                    case "Table": return "ACAD_TABLE";
                    case "DBPoint": return "POINT";
                    case "AttributeDefinition": return "ATTDEF";
                    case "AttributeReference": return "ATTRIB";
                    default: return type.Name.ToUpperInvariant();
                }
            }
        }
        public bool IsDerivedFrom(RXClass other) => other.type.IsAssignableFrom(type);
        public override bool Equals(object o) => o is RXClass r && r.type == type;
        public override int GetHashCode() => type.GetHashCode();
        public static bool operator ==(RXClass a, RXClass b) => Equals(a, b);
        public static bool operator !=(RXClass a, RXClass b) => !Equals(a, b);
    }
}

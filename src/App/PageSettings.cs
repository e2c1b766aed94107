/*
 * Keeps one bundle of export settings in private fields. Each field is read and written through a
 * pair of same-named overloads: the one with no argument returns the field, and the one-argument
 * version overwrites it. Records is the only real C# property, and it exposes the annotation list
 * itself. Fields get their start values from initializers at the bottom of the class, most of them
 * strings from ResourceStrings calls, plus fixed numbers, flags and a null ObjectId. No member
 * reads another field, so values can be set in any order and nothing keeps them consistent with
 * each other.
 */
using System.Collections.Generic;

using Autodesk.AutoCAD.DatabaseServices;

using Resources;

namespace App
{
    /// <summary>
    /// The class is sealed, so no subclass can change how the accessors behave. It declares no
    /// constructor, so the default one runs the field initializers and leaves every other field at
    /// its type default.
    /// </summary>
    public sealed class PageSettings
    {
        /// <summary>
        /// This field has no initializer, so it stays null until Records is assigned. Enumerating
        /// or adding to Records before that throws NullReferenceException.
        /// </summary>
        private List<Annotation> records;
        /// <summary>
        /// The explicit false matches the default a bool already has. This flag is stored apart
        /// from hidden, so setting one never changes the other.
        /// </summary>
        private bool visible = false;
        /// <summary>
        /// Starts as false. Reading and writing are plain field access, so toggling it has no side
        /// effect on any other setting.
        /// </summary>
        private bool enabled;

        public bool Enabled()
        {
            return this.enabled;
        }

        /// <summary>
        /// The overloads differ only by parameter list: Enabled() reads and Enabled(bool) writes.
        /// Because these are methods rather than a property, callers cannot set them in an object
        /// initializer.
        /// </summary>
        public void Enabled(bool value)
        {
            this.enabled = value;
        }

        public string Caption()
        {
            return this.caption;
        }

        /// <summary>
        /// Like each string setter in this class, it stores null or empty text without checking. A
        /// later reader may then get null instead of the resource-based default.
        /// </summary>
        public void Caption(string value)
        {
            this.caption = value;
        }

        public string Prefix()
        {
            return this.prefix;
        }

        public void Prefix(string value)
        {
            this.prefix = value;
        }

        public string Suffix()
        {
            return this.suffix;
        }

        public void Suffix(string value)
        {
            this.suffix = value;
        }

        public string Format()
        {
            return this.format;
        }

        public void Format(string value)
        {
            this.format = value;
        }

        public string Template()
        {
            return this.template;
        }

        public void Template(string value)
        {
            this.template = value;
        }

        public string Label()
        {
            return this.label;
        }

        public void Label(string value)
        {
            this.label = value;
        }

        public string Description()
        {
            return this.description;
        }

        public void Description(string value)
        {
            this.description = value;
        }

        public string Unit()
        {
            return this.unit;
        }

        public void Unit(string value)
        {
            this.unit = value;
        }

        public string Code()
        {
            return this.code;
        }

        public void Code(string value)
        {
            this.code = value;
        }

        public string Tag()
        {
            return this.tag;
        }

        public void Tag(string value)
        {
            this.tag = value;
        }

        public string Owner()
        {
            return this.owner;
        }

        public void Owner(string value)
        {
            this.owner = value;
        }

        public string Category()
        {
            return this.category;
        }

        public void Category(string value)
        {
            this.category = value;
        }

        public string Key()
        {
            return this.key;
        }

        public void Key(string value)
        {
            this.key = value;
        }

        public string Alias()
        {
            return this.alias;
        }

        public void Alias(string value)
        {
            this.alias = value;
        }

        public string Source()
        {
            return this.source;
        }

        public void Source(string value)
        {
            this.source = value;
        }

        public string Mode()
        {
            return this.mode;
        }

        public void Mode(string value)
        {
            this.mode = value;
        }

        public string Scope()
        {
            return this.scope;
        }

        public void Scope(string value)
        {
            this.scope = value;
        }

        public string Kind()
        {
            return this.kind;
        }

        public void Kind(string value)
        {
            this.kind = value;
        }

        public string Note()
        {
            return this.note;
        }

        public void Note(string value)
        {
            this.note = value;
        }

        public string Selector()
        {
            return this.selector;
        }

        public void Selector(string value)
        {
            this.selector = value;
        }

        public string Filter()
        {
            return this.filter;
        }

        public void Filter(string value)
        {
            this.filter = value;
        }

        /// <summary>
        /// Returns 0.0 unless a value was set, because the field has no initializer. Negative
        /// values are stored as given.
        /// </summary>
        public double Tolerance()
        {
            return this.tolerance;
        }

        public void Tolerance(double value)
        {
            this.tolerance = value;
        }

        /// <summary>
        /// The getter returns the stored list itself, so Add or Remove on the result changes these
        /// settings directly. The setter keeps the caller's reference instead of copying it, so the
        /// caller's later edits show up here too.
        /// </summary>
        public List<Annotation> Records
        {
            get
            {
                return this.records;
            }
            set
            {
                this.records = value;
            }
        }

        /// <summary>
        /// Holds its own value with no link to Hidden(). Both flags can be true at once, and
        /// deciding which one wins is up to the caller.
        /// </summary>
        public bool Visible()
        {
            return this.visible;
        }

        public void Visible(bool value)
        {
            this.visible = value;
        }

        public string Path()
        {
            return this.path;
        }

        public void Path(string value)
        {
            this.path = value;
        }

        /// <summary>
        /// Starts true, so automatic scaling is on unless a caller turns it off.
        /// </summary>
        public bool Autoscale()
        {
            return this.autoscale;
        }

        public void Autoscale(bool value)
        {
            this.autoscale = value;
        }

        public double MinimumLength()
        {
            return this.minimumLength;
        }

        /// <summary>
        /// The minimum and maximum are stored independently. Nothing stops the minimum from
        /// exceeding the maximum: MinimumLength(6000) with the default maximum of 5000 leaves min
        /// greater than max.
        /// </summary>
        public void MinimumLength(double value)
        {
            this.minimumLength = value;
        }

        public double MaximumLength()
        {
            return this.maximumLength;
        }

        /// <summary>
        /// Any value is accepted, including one below MinimumLength(). A caller that needs an
        /// ordered range must check it.
        /// </summary>
        public void MaximumLength(double value)
        {
            this.maximumLength = value;
        }

        public bool Hidden()
        {
            return this.hidden;
        }

        public void Hidden(bool value)
        {
            this.hidden = value;
        }

        public string Heading()
        {
            return this.heading;
        }

        public void Heading(string value)
        {
            this.heading = value;
        }

        /// <summary>
        /// Starts true, unlike Hidden and Dirty, which start false.
        /// </summary>
        public bool Highlighted()
        {
            return this.highlighted;
        }

        public void Highlighted(bool value)
        {
            this.highlighted = value;
        }

        /// <summary>
        /// Nothing in this class raises this flag. Calling Caption(string) or any other setter
        /// leaves Dirty() unchanged, so callers must call Dirty(true) after a change and
        /// Dirty(false) once it has been handled.
        /// </summary>
        public bool Dirty()
        {
            return this.dirty;
        }

        public void Dirty(bool value)
        {
            this.dirty = value;
        }

        public string Prompt()
        {
            return this.prompt;
        }

        public void Prompt(string value)
        {
            this.prompt = value;
        }

        public string Message()
        {
            return this.message;
        }

        public void Message(string value)
        {
            this.message = value;
        }

        public string Hint()
        {
            return this.hint;
        }

        public void Hint(string value)
        {
            this.hint = value;
        }

        public string Title()
        {
            return this.title;
        }

        public void Title(string value)
        {
            this.title = value;
        }

        public string Footer()
        {
            return this.footer;
        }

        public void Footer(string value)
        {
            this.footer = value;
        }

        /// <summary>
        /// Returns 0.0 until set, because the offset field has no initializer. Spacing below works
        /// the same way.
        /// </summary>
        public double Offset()
        {
            return this.offset;
        }

        public void Offset(double value)
        {
            this.offset = value;
        }

        public double Spacing()
        {
            return this.spacing;
        }

        public void Spacing(double value)
        {
            this.spacing = value;
        }

        public string Comment()
        {
            return this.comment;
        }

        public void Comment(string value)
        {
            this.comment = value;
        }

        public string Theme()
        {
            return this.theme;
        }

        public void Theme(string value)
        {
            this.theme = value;
        }

        public string Revision()
        {
            return this.revision;
        }

        public void Revision(string value)
        {
            this.revision = value;
        }

        public string Stamp()
        {
            return this.stamp;
        }

        public void Stamp(string value)
        {
            this.stamp = value;
        }

        public string Creator()
        {
            return this.creator;
        }

        public void Creator(string value)
        {
            this.creator = value;
        }

        public string Notes()
        {
            return this.notes;
        }

        public void Notes(string value)
        {
            this.notes = value;
        }

        public string Identifier()
        {
            return this.identifier;
        }

        public void Identifier(string value)
        {
            this.identifier = value;
        }

        public string Reference()
        {
            return this.reference;
        }

        public void Reference(string value)
        {
            this.reference = value;
        }

        /// <summary>
        /// Stored as an int with a default of 2. Zero or negative values are kept without
        /// complaint.
        /// </summary>
        public int Width()
        {
            return this.width;
        }

        public void Width(int value)
        {
            this.width = value;
        }

        /// <summary>
        /// Stored as an int with a default of 4, independent of Width().
        /// </summary>
        public int Height()
        {
            return this.height;
        }

        public void Height(int value)
        {
            this.height = value;
        }

        public string Location()
        {
            return this.location;
        }

        public void Location(string value)
        {
            this.location = value;
        }

        /// <summary>
        /// Returns ObjectId.Null until a value is set. Callers should test IsNull before using the
        /// result, because a null id refers to no database object.
        /// </summary>
        public ObjectId Anchor()
        {
            return this.anchor;
        }

        /// <summary>
        /// ObjectId is a struct, so the value is copied in. Later changes to the caller's variable
        /// do not reach this field.
        /// </summary>
        public void Anchor(ObjectId value)
        {
            this.anchor = value;
        }

        /// <summary>
        /// Field initializers run in textual order before any constructor body, so their place
        /// after the methods makes no difference. Many fields share the same ResourceStrings call
        /// and so start with the same text as each other.
        /// </summary>
        private string caption = ResourceStrings.C();
        private string prefix = ResourceStrings.C();
        private string suffix = ResourceStrings.C();
        private string format = ResourceStrings.C();
        /// <summary>
        /// Template, unit, code, mode, scope, kind, path, theme, identifier and reference take
        /// their defaults from calls other than the one shared by most text fields.
        /// </summary>
        private string template = ResourceStrings.JG();
        private string label = ResourceStrings.C();
        private string description = ResourceStrings.C();
        private string unit = ResourceStrings.ZS();
        private string code = ResourceStrings.Zs();
        private string tag = ResourceStrings.C();
        private string owner = ResourceStrings.C();
        private string category = ResourceStrings.C();
        private string key = ResourceStrings.C();
        private string alias = ResourceStrings.C();
        private string source = ResourceStrings.C();
        private string mode = ResourceStrings.jU();
        /// <summary>
        /// Scope and selector start from the same call, so both hold equal text until one is
        /// changed.
        /// </summary>
        private string scope = ResourceStrings.ZT();
        private string kind = ResourceStrings.Vs();
        private string note = ResourceStrings.C();
        private string selector = ResourceStrings.ZT();
        private string filter = ResourceStrings.C();
        /// <summary>
        /// Tolerance, hidden, dirty, offset and spacing have no initializer and start at 0.0 or
        /// false.
        /// </summary>
        private double tolerance;
        private string path = ResourceStrings.be();
        private bool autoscale = true;
        /// <summary>
        /// The default length range runs from 500.0 to 5000.0, so the maximum is ten times the
        /// minimum until either one is changed.
        /// </summary>
        private double minimumLength = 500.0;
        private double maximumLength = 5000.0;
        private bool hidden;
        private string heading = ResourceStrings.C();
        private bool highlighted = true;
        private bool dirty;
        private string prompt = ResourceStrings.C();
        private string message = ResourceStrings.C();
        private string hint = ResourceStrings.C();
        private string title = ResourceStrings.C();
        private string footer = ResourceStrings.C();
        private double offset;
        private double spacing;
        private string comment = ResourceStrings.C();
        private string theme = ResourceStrings.xm();
        private string revision = ResourceStrings.C();
        private string stamp = ResourceStrings.C();
        private string creator = ResourceStrings.C();
        private string notes = ResourceStrings.C();
        private string identifier = ResourceStrings.Hf();
        private string reference = ResourceStrings.gz();
        private int width = 2;
        private int height = 4;
        private string location = ResourceStrings.C();
        /// <summary>
        /// ObjectId.Null marks that no anchor object has been chosen yet.
        /// </summary>
        private ObjectId anchor = ObjectId.Null;
    }
}

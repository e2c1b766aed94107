/*
 * Keeps one bundle of export settings in private fields. Each field is read and written through a
 * property of the same name; Records exposes the annotation list itself.
 * Fields get their start values from initializers at the bottom of the class, most of them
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

        /// <summary>
        /// A plain property, so callers can also set it in an object initializer.
        /// </summary>
        public bool Enabled
        {
            get
            {
                return this.enabled;
            }
            set
            {
                this.enabled = value;
            }
        }

        /// <summary>
        /// Like each string setter in this class, it stores null or empty text without checking. A
        /// later reader may then get null instead of the resource-based default.
        /// </summary>
        public string Caption
        {
            get
            {
                return this.caption;
            }
            set
            {
                this.caption = value;
            }
        }

        public string Prefix
        {
            get
            {
                return this.prefix;
            }
            set
            {
                this.prefix = value;
            }
        }

        public string Suffix
        {
            get
            {
                return this.suffix;
            }
            set
            {
                this.suffix = value;
            }
        }

        public string Format
        {
            get
            {
                return this.format;
            }
            set
            {
                this.format = value;
            }
        }

        public string Template
        {
            get
            {
                return this.template;
            }
            set
            {
                this.template = value;
            }
        }

        public string Label
        {
            get
            {
                return this.label;
            }
            set
            {
                this.label = value;
            }
        }

        public string Description
        {
            get
            {
                return this.description;
            }
            set
            {
                this.description = value;
            }
        }

        public string Unit
        {
            get
            {
                return this.unit;
            }
            set
            {
                this.unit = value;
            }
        }

        public string Code
        {
            get
            {
                return this.code;
            }
            set
            {
                this.code = value;
            }
        }

        public string Tag
        {
            get
            {
                return this.tag;
            }
            set
            {
                this.tag = value;
            }
        }

        public string Owner
        {
            get
            {
                return this.owner;
            }
            set
            {
                this.owner = value;
            }
        }

        public string Category
        {
            get
            {
                return this.category;
            }
            set
            {
                this.category = value;
            }
        }

        public string Key
        {
            get
            {
                return this.key;
            }
            set
            {
                this.key = value;
            }
        }

        public string Alias
        {
            get
            {
                return this.alias;
            }
            set
            {
                this.alias = value;
            }
        }

        public string Source
        {
            get
            {
                return this.source;
            }
            set
            {
                this.source = value;
            }
        }

        public string Mode
        {
            get
            {
                return this.mode;
            }
            set
            {
                this.mode = value;
            }
        }

        public string Scope
        {
            get
            {
                return this.scope;
            }
            set
            {
                this.scope = value;
            }
        }

        public string Kind
        {
            get
            {
                return this.kind;
            }
            set
            {
                this.kind = value;
            }
        }

        public string Note
        {
            get
            {
                return this.note;
            }
            set
            {
                this.note = value;
            }
        }

        public string Selector
        {
            get
            {
                return this.selector;
            }
            set
            {
                this.selector = value;
            }
        }

        public string Filter
        {
            get
            {
                return this.filter;
            }
            set
            {
                this.filter = value;
            }
        }

        /// <summary>
        /// Returns 0.0 unless a value was set, because the field has no initializer. Negative
        /// values are stored as given.
        /// </summary>
        public double Tolerance
        {
            get
            {
                return this.tolerance;
            }
            set
            {
                this.tolerance = value;
            }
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
        /// Holds its own value with no link to Hidden. Both flags can be true at once, and
        /// deciding which one wins is up to the caller.
        /// </summary>
        public bool Visible
        {
            get
            {
                return this.visible;
            }
            set
            {
                this.visible = value;
            }
        }

        public string Path
        {
            get
            {
                return this.path;
            }
            set
            {
                this.path = value;
            }
        }

        /// <summary>
        /// Starts true, so automatic scaling is on unless a caller turns it off.
        /// </summary>
        public bool Autoscale
        {
            get
            {
                return this.autoscale;
            }
            set
            {
                this.autoscale = value;
            }
        }

        /// <summary>
        /// The minimum and maximum are stored independently. Nothing stops the minimum from
        /// exceeding the maximum: MinimumLength(6000) with the default maximum of 5000 leaves min
        /// greater than max.
        /// </summary>
        public double MinimumLength
        {
            get
            {
                return this.minimumLength;
            }
            set
            {
                this.minimumLength = value;
            }
        }

        /// <summary>
        /// Any value is accepted, including one below MinimumLength. A caller that needs an
        /// ordered range must check it.
        /// </summary>
        public double MaximumLength
        {
            get
            {
                return this.maximumLength;
            }
            set
            {
                this.maximumLength = value;
            }
        }

        public bool Hidden
        {
            get
            {
                return this.hidden;
            }
            set
            {
                this.hidden = value;
            }
        }

        public string Heading
        {
            get
            {
                return this.heading;
            }
            set
            {
                this.heading = value;
            }
        }

        /// <summary>
        /// Starts true, unlike Hidden and Dirty, which start false.
        /// </summary>
        public bool Highlighted
        {
            get
            {
                return this.highlighted;
            }
            set
            {
                this.highlighted = value;
            }
        }

        /// <summary>
        /// Nothing in this class raises this flag. Setting Caption or any other property
        /// leaves Dirty unchanged, so callers must set Dirty to true after a change and
        /// to false once it has been handled.
        /// </summary>
        public bool Dirty
        {
            get
            {
                return this.dirty;
            }
            set
            {
                this.dirty = value;
            }
        }

        public string Prompt
        {
            get
            {
                return this.prompt;
            }
            set
            {
                this.prompt = value;
            }
        }

        public string Message
        {
            get
            {
                return this.message;
            }
            set
            {
                this.message = value;
            }
        }

        public string Hint
        {
            get
            {
                return this.hint;
            }
            set
            {
                this.hint = value;
            }
        }

        public string Title
        {
            get
            {
                return this.title;
            }
            set
            {
                this.title = value;
            }
        }

        public string Footer
        {
            get
            {
                return this.footer;
            }
            set
            {
                this.footer = value;
            }
        }

        /// <summary>
        /// Returns 0.0 until set, because the offset field has no initializer. Spacing below works
        /// the same way.
        /// </summary>
        public double Offset
        {
            get
            {
                return this.offset;
            }
            set
            {
                this.offset = value;
            }
        }

        public double Spacing
        {
            get
            {
                return this.spacing;
            }
            set
            {
                this.spacing = value;
            }
        }

        public string Comment
        {
            get
            {
                return this.comment;
            }
            set
            {
                this.comment = value;
            }
        }

        public string Theme
        {
            get
            {
                return this.theme;
            }
            set
            {
                this.theme = value;
            }
        }

        public string Revision
        {
            get
            {
                return this.revision;
            }
            set
            {
                this.revision = value;
            }
        }

        public string Stamp
        {
            get
            {
                return this.stamp;
            }
            set
            {
                this.stamp = value;
            }
        }

        public string Creator
        {
            get
            {
                return this.creator;
            }
            set
            {
                this.creator = value;
            }
        }

        public string Notes
        {
            get
            {
                return this.notes;
            }
            set
            {
                this.notes = value;
            }
        }

        public string Identifier
        {
            get
            {
                return this.identifier;
            }
            set
            {
                this.identifier = value;
            }
        }

        public string Reference
        {
            get
            {
                return this.reference;
            }
            set
            {
                this.reference = value;
            }
        }

        /// <summary>
        /// Stored as an int with a default of 2. Zero or negative values are kept without
        /// complaint.
        /// </summary>
        public int Width
        {
            get
            {
                return this.width;
            }
            set
            {
                this.width = value;
            }
        }

        /// <summary>
        /// Stored as an int with a default of 4, independent of Width.
        /// </summary>
        public int Height
        {
            get
            {
                return this.height;
            }
            set
            {
                this.height = value;
            }
        }

        public string Location
        {
            get
            {
                return this.location;
            }
            set
            {
                this.location = value;
            }
        }

        /// <summary>
        /// Returns ObjectId.Null until a value is set. Callers should test IsNull before using the
        /// result, because a null id refers to no database object.
        /// </summary>
        /// <summary>
        /// ObjectId is a struct, so the value is copied in. Later changes to the caller's variable
        /// do not reach this field.
        /// </summary>
        public ObjectId Anchor
        {
            get
            {
                return this.anchor;
            }
            set
            {
                this.anchor = value;
            }
        }

        /// <summary>
        /// Field initializers run in textual order before any constructor body, so their place
        /// after the properties makes no difference. Many fields share the same ResourceStrings call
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

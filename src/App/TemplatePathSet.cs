/*
 * Holds seven path strings for template folders and files, with value semantics. Two instances are
 * equal when every string matches ordinally: case-sensitive, with null matching only null. Every
 * field can be changed through its Set method, so equality and the hash code follow the current
 * values. An instance changed after being used as a dictionary key or set member therefore sits in
 * the wrong hash bucket. Clone and Deconstruct copy the values out, and ToString lists them
 * between resource-string labels.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Text;
using TORRINOR;

namespace App
{
    /// <summary>Conjunto de rutas de carpetas y archivos de plantillas.</summary>
    public sealed class TemplatePathSet : IEquatable<TemplatePathSet>
    {
        private string viasFolder;

        private string blocksFolder;

        private string membretesFolder;

        private string templateFile;

        private string layoutFile;

        private string titleFile;

        private string sourceFile;

        /// <summary>
        /// Stores the seven arguments as given, with no null or path check.
        /// </summary>
        public TemplatePathSet(string viasFolder, string blocksFolder, string membretesFolder, string templateFile, string layoutFile, string titleFile, string sourceFile)
        {
            this.viasFolder = viasFolder;
            this.blocksFolder = blocksFolder;
            this.membretesFolder = membretesFolder;
            this.templateFile = templateFile;
            this.layoutFile = layoutFile;
            this.titleFile = titleFile;
            this.sourceFile = sourceFile;
        }

        /// <summary>
        /// Compared in Equals and mixed into the hash; the class is sealed, so this is the same
        /// Type for every instance.
        /// </summary>
        private Type EqualityContract => typeof(TemplatePathSet);

        public string GetViasFolder()
        {
            return viasFolder;
        }

        public void SetViasFolder(string value)
        {
            viasFolder = value;
        }

        public string GetBlocksFolder()
        {
            return blocksFolder;
        }

        public void SetBlocksFolder(string value)
        {
            blocksFolder = value;
        }

        public string GetMembretesFolder()
        {
            return membretesFolder;
        }

        public void SetMembretesFolder(string value)
        {
            membretesFolder = value;
        }

        public string GetTemplateFile()
        {
            return templateFile;
        }

        public void SetTemplateFile(string value)
        {
            templateFile = value;
        }

        public string GetLayoutFile()
        {
            return layoutFile;
        }

        public void SetLayoutFile(string value)
        {
            layoutFile = value;
        }

        public string GetTitleFile()
        {
            return titleFile;
        }

        public void SetTitleFile(string value)
        {
            titleFile = value;
        }

        public string GetSourceFile()
        {
            return sourceFile;
        }

        public void SetSourceFile(string value)
        {
            sourceFile = value;
        }

        /// <summary>
        /// Always puts a space before the closing brace, because PrintMembers returns true in every
        /// case.
        /// </summary>
        public override string ToString()
        {
            StringBuilder stringBuilder = new StringBuilder();
            stringBuilder.Append(Resources.ResourceStrings.acd());
            stringBuilder.Append(Resources.ResourceStrings.Ig());
            if (PrintMembers(stringBuilder))
            {
                stringBuilder.Append(' ');
            }
            stringBuilder.Append('}');
            return stringBuilder.ToString();
        }

        private bool PrintMembers(StringBuilder builder)
        {
            // Throws InsufficientExecutionStackException when the stack is nearly exhausted,
            // instead of overflowing it.
            RuntimeHelpers.EnsureSufficientExecutionStack();
            builder.Append(Resources.ResourceStrings.acE());
            // A null path appends nothing, leaving only its label.
            builder.Append((object)GetViasFolder());
            builder.Append(Resources.ResourceStrings.ace());
            builder.Append((object)GetBlocksFolder());
            builder.Append(Resources.ResourceStrings.acF());
            builder.Append((object)GetMembretesFolder());
            builder.Append(Resources.ResourceStrings.acf());
            builder.Append((object)GetTemplateFile());
            builder.Append(Resources.ResourceStrings.acG());
            builder.Append((object)GetLayoutFile());
            builder.Append(Resources.ResourceStrings.acg());
            builder.Append((object)GetTitleFile());
            builder.Append(Resources.ResourceStrings.acH());
            builder.Append((object)GetSourceFile());
            return true;
        }

        public static bool operator !=(TemplatePathSet left, TemplatePathSet right)
        {
            return !(left == right);
        }

        /// <summary>
        /// Reference-equal operands, including two nulls, are equal. A null left side is unequal to
        /// any non-null right side; otherwise Equals decides.
        /// </summary>
        public static bool operator ==(TemplatePathSet left, TemplatePathSet right)
        {
            return (object)left == (object)right || ((object)left != null && left.Equals(right));
        }

        /// <summary>
        /// Starts from the contract type's hash, then for each field in order multiplies by
        /// -1521134295 and adds that field's hash; a null string adds 0. Equal instances therefore
        /// hash alike, and any setter call can change the result.
        /// </summary>
        public override int GetHashCode()
        {
            return ((((((EqualityComparer<Type>.Default.GetHashCode(EqualityContract) * -1521134295 + EqualityComparer<string>.Default.GetHashCode(viasFolder)) * -1521134295 + EqualityComparer<string>.Default.GetHashCode(blocksFolder)) * -1521134295 + EqualityComparer<string>.Default.GetHashCode(membretesFolder)) * -1521134295 + EqualityComparer<string>.Default.GetHashCode(templateFile)) * -1521134295 + EqualityComparer<string>.Default.GetHashCode(layoutFile)) * -1521134295 + EqualityComparer<string>.Default.GetHashCode(titleFile)) * -1521134295 + EqualityComparer<string>.Default.GetHashCode(sourceFile);
        }

        /// <summary>
        /// Any object that is not a TemplatePathSet becomes null here and compares unequal.
        /// </summary>
        public override bool Equals(object obj)
        {
            return Equals(obj as TemplatePathSet);
        }

        /// <summary>
        /// The same instance is equal at once. Otherwise all seven strings must match ordinally, so
        /// paths differing only in letter case or a trailing separator are unequal.
        /// </summary>
        public bool Equals(TemplatePathSet other)
        {
            return (object)this == (object)other || ((object)other != null && EqualityContract == other.EqualityContract && EqualityComparer<string>.Default.Equals(viasFolder, other.viasFolder) && EqualityComparer<string>.Default.Equals(blocksFolder, other.blocksFolder) && EqualityComparer<string>.Default.Equals(membretesFolder, other.membretesFolder) && EqualityComparer<string>.Default.Equals(templateFile, other.templateFile) && EqualityComparer<string>.Default.Equals(layoutFile, other.layoutFile) && EqualityComparer<string>.Default.Equals(titleFile, other.titleFile) && EqualityComparer<string>.Default.Equals(sourceFile, other.sourceFile));
        }

        /// <summary>
        /// Copies the seven references; strings are immutable, so later Set calls on either copy
        /// leave the other unchanged.
        /// </summary>
        public TemplatePathSet Clone()
        {
            return new TemplatePathSet(this);
        }

        private TemplatePathSet(TemplatePathSet original)
        {
            viasFolder = original.viasFolder;
            blocksFolder = original.blocksFolder;
            membretesFolder = original.membretesFolder;
            templateFile = original.templateFile;
            layoutFile = original.layoutFile;
            titleFile = original.titleFile;
            sourceFile = original.sourceFile;
        }

        /// <summary>
        /// Lets callers write var (vias, blocks, membretes, template, layout, title, source) = set,
        /// reading through the getters in constructor order.
        /// </summary>
        public void Deconstruct(out string viasFolder, out string blocksFolder, out string membretesFolder, out string templateFile, out string layoutFile, out string titleFile, out string sourceFile)
        {
            viasFolder = GetViasFolder();
            blocksFolder = GetBlocksFolder();
            membretesFolder = GetMembretesFolder();
            templateFile = GetTemplateFile();
            layoutFile = GetLayoutFile();
            titleFile = GetTitleFile();
            sourceFile = GetSourceFile();
        }
    }
}

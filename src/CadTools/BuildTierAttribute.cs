/*
 * Marks a class with the build tier it belongs to (a number the classes carry as metadata).
 */
using System;

namespace CadTools
{
    [AttributeUsage(AttributeTargets.Class | AttributeTargets.Struct, Inherited = false)]
    public sealed class BuildTierAttribute : Attribute
    {
        public BuildTierAttribute(byte tier) { Tier = tier; }

        public byte Tier { get; }
    }

    /// <summary>Marks a class with a tag number (metadata carried beside the build tier).</summary>
    [AttributeUsage(AttributeTargets.Class | AttributeTargets.Struct, Inherited = false)]
    public sealed class TagAttribute : Attribute
    {
        public TagAttribute(byte tag) { Value = tag; }

        public byte Value { get; }
    }
}

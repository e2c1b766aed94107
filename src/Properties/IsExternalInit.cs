// Lets init-only setters and records compile for net48, whose base library lacks this marker type.
namespace System.Runtime.CompilerServices
{
    internal static class IsExternalInit { }
}

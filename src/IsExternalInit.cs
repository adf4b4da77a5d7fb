namespace System.Runtime.CompilerServices;

// netstandard2.1 lacks this marker type, which `init` accessors (record structs) need.
internal static class IsExternalInit
{
}

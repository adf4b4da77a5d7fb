/*
 * Identity strings for the plugin, declared const so they are copied into callers at compile time.
 */
namespace RallaNix;

internal static class PluginInfo {
    public const string GUID = "Dalviren.RallaNix";
    public const string NAME = "RallaNix";
    public const string VERSION = "0.1.0";
}

// Start-up messages of the plug-in, a resource like ResourceStrings: the text is not part of this
// source, so each accessor answers with its own key.
namespace App
{
    public static class PluginMessages
    {
        public static string VertexHelperListo() => "\nVertexHelperListo";
    }
}

/*
 * Registers the plug-in with AutoCAD, whose load and unload hooks both do nothing.
 */
using Autodesk.AutoCAD.Runtime;

namespace App
{
    public class PluginApplication : IExtensionApplication
    {
        public void Initialize()
        {
        }

        public void Terminate()
        {
        }
    }
}

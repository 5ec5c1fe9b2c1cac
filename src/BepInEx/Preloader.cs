/*
 * Declares two marker attributes for classes, and their constructors store nothing, so the id,
 * name and version arguments exist only in source. Because each is Conditional on the
 * CodeGeneration symbol, an application is kept in compiled metadata only where that symbol is
 * defined.
 */
#nullable disable

using System;

namespace BepInEx
{
    [AttributeUsage(AttributeTargets.Class, Inherited = false, AllowMultiple = false),
     System.Diagnostics.Conditional("CodeGeneration")]
    internal sealed class BepInAutoPluginAttribute : Attribute
    {
        public BepInAutoPluginAttribute(
            string id = null,
            string name = null,
            string version = null)
        {
        }
    }
}

namespace BepInEx.Preloader.Core.Patching
{
    [AttributeUsage(AttributeTargets.Class, Inherited = false, AllowMultiple = false),
     System.Diagnostics.Conditional("CodeGeneration")]
    internal sealed class PatcherAutoPluginAttribute : Attribute
    {
        public PatcherAutoPluginAttribute(
            string id = null,
            string name = null,
            string version = null)
        {
        }
    }
}

/*
 * Marks a patcher class for source generation of its metadata; because of the Conditional
 * attribute, uses of it are kept only when CodeGeneration is defined.
 */
using System;

namespace BepInEx.Preloader.Core.Patching
{
    [global::System.Diagnostics.Conditional("CodeGeneration")]
    [AttributeUsage(AttributeTargets.Class, Inherited = false, AllowMultiple = false)]
    internal sealed class PatcherAutoPluginAttribute : Attribute
    {
        /// <summary>
        /// The id, name and version arguments are not stored anywhere.
        /// </summary>
        public PatcherAutoPluginAttribute(string id = null, string name = null, string version = null)
        {
        }
    }
}

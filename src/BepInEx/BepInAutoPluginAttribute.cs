/*
 * Marks a class for source generation of plugin metadata; the attribute is dropped from use sites
 * unless the CodeGeneration symbol is defined.
 */
using System;

namespace BepInEx
{
    [global::System.Diagnostics.Conditional("CodeGeneration")]
    [AttributeUsage(AttributeTargets.Class, Inherited = false, AllowMultiple = false)]
    internal sealed class BepInAutoPluginAttribute : Attribute
    {
        /// <summary>
        /// All three arguments are accepted and discarded, since the constructor body is empty.
        /// </summary>
        public BepInAutoPluginAttribute(string id = null, string name = null, string version = null)
        {
        }
    }
}

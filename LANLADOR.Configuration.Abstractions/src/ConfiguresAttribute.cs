/*
 * Marks a class or struct, at most once, with one Type that is fixed when the attribute is built.
 */
using System;

namespace LANLADOR.Configuration.Abstractions
{
    [AttributeUsage(AttributeTargets.Class|AttributeTargets.Struct, AllowMultiple = false)]
    public sealed class ConfiguresAttribute : Attribute
    {
        public Type Target { get; private set; }

        public ConfiguresAttribute(Type target)
        {
            // There is no null check, so a null target is stored unchanged.
            Target = target;
        }
    }
}

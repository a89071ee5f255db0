/*
 * Attribute for fields only, allowed once per field and inherited by subclasses; it carries no
 * data.
 */
using System;
using Neon.Core.IO;

namespace Neon.Core.Attributes
{
    [AttributeUsage(AttributeTargets.Field, AllowMultiple = false, Inherited = true)]
    public class EntityGUIDRef : Attribute
    {
        public EntityGUIDRef()
        {
        }
    }
}

/*
 * Names the table an entity class maps to, in place of its class name.
 */
using System;

namespace Galvelin.CommonModel
{
    [AttributeUsage(AttributeTargets.Class)]
    public class TableNameAttribute : Attribute
    {
        public TableNameAttribute(string name)
        {
            this.Name = name;
        }
        public string Name { get; }
    }
}

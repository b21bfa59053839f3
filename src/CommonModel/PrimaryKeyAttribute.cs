/*
 * Marks the property that holds an entity's key.
 */
using System;

namespace Galvelin.CommonModel
{
    [AttributeUsage(AttributeTargets.Property)]
    public class PrimaryKeyAttribute : Attribute
    {
    }
}

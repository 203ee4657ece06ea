/*
 * Attribute for properties that holds a fixed column name string, read back through the Name
 * property.
 */
using Evritra.VantageService.Utilities;
using System;

namespace ValdeRel.Cache.Attibute
{
    [AttributeUsage(AttributeTargets.Property)]
    class TableField : System.Attribute
    {
        private readonly string _name;
        public string Name => _name;

        public TableField(string name)
        {
            _name = name;
        }
    }
}

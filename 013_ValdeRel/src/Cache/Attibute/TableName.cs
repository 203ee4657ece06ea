/*
 * Attribute for classes that holds a fixed table name string, read back through the Name property.
 */
using Evritra.VantageService.Utilities;
using System;

namespace ValdeRel.Cache.Attibute
{
    [AttributeUsage(AttributeTargets.Class)]
    class TableName : Attribute
    {
        private readonly string _name;
        public string Name => _name;

        public TableName(string name)
        {
            _name = name;
        }
    }
}

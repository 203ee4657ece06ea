/*
 * Attribute for a class or property that holds a fixed id string, read back through the Id
 * property.
 */
using Evritra.VantageService.Utilities;
using System;

namespace ValdeRel.Cache.Attibute
{
    [AttributeUsage(AttributeTargets.Class | AttributeTargets.Property)]
    class TableId : System.Attribute
    {
        private readonly string _id;
        public string Id => _id;

        public TableId(string id)
        {
            _id = id;
        }
    }
}

/*
 * Reads the table mapping that a model class declares through attributes. TableInfo takes the
 * table name from TableName and the key column from TableId.
 */
using ValdeRel.Cache.Attibute;
using System;
using System.Linq;
using System.Reflection;

namespace ValdeRel.Cache.Model
{
    public class BaseModel
    {
        public BaseModel() { }
        public static TableInfo GetModelInfo(Type modelType)
        {
            var modelInfo = new TableInfo(modelType);
            return modelInfo;
        }
    }


    public class TableInfo
    {
        private readonly TypeInfo _typeInfo;
        private readonly string _tableName;
        private readonly string _tableId;

        public TypeInfo TypeInfo => _typeInfo;
        public string TableName => _tableName;

        public string TableId => _tableId;

        /// <summary>
        /// The model type must carry both TableName and TableId. If either is absent,
        /// FirstOrDefault yields null and reading Name or Id throws.
        /// </summary>
        public TableInfo(Type modelType)
        {
            _typeInfo = modelType.GetTypeInfo();

            var firstAttribute = _typeInfo.GetCustomAttributes(typeof(TableName), false).FirstOrDefault();
            _tableName = ((TableName)firstAttribute).Name;

            var firstAttribute1 = _typeInfo.GetCustomAttributes(typeof(TableId), false).FirstOrDefault();
            _tableId = ((TableId)firstAttribute1).Id;

        }
    }
}

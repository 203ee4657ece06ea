/*
 * Builds SQL text for the table that belongs to entity type T and runs it through CacheStorage.
 * The constructor resolves the table name and id column once from
 * BaseModel.GetModelInfo(typeof(T)). The query and delete methods add a where clause that the
 * caller supplies or that an id overload builds. Insert and update build column and value lists
 * from the field map that AttributeHelper.GetTableFields returns. String literals are wrapped in
 * single quotes with each inner quote doubled, DateTime values are quoted in a fixed format, and
 * other values use invariant-culture text.
 */
using ValdeRel.Cache.Model;
using ValdeRel.Cache.Utils;
using ValdeRel.Storage;
using System;
using System.Collections.Generic;
using System.Globalization;

namespace ValdeRel.Cache.Dao
{
    class BaseDao<T> where T : new()
    {
        /// <summary>
        /// Set once in the constructor; every statement below reads TableName and TableId from it.
        /// </summary>
        private TableInfo _tableInfo;

        public TableInfo TableInfo => _tableInfo;

        public BaseDao()
        {
            _tableInfo = BaseModel.GetModelInfo(typeof(T));
        }

        /// <summary>
        /// conditions goes after where without any change, so callers must quote and escape their
        /// own literals. Null or empty selects the whole table.
        /// </summary>
        public T find(string conditions)
        {
            T entity = default;
            if (string.IsNullOrEmpty(conditions))
            {
                entity = CacheStorage.Query<T>($"select * from {TableInfo.TableName}");
            }
            else
            {
                entity = CacheStorage.Query<T>($"select * from {TableInfo.TableName} where {conditions}");
            }
            return entity;
        }

        public T find()
        {
            return find(null);
        }

        public T findById(string id)
        {
            // Inner quotes are doubled, so id a'b becomes 'a''b' inside the condition.
            return find($"{TableInfo.TableId}='{id?.Replace("'", "''")}'");
        }

        public T findById(int id)
        {
            // Numeric ids need no quoting, so 7 gives the condition Id= 7.
            return find($"{TableInfo.TableId}= {id}");
        }

        public T findById(Int64 id)
        {
            return find($"{TableInfo.TableId}= {id}");
        }

        /// <summary>
        /// Same rules as find, but returns the full list from CacheStorage.QueryList.
        /// </summary>
        public List<T> list(string conditions)
        {
            List<T> tList = null;
            if (string.IsNullOrEmpty(conditions))
            {
                tList = CacheStorage.QueryList<T>($"select * from {TableInfo.TableName}");
            }
            else
            {
                tList = CacheStorage.QueryList<T>($"select * from {TableInfo.TableName} where {conditions}");
            }
            return tList;
        }

        public List<T> list()
        {
            return list(null);
        }

        /// <summary>
        /// A DateTime is written quoted as yyyy-MM-dd HH:mm:ss.fff, whatever the current culture.
        /// Other values use Convert.ToString with the invariant culture, so a double 1.5 stays 1.5
        /// and never becomes 1,5.
        /// </summary>
        private static string FormatNonStringValue(object value)
        {
            if (value is DateTime dateTime)
            {
                return string.Format("'{0}'", dateTime.ToString("yyyy-MM-dd HH:mm:ss.fff", CultureInfo.InvariantCulture));
            }
            return Convert.ToString(value, CultureInfo.InvariantCulture);
        }

        private string JoinFieldValues(ICollection<object> values)
        {
            string strValue = string.Empty;
            foreach (object value in values)
            {

                // A comma goes before every value after the first, so a string "a" followed by the
                // int 2 yields 'a',2.
                if (!string.IsNullOrEmpty(strValue))
                {
                    strValue += ",";
                }
                // Only string values are quoted and escaped; dates are quoted and other types are
                // written with invariant culture formatting. A null value throws here.
                if (typeof(string) == value.GetType())
                {
                    strValue += string.Format("'{0}'", value.ToString().Replace("'", "''"));
                }
                else
                {
                    strValue += FormatNonStringValue(value);
                }
            }
            return strValue;
        }

        public bool insert(T t)
        {
            var fields = AttributeHelper.GetTableFields(t);
            // Names come from Keys and values from Values of the same map, so each column lines up
            // with its value only if both enumerate in the same order.
            string fieldNames = string.Join(",", fields.Keys);
            string fieldsValue = JoinFieldValues(fields.Values);
            return CacheStorage.Execute($"insert into {TableInfo.TableName}({fieldNames}) values({fieldsValue})");
        }

        public bool update(T t)
        {
            var fields = AttributeHelper.GetTableFields(t);
            // A null id value throws before any SQL is built, so an update never runs without its
            // where key.
            var id = fields[TableInfo.TableId];
            if (id == null)
            {
                throw new Exception("id value required");
            }
            string strValue = string.Empty;
            // Every field goes into the set list, the id column included, for example Id = 7,Name
            // = 'x'. A null field value throws at GetType.
            foreach (var field in fields)
            {
                if (!string.IsNullOrEmpty(strValue))
                {
                    strValue += ",";
                }
                if (typeof(string) == field.Value.GetType())
                {
                    strValue += string.Format("{0} = '{1}'", field.Key, field.Value.ToString().Replace("'", "''"));
                }
                else
                {
                    strValue += string.Format("{0} = {1}", field.Key, FormatNonStringValue(field.Value));
                }
            }

            // The id is quoted and escaped only when it is a string. Otherwise its ToString text
            // is used as it is, so 7 gives where Id= 7.
            string idValue = typeof(string) == id.GetType()
                ? string.Format("'{0}'", id.ToString().Replace("'", "''"))
                : id.ToString();
            return CacheStorage.Execute($"update {TableInfo.TableName} set {strValue} where {TableInfo.TableId}= {idValue}");
        }

        public bool delete(string condition)
        {
            // condition goes into the where clause unchanged. The deleteById overloads below build
            // it from an id.
            return CacheStorage.Execute($"delete from {TableInfo.TableName} where {condition}");
        }
        public bool deleteById(string id)
        {
            // Quoting matches findById(string): inner quotes are doubled and the whole value is
            // wrapped in single quotes.
            return delete($"{TableInfo.TableId}= '{id?.Replace("'", "''")}'");
        }

        public bool deleteById(int id)
        {
            return delete($"{TableInfo.TableId}= {id}");
        }

        public bool deleteById(Int64 id)
        {
            return delete($"{TableInfo.TableId}= {id}");
        }
    }
}

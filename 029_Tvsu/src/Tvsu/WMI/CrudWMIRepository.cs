/*
 * Maps objects of T to and from WMI instances by reflection. CreateClass builds the class schema,
 * Save turns entities into instances with ConvertEntityToWMIObject and Puts them, and the Find
 * methods run WQL selects and rebuild entities with ConvertWMIObjectToEntity. Key and ignore
 * metadata are read from T's attributes on first use of KeyPropertyName or IgnorePropertyNames.
 * Array properties are handled by a CrudWMIRepository of the element type, built through
 * reflection, so element classes are created and converted recursively. The CRUD methods log
 * failures at Info level and report them as false, an empty list or a new T.
 */
using System;
using System.Collections.Generic;
using System.Management;
using System.Reflection;
using Evritra.VantageService.Utilities;

namespace Tvsu.WMI
{
	/// <summary>
	/// Stores objects of T as instances of a WMI class named after T in root\Evritra. The property
	/// marked [Key] becomes the class key, and properties marked [Ignore] are left out.
	/// </summary>
	public class CrudWMIRepository<T> where T : new()
	{
		private readonly string _path;

		private HashSet<string> _ignorePropertyNames;

		/// <summary>
		/// Empty means the key has not been resolved yet. If T has no [Key] property, it stays
		/// empty, and every read rescans T's attributes.
		/// </summary>
		private string _keyPropertyName = string.Empty;

		private string KeyPropertyName
		{
			get
			{
				if (string.IsNullOrEmpty(_keyPropertyName))
				{
					InitPropertyAttribute();
				}
				return _keyPropertyName;
			}
		}

		/// <summary>
		/// Null until the first scan; InitPropertyAttribute fills this set and the key name in one
		/// pass.
		/// </summary>
		private HashSet<string> IgnorePropertyNames
		{
			get
			{
				if (_ignorePropertyNames == null)
				{
					InitPropertyAttribute();
				}
				return _ignorePropertyNames;
			}
		}

		public CrudWMIRepository()
		{
			// For DockInfo this gives "\root\Evritra:DockInfo".
			_path = "\\root\\Evritra:" + typeof(T).Name;
		}

		/// <summary>
		/// Returns true at once if the class exists. Otherwise it builds and Puts a new class. bool
		/// maps to Boolean, arrays to embedded-object arrays, and everything else, including bool?,
		/// to String.
		/// </summary>
		public bool CreateClass()
		{
			if (!ExistClass())
			{
				// An empty class name gives an unnamed class in root\Evritra; setting __CLASS
				// below names it after T.
				ManagementClass val = new ManagementClass("root\\Evritra", string.Empty, null);
				try
				{
					val["__CLASS"] = typeof(T).Name;
					val.Qualifiers.Add("SMS_Report", true);
					val.Qualifiers.Add("SMS_Group_Name", typeof(T).Name);
					val.Qualifiers.Add("SMS_Class_Id", typeof(T).Name);
					foreach (PropertyInfo item in typeof(T).GetRuntimeProperties())
					{
						if (IgnorePropertyNames.Contains(item.Name))
						{
							continue;
						}
						if (item.PropertyType == typeof(bool))
						{
							val.Properties.Add(item.Name, CimType.Boolean, false);
						}
						else if (item.PropertyType.BaseType == typeof(Array))
						{
							val.Properties.Add(item.Name, CimType.Object, true);
						}
						else
						{
							val.Properties.Add(item.Name, CimType.String, false);
						}
						// Only the property matching the [Key] name gets the Key qualifier.
						if (item.Name.Equals(KeyPropertyName))
						{
							val.Properties[item.Name].Qualifiers.Add("Key", true);
						}
						val.Properties[item.Name].Qualifiers.Add("SMS_Report", true);
					}
					val.Put();
				}
				catch (Exception ex)
				{
					LogUtil.Logger.Info($"Fail to create wmi class {typeof(T).Name}");
					LogUtil.Logger.Info(ex.Message);
					return false;
				}
			}
			return true;
		}

		public bool DeleteClass()
		{
			// DeleteAll catches and logs its own errors, so the class delete is still attempted if
			// some instances remain.
			DeleteAll();
			ManagementClass val = new ManagementClass(_path);
			try
			{
				val.Delete();
				return true;
			}
			catch (Exception ex)
			{
				LogUtil.Logger.Info($"Fail to delete wmi class {typeof(T).Name}");
				LogUtil.Logger.Info(ex.Message);
				return false;
			}
		}

		public bool Save(T t)
		{
			try
			{
				ManagementClass val = new ManagementClass(_path);
				// Put uses its default update-or-create behavior, so saving an entity whose key
				// already exists replaces that instance.
				ConvertEntityToWMIObject(t, val).Put();
				return true;
			}
			catch (Exception ex)
			{
				LogUtil.Logger.Info($"Fail to save record in {typeof(T).Name}");
				LogUtil.Logger.Info(ex.Message);
				return false;
			}
		}

		public bool Save(List<T> list)
		{
			try
			{
				ManagementClass managementClass = new ManagementClass(_path);
				// Instances are Put one at a time. If one fails, those already Put stay saved, the
				// rest are skipped, and false is returned.
				list.ForEach(delegate(T t)
				{
					ConvertEntityToWMIObject(t, managementClass).Put();
				});
				return true;
			}
			catch (Exception ex)
			{
				LogUtil.Logger.Info($"Fail to save records in {typeof(T).Name}");
				LogUtil.Logger.Info(ex.Message);
				return false;
			}
		}

		public List<T> FindByProperty(string propertyName, string propertyValue)
		{
			List<T> list = new List<T>();
			try
			{
				// If SearchByProperty failed and returned null, this throws, and the catch returns
				// the empty list.
				ManagementObjectCollection.ManagementObjectEnumerator managementObjectEnumerator = SearchByProperty(propertyName, propertyValue).GetEnumerator();
				ManagementObject val = null;
				while (managementObjectEnumerator.MoveNext())
				{
					val = (ManagementObject)managementObjectEnumerator.Current;
					T item = ConvertWMIObjectToEntity(val);
					list.Add(item);
				}
				return list;
			}
			catch (Exception ex)
			{
				LogUtil.Logger.Info($"Fail to find {propertyName}={propertyValue} in {typeof(T).Name}");
				LogUtil.Logger.Info(ex.Message);
				return list;
			}
		}

		/// <summary>
		/// When no instance matches, this returns a new default T, not null, because
		/// ConvertWMIObjectToEntity turns null into a fresh T. Use ExistsById to tell absence
		/// apart.
		/// </summary>
		public T FindById(string id)
		{
			try
			{
				ManagementObject managementObject = SearchById(id);
				return ConvertWMIObjectToEntity(managementObject);
			}
			catch (Exception ex)
			{
				LogUtil.Logger.Info($"Fail to find id={id} in {typeof(T).Name}");
				LogUtil.Logger.Info(ex.Message);
				return (T)Activator.CreateInstance(typeof(T));
			}
		}

		public List<T> FindAll()
		{
			List<T> list = new List<T>();
			string selectQuery = $"select * from {typeof(T).Name}";
			try
			{
				using (ManagementObjectSearcher val = new ManagementObjectSearcher("root\\Evritra", selectQuery))
				{
					ManagementObjectCollection managementObjectCollection = val.Get();
					// With no matches the loop is skipped and the empty list is returned.
					if (managementObjectCollection.Count > 0)
					{
						ManagementObjectCollection.ManagementObjectEnumerator managementObjectEnumerator = managementObjectCollection.GetEnumerator();
						while (managementObjectEnumerator.MoveNext())
						{
							ManagementObject managementObject = (ManagementObject)managementObjectEnumerator.Current;
							T item = ConvertWMIObjectToEntity(managementObject);
							list.Add(item);
						}
					}
				}
				return list;
			}
			catch (Exception ex)
			{
				LogUtil.Logger.Info($"Fail to find all records in {typeof(T).Name}");
				LogUtil.Logger.Info(ex.Message);
				return list;
			}
		}

		public void DeleteAll()
		{
			string selectQuery = $"select * from {typeof(T).Name}";
			try
			{
				using (ManagementObjectSearcher val = new ManagementObjectSearcher("root\\Evritra", selectQuery))
				{
					ManagementObjectCollection managementObjectCollection = val.Get();
					if (managementObjectCollection.Count <= 0)
					{
						return;
					}
					ManagementObjectCollection.ManagementObjectEnumerator managementObjectEnumerator = managementObjectCollection.GetEnumerator();
					// Instances are deleted one by one; an error stops the loop and leaves the
					// remaining instances in place.
					while (managementObjectEnumerator.MoveNext())
					{
						((ManagementObject)managementObjectEnumerator.Current).Delete();
					}
				}
			}
			catch (Exception ex)
			{
				LogUtil.Logger.Info($"Fail to delete all records in {typeof(T).Name}");
				LogUtil.Logger.Info(ex.Message);
			}
		}

		public void DeleteById(string id)
		{
			try
			{
				// A missing id is a no-op, since SearchById returns null.
				SearchById(id)?.Delete();
			}
			catch (Exception ex)
			{
				LogUtil.Logger.Info($"Fail to delete by id = {id} in {typeof(T).Name}");
				LogUtil.Logger.Info(ex.Message);
			}
		}

		public bool ExistsById(string id)
		{
			try
			{
				// A missing record and a failed query both give false.
				if (SearchById(id) == null)
				{
					return false;
				}
				return true;
			}
			catch (Exception ex)
			{
				LogUtil.Logger.Info($"Fail to detect if record with id = {id} in {typeof(T).Name}");
				LogUtil.Logger.Info(ex.Message);
				return false;
			}
		}

		private bool ExistClass()
		{
			ManagementClass val = new ManagementClass(_path);
			try
			{
				// Get loads the class definition; any exception, such as a missing class, is taken
				// to mean the class does not exist.
				val.Get();
				return true;
			}
			catch (Exception ex)
			{
				LogUtil.Logger.Info($"Fail to create wmi class {typeof(T).Name}");
				LogUtil.Logger.Info(ex.Message);
				return false;
			}
		}

		private ManagementObject SearchById(string id)
		{
			// Backslashes are escaped before quotes, so O'B\x becomes O\'B\\x in the quoted
			// literal. In the other order, the backslash added for the quote would itself be
			// doubled.
			string text = $"select * from {typeof(T).Name} where {KeyPropertyName} = '{id.Replace("\\", "\\\\").Replace("'", "\\'")}'";
			try
			{
				using (ManagementObjectSearcher val = new ManagementObjectSearcher("root\\Evritra", text))
				{
					ManagementObjectCollection managementObjectCollection = val.Get();
					// Only the first match is returned if several instances share the key value.
					if (managementObjectCollection.Count > 0)
					{
						ManagementObjectCollection.ManagementObjectEnumerator enumerator = managementObjectCollection.GetEnumerator();
						enumerator.MoveNext();
						return (ManagementObject)enumerator.Current;
					}
				}
				return null;
			}
			catch (Exception ex)
			{
				LogUtil.Logger.Info($"Fail to search record with id = {id} in {typeof(T).Name}");
				LogUtil.Logger.Info(ex.Message);
				return null;
			}
		}

		private ManagementObjectCollection SearchByProperty(string propertyName, string propertyValue)
		{
			string text = $"select * from {typeof(T).Name} where {propertyName} = '{propertyValue.Replace("\\", "\\\\").Replace("'", "\\'")}'";
			try
			{
				using (ManagementObjectSearcher val = new ManagementObjectSearcher("root\\Evritra", text))
				{
					return val.Get();
				}
			}
			catch (Exception ex)
			{
				LogUtil.Logger.Info($"Fail to search record with {propertyName} = {propertyValue} in {typeof(T).Name}");
				LogUtil.Logger.Info(ex.Message);
				return null;
			}
		}

		/// <summary>
		/// A property with both attributes counts as the key and is not ignored. If several
		/// properties carry [Key], the last one enumerated wins.
		/// </summary>
		private void InitPropertyAttribute()
		{
			_ignorePropertyNames = new HashSet<string>();
			foreach (PropertyInfo item in typeof(T).GetRuntimeProperties())
			{
				Attribute customAttribute = Attribute.GetCustomAttribute(item, typeof(KeyAttribute));
				Attribute customAttribute2 = Attribute.GetCustomAttribute(item, typeof(IgnoreAttribute));
				if (customAttribute is KeyAttribute)
				{
					_keyPropertyName = item.Name;
				}
				else if (customAttribute2 is IgnoreAttribute)
				{
					_ignorePropertyNames.Add(item.Name);
				}
			}
		}

		/// <summary>
		/// Returns a new T for null input. Per property, it handles arrays of embedded objects,
		/// bool? stored as text, or a direct assignment, which throws if the WMI value's type does
		/// not fit the property.
		/// </summary>
		public T ConvertWMIObjectToEntity(ManagementBaseObject managementObject)
		{
			T val = (T)Activator.CreateInstance(typeof(T));
			if (managementObject == null)
			{
				return val;
			}
			PropertyInfo[] properties = typeof(T).GetProperties();
			foreach (PropertyInfo propertyInfo in properties)
			{
				if (IgnorePropertyNames.Contains(propertyInfo.Name))
				{
					continue;
				}
				if (Type.GetTypeCode(propertyInfo.PropertyType) == TypeCode.Object && propertyInfo.PropertyType.BaseType == typeof(Array))
				{
					// The element type is found by stripping "[]" from the full name and looking
					// it up in that type's assembly, e.g. Tvsu.WMI.Dock.DockInfo[] gives
					// Tvsu.WMI.Dock.DockInfo.
					string text = propertyInfo.PropertyType.FullName.Replace("[]", string.Empty);
					Type type = propertyInfo.PropertyType.Assembly.GetType(text);
					Type type2 = typeof(CrudWMIRepository<>).MakeGenericType(type);
					object obj = Activator.CreateInstance(type2);
					Array array = (Array)managementObject.GetPropertyValue(propertyInfo.Name);
					Array array2 = Array.CreateInstance(type, array.Length);
					for (int j = 0; j < array.Length; j++)
					{
						object[] parameters = new object[1] { array.GetValue(j) };
						array2.SetValue(type2.GetMethod("ConvertWMIObjectToEntity").Invoke(obj, parameters), j);
					}
					propertyInfo.SetValue(val, array2);
					continue;
				}
				if (propertyInfo.PropertyType.IsGenericType && propertyInfo.PropertyType.GetGenericTypeDefinition() == typeof(Nullable<>) && Nullable.GetUnderlyingType(propertyInfo.PropertyType) == typeof(bool))
				{
					// bool? is stored as String by CreateClass, and a null value is saved as an
					// empty string. So empty or missing text reads back as null, and bool.Parse
					// accepts "True" or "false" in any case.
					string text2 = (string)managementObject.GetPropertyValue(propertyInfo.Name);
					if (string.IsNullOrEmpty(text2))
					{
						propertyInfo.SetValue(val, null);
						continue;
					}
					bool value = bool.Parse(text2);
					propertyInfo.SetValue(val, value);
					continue;
				}
				propertyInfo.SetValue(val, managementObject.GetPropertyValue(propertyInfo.Name));
			}
			return val;
		}

		/// <summary>
		/// Returns an unsaved instance; the caller must Put it.
		/// </summary>
		public ManagementObject ConvertEntityToWMIObject(T t, ManagementClass managementClass)
		{
			ManagementObject val = managementClass.CreateInstance();
			foreach (PropertyInfo propertyInfo in typeof(T).GetRuntimeProperties())
			{
				if (IgnorePropertyNames.Contains(propertyInfo.Name))
				{
					continue;
				}
				object value = propertyInfo.GetValue(t, null);
				if (value == null)
				{
					// Nulls are stored as empty strings. Only bool? reads back as null; a null
					// string property reads back as empty.
					val.SetPropertyValue(propertyInfo.Name, string.Empty);
				}
				else if (Type.GetTypeCode(propertyInfo.PropertyType) == TypeCode.Object && propertyInfo.PropertyType.BaseType == typeof(Array))
				{
					Type type = propertyInfo.PropertyType.Assembly.GetType(propertyInfo.PropertyType.FullName.Replace("[]", string.Empty));
					Type type2 = typeof(CrudWMIRepository<>).MakeGenericType(type);
					object obj = Activator.CreateInstance(type2);
					// CreateClass makes sure the element class exists before element instances are
					// created from it.
					type2.GetMethod("CreateClass").Invoke(obj, null);
					ManagementClass val2 = new ManagementClass("root\\Evritra:" + type.Name);
					List<ManagementObject> list = new List<ManagementObject>();
					foreach (object item in (Array)value)
					{
						object[] parameters = new object[2] { item, val2 };
						ManagementObject item2 = (ManagementObject)type2.GetMethod("ConvertEntityToWMIObject").Invoke(obj, parameters);
						list.Add(item2);
					}
					// Element instances are embedded in this array value, not Put as separate
					// instances.
					val.SetPropertyValue(propertyInfo.Name, list.ToArray());
				}
				else
				{
					val.SetPropertyValue(propertyInfo.Name, value);
				}
			}
			return val;
		}
	}
}

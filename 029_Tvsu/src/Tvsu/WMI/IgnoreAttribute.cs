/*
 * Marks a property that CrudWMIRepository leaves out of WMI.
 */
using System;

namespace Tvsu.WMI
{
	[AttributeUsage(AttributeTargets.Property)]
	public class IgnoreAttribute : Attribute
	{
	}
}

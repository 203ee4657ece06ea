/*
 * Marks the property CrudWMIRepository uses as the WMI class key.
 */
using System;

namespace Tvsu.WMI
{
	[AttributeUsage(AttributeTargets.Property)]
	public class KeyAttribute : Attribute
	{
	}
}

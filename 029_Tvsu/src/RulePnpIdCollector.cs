/*
 * Walks a rule tree depth-first and collects either the PnP ID strings of _PnPIDElement leaves or
 * copies of _DriverElement leaves, in the order the enclosures list them. Logical enclosures are
 * descended into, except NotElement, whose children are skipped, so nothing under a negation is
 * collected. Each public entry point fills one list in place. If an exception occurs, it logs the
 * message and returns whatever was gathered before the failure.
 */
using System;
using System.Collections.Generic;
using Evritra.VantageService.Utilities;
using Tvt.XmlPackageProcessor;

public static class RulePnpIdCollector
{
	public static List<string> CollectPnpIds(IRule rule)
	{
		List<string> list = new List<string>();
		try
		{
			CollectPnpIdsRecursive(rule, list);
		}
		catch (Exception ex)
		{
			LogUtil.Logger.Error("CollectPnpIdsRecursive error " + ex.Message);
		}
		return list;
	}

	private static void CollectPnpIdsRecursive(IRule rule, List<string> result)
	{
		if (rule == null)
		{
			return;
		}
		switch (rule.RuleType)
		{
		case RuleType.Logical:
		{
			ILogicalEnclosure val = rule as ILogicalEnclosure;
			if (!(val is NotElement))
			{
				foreach (IRule rule2 in (ElementList)val.Rules)
				{
					CollectPnpIdsRecursive(rule2, result);
				}
			}
			break;
		}
		case RuleType.Element:
		{
			_PnPIDElement val2 = rule as _PnPIDElement;
			if (val2 != null)
			{
				// Duplicates are kept, because nothing here removes repeated IDs.
				result.Add(val2.PnPId);
			}
			break;
		}
		}
	}

	public static List<_DriverElement> CollectDriverInfo(IRule rule)
	{
		List<_DriverElement> list = new List<_DriverElement>();
		try
		{
			CollectDriverInfoRecursive(rule, list);
		}
		catch (Exception ex)
		{
			LogUtil.Logger.Error("CollectDriverInfoRecursive error " + ex.Message);
		}
		return list;
	}

	private static void CollectDriverInfoRecursive(IRule rule, List<_DriverElement> result)
	{
		if (rule == null)
		{
			return;
		}
		switch (rule.RuleType)
		{
		case RuleType.Logical:
		{
			ILogicalEnclosure val = rule as ILogicalEnclosure;
			if (!(val is NotElement))
			{
				foreach (IRule rule2 in (ElementList)val.Rules)
				{
					CollectDriverInfoRecursive(rule2, result);
				}
			}
			break;
		}
		case RuleType.Element:
		{
			_DriverElement val2 = rule as _DriverElement;
			if (val2 != null)
			{
				// A copy is stored, not the element itself. The copy has cloned HardwareID and
				// Comment arrays, so callers can change the result without changing the rule
				// tree's arrays.
				result.Add(CreateDriverElementCopy(val2));
			}
			break;
		}
		}
	}

	private static _DriverElement CreateDriverElementCopy(_DriverElement driverElement)
	{
		_DriverElement val = new _DriverElement();
		val.File = driverElement.File;
		val.ServiceName = driverElement.ServiceName;
		val.HardwareID = ((driverElement.HardwareID != null) ? ((string[])driverElement.HardwareID.Clone()) : null);
		val.Level = driverElement.Level;
		val.Version = NormalizeVersion(driverElement.Version);
		val.Date = driverElement.Date;
		val.HasDate = driverElement.HasDate;
		val.Comment = ((driverElement.Comment != null) ? ((string[])driverElement.Comment.Clone()) : null);
		return val;
	}

	private static string NormalizeVersion(string version)
	{
		if (string.IsNullOrEmpty(version))
		{
			return version;
		}
		// Keeps the text before the first caret, so "1.2.3^x" gives "1.2.3". A version with no
		// caret comes back whole.
		return version.Split(new char[1] { '^' })[0];
	}
}

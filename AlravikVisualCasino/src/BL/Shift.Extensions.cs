/*
 * List extensions that find the first shift, in list order, whose IsTimeInShift accepts a time;
 * GetShift returns null and ShiftName returns an empty string when none does.
 */
using System;
using System.Collections.Generic;
using System.Data.Common;
using System.Data.SqlClient;
using Renronia.Data;

namespace Alravik.VisualCasino.BL
{
	public static class ShiftExtension
	{
		public static string ShiftName(this List<Shift> shifts, DateTime time)
		{ 
			Shift shift = shifts.GetShift(time);
			if (shift == null)
			{
				return "";
			}

			return shift.ShiftName;
		}

		public static Shift GetShift(this List<Shift> shifts, DateTime time)
		{
			foreach (Shift shift in shifts)
			{
				if (shift.IsTimeInShift(time))
				{
					return shift;
				}
			}

			return null;
		}
	}
}

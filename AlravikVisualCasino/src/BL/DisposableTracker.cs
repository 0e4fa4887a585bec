using System;
using System.Collections.Generic;

namespace Alravik.VisualCasino.BL
{
	/// <summary>
	/// Counts the live instances of disposable objects per type, to find the ones never disposed.
	/// </summary>
	public static class DisposableTracker
	{
		private static readonly Dictionary<Type, int> counts = new Dictionary<Type, int>();

		public static void AddCount(object obj)
		{
			lock (counts)
			{
				int count;
				counts.TryGetValue(obj.GetType(), out count);
				counts[obj.GetType()] = count + 1;
			}
		}

		public static void RemoveCount(object obj)
		{
			lock (counts)
			{
				int count;
				counts.TryGetValue(obj.GetType(), out count);
				counts[obj.GetType()] = count - 1;
			}
		}
	}
}

/*
 * Returns a new list on each call holding LicenseTest, SinTest and CidTest objects, in that order.
 */
using System.Collections.Generic;
using GalnoBex.Debugging;

namespace Alravik.VisualCasino.Tests
{
	public class Testers
	{
		public static List<ITest> GetTests()
		{
			return new List<ITest>
			{
				new LicenseTest(),
				new SinTest(),
				new CidTest()
			};
		}
	}
}

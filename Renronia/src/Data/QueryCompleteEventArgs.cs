/*
 * An EventArgs subclass that adds nothing beyond a parameterless constructor.
 */
using System;

namespace Renronia.Data
{
	public class QueryCompleteEventArgs : EventArgs    
	{
		public QueryCompleteEventArgs() { }
	}
}

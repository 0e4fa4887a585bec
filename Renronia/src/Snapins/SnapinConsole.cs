/*
 * Hosts snapins and finds snapin types by reflection. GetSnapInViewers reads every type of the
 * assembly that called it and keeps the classes that implement an interface named ISnapIn. It
 * writes each match to the console and returns the matches in the order GetTypes yields them.
 */
using System;
using System.Collections.Generic;
using System.Reflection;

namespace Renronia.Snapins
{
	/// <summary>
	/// Hosts snapins.
	/// </summary>
	public class SnapinConsole : Renronia.Snapins.ISnapInConsole
	{
		#region ISnapinConsole Members

		/// <summary>
		/// Returns the currently displayed snapin.
		/// </summary>
		public ISnapIn ActiveSnapIn {
			get { throw new Exception("The method or operation is not implemented."); }
		}


        /// <summary>
        /// Finds all implementors of ISnapin in the calling assembly.
        /// </summary>
        public List<Type> GetSnapInViewers()
        {
            List<Type> x = new List<Type>();

            // GetCallingAssembly resolves to the caller of GetSnapInViewers, so a call from
            // another assembly scans that assembly, not this one.
            Assembly a = System.Reflection.Assembly.GetCallingAssembly();
            Type[] types = a.GetTypes();

            foreach (Type t in types)
            {
                // IsClass excludes interfaces, structs and enums but keeps abstract classes.
                if (t.IsClass == true)
                {
                    // GetInterface matches by simple name, case-sensitively, so an ISnapIn from
                    // any namespace counts; null means no such interface.
                    Type intrface = t.GetInterface("ISnapIn");
                    if (intrface != null)
                    {
                        Console.WriteLine("Found snapin: " + t.FullName);
                        x.Add(t);
                    }
                }
            }
            return x;
        }


        public void BrowseObject(object sender, BrowseMode browseMode, Guid nodeGuid) {
			throw new Exception("The method or operation is not implemented.");
		}

		public void ChangeNotify(object sender, ChangeNotifyType changeType, Guid nodeGuid, object data) {
			throw new Exception("The method or operation is not implemented.");
		}

		/// <summary>
		/// Returns the currently displayed snapin.
		/// </summary>
		/// <returns></returns>
		public ISnapIn GetActiveSnapIn() {
			throw new Exception("The method or operation is not implemented.");
		}

		#endregion
	}
}

/*
 * Holds a destination's ID and display name as a simple in-memory IDestination, with a static
 * lookup that finds a destination in a list by its ID, ignoring case and surrounding spaces.
 */
using System;
using System.Collections.Generic;
using System.Data.Common;
using Renronia.Data;
using GalnoBex.Data;

namespace Alravik.VisualCasino.BL
{
    public class Destination : IDestination
    {
        public string DestinationId
        {
            get { return destinationId; }
            set { destinationId = value; }
        }

        public string DestinationName
        {
            get { return destinationName; }
            set { destinationName = value; }
        }

        string destinationId = "";
        string destinationName = "";


        /// <summary>
        /// Returns the index of the first entry whose trimmed, upper-cased ID equals that of
        /// destinationToFind, or -1 when none does or the list is empty; for example " abc" matches
        /// "ABC ".
        /// </summary>
        public static int Find(List<IDestination> destinationList, IDestination destinationToFind)
        {
            int index = 0;
            foreach (IDestination destination in destinationList)
            {
                if (destination.DestinationId.Trim().ToUpper() == destinationToFind.DestinationId.Trim().ToUpper())
                {
                    return index;
                }
                index++;
            }
            return -1;
        }
    }
}

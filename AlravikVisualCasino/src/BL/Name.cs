/*
 * Holds a person's first, middle and last name with a date of birth, and turns the name into
 * display text. Every static and instance ToString overload ends in ToString(IName, bool), and the
 * overloads that take no order flag use last-first order. Value mirrors DOB so a Name can also
 * serve as an IDateValue. Keyword adds the same trimmed, case-insensitive list lookup used by
 * Destination, and GroupName only wraps a string.
 */
using System;
using System.Collections.Generic;

namespace Alravik.VisualCasino.BL
{
    public class Name : IName, IDateValue
    {
        public string First
        {
            get { return first; }
            set { first = value; }
        }

        public string Last
        {
            get { return last; }
            set { last = value; }
        }

        public string Middle
        {
            get { return middle; }
            set { middle = value; }
        }

        public DateTime DOB
        {
            get { return dob; }
            set { dob = value; }
        }


        /// <summary>
        /// Reads and writes the same field as DOB, so a Name can be passed wherever an IDateValue
        /// is expected, such as SinDob.ToSinDob.
        /// </summary>
        public DateTime Value
        {
            get { return DOB; }
            set { DOB = value; }
        }


        string first = "";
        string last = "";
        string middle = "";
        DateTime dob = DateTime.MinValue;


        /// <summary>
        /// DOB is not set here and stays at DateTime.MinValue until it is assigned.
        /// </summary>
        public Name(string first, string middle, string last)
        {
            this.first = first;
            this.middle = middle;
            this.last = last;
        }


        public static string ToString(string first, string middle, string last, bool lastFirst)
        {
            return ToString(new Name(first, middle, last), lastFirst);
        }

        /// <summary>
        /// A null name, and any null or blank part, becomes empty text. Middle and last are
        /// trimmed, first is used as given, and a non-blank middle gets a trailing space. For
        /// example, Ann/B/Lee gives "Lee, Ann B " with lastFirst and "Ann B Lee" without it.
        /// </summary>
        public static string ToString(IName name, bool lastFirst)
        {
            string middleInitial, lastName, firstName;
            if (name == null)
            {
                middleInitial = "";
                lastName = "";
                firstName = "";
            }
            else
            {
                if (name.Middle == null)
                {
                    middleInitial = "";
                }
                else if (name.Middle.Trim().Equals(""))
                {
                    middleInitial = "";
                }
                else
                {
                    middleInitial = name.Middle.Trim() + " ";
                }

                if (name.Last == null)
                {
                    lastName = "";
                }
                else if (name.Last.Trim().Equals(""))
                {
                    lastName = "";
                }
                else
                {
                    lastName = name.Last.Trim();
                }

                if (name.First == null)
                {
                    firstName = "";
                }
                else if (name.First.Trim().Equals(""))
                {
                    firstName = "";
                }
                else
                {
                    firstName = name.First;
                }
            }

            string fullName = "";
            if (lastFirst)
            {
                fullName = lastName + ", " + firstName + " " + middleInitial;
            }
            else
            {
                fullName = firstName + " " + middleInitial + lastName;
            }

            // With lastFirst and every part blank, the text is a comma plus spaces. Trimming
            // leaves a lone comma, which is replaced with an empty string.
            if (fullName.Trim().Equals(","))
            {
                fullName = "";
            }

            return fullName;
        }

        /// <summary>
        /// Uses last-first order, and the parameterless override below comes through here too.
        /// </summary>
        public static string ToString(IName name)
        {
            return ToString(name, true);
        }

        public string ToString(bool lastFirst)
        {
            return ToString(this, lastFirst);
        }

        public override string ToString()
        {
            return ToString(this);
        }
    }

    public class Keyword : IValue
    {
        public string Value
        {
            get { return value; }
            set { this.value = value; }
        }

        string value = "";


        /// <summary>
        /// Matches on Value using the same rule as Destination.Find: trimmed, case-insensitive,
        /// returning the index of the first match or -1.
        /// </summary>
        public static int Find(List<IValue> valueList, IValue valueToFind)
        {
            int index = 0;
            foreach (IValue value in valueList)
            {
                if (value.Value.Trim().ToUpper() == valueToFind.Value.Trim().ToUpper())
                {
                    return index;
                }
                index++;
            }
            return -1;
        }
    }

    public class GroupName : IValue
    {
        public string Value
        {
            get { return value; }
            set { this.value = value; }
        }

        string value = "";
    }
}

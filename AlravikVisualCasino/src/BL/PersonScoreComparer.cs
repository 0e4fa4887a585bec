using System;
using System.Collections.Generic;

namespace Alravik.VisualCasino.BL
{
    /// <summary>
    /// Used to sort a list using on Person Score
    /// </summary>
    /// <remark>Sample code:
    /// Finder.SearchResults.Sort(new PersonScoreComparer(true));
    /// </remark>
    public class PersonScoreComparer : IComparer<Person>
    {
        /// <summary>
        /// Always overwritten by the only constructor.
        /// </summary>
        private bool useSortScore = true;

        public PersonScoreComparer(bool useSortScore)
        {
            this.useSortScore = useSortScore;
        }

        /// <summary>
        /// Evaluates whether one person is of a higher score than another person
        /// </summary>
        /// <param name="person1">person 1 to evaluate</param>
        /// <param name="person2">person 2 to evaluate</param>
        /// <returns>the value of the comparison (-1, 0, 1) </returns>
        public int Compare(Person person1, Person person2)
        {
            //Check for null values in case the list is corrupt
            if (person1 == null && person2 == null)
            {
                return 0;
            }

            // Nulls sort first.
            if (person1 == null)
            {
                return -1;
            }

            if (person2 == null)
            {
                return 1;
            }

            int result = 0;

            if (useSortScore)
            {
                // SortScore sorts ascending.
                result = person1.SortScore.CompareTo(person2.SortScore);
            }

            if (result == 0)
            {
                // Negated so higher Score sorts first.
                result = -person1.Score.CompareTo(person2.Score);
            }

            if (result == 0)
            {
                // Ties on score are broken by ascending PersonId.
                result = person1.PersonId.CompareTo(person2.PersonId);
            }

            return result;
        }
    }
}

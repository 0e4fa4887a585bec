/*
 * Holds one alternate name and birth date for a person and controls how it serializes. The four
 * overridden score properties are excluded both by JsonIgnore and by ShouldSerialize methods
 * returning false, and the birth date travels as text through dateOfBirth. ToCompareString
 * produces the key the alert insert code uses to detect duplicate aliases.
 */
using Newtonsoft.Json;
using System;

namespace Alravik.VisualCasino.SinClient7.BL
{
    public class Alias : IdObject
    {
        public string firstName, middleName, lastName;


        /// <summary>
        /// Newtonsoft calls ShouldSerialize plus the member name and skips that member when the
        /// method returns false.
        /// </summary>
        public bool ShouldSerializemappedScore()
        {
            return false;
        }
        public bool ShouldSerializetextScore()
        {
            return false;
        }

        public bool ShouldSerializesortScore()
        {
            return false;
        }

        public bool ShouldSerializefloatScore()
        {
            return false;
        }

        [JsonIgnore]
        public override double mappedScore { get; set; }
        [JsonIgnore]
        public override double textScore { get; set; }
        [JsonIgnore]
        public override int sortScore { get; set; }
        [JsonIgnore]
        public override float floatScore { get; set; }

        /// <summary>
        /// MinValue marks an unknown birth date; the alert code compares against it.
        /// </summary>
        [JsonIgnore]
        public DateTime dateOfBirth_date = DateTime.MinValue;

        public string dateOfBirth
        {
            get
            {
                return SinConnection2.DateTimeToString(this.dateOfBirth_date);
            }
            set
            {
                this.dateOfBirth_date = SinConnection2.StringToDateTime(value);
            }
        }

        /// <summary>
        /// Replaces null name parts with empty strings on this instance, then joins first, last and
        /// middle name with ~ and the birth date text. For example, first Ann, last Lee and no
        /// middle name give Ann~Lee~~ followed by the date, whose text depends on the current
        /// culture.
        /// </summary>
        internal string ToCompareString()
        {
            if (firstName == null)
            {
                firstName = "";
            }
            if (lastName == null)
            {
                lastName = "";
            }
            if (middleName == null)
            {
                middleName = "";
            }
            return firstName + "~" + lastName + "~" + middleName + "~" + dateOfBirth_date.ToString();
        }

    }
}

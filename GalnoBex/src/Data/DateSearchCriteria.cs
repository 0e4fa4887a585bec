using System;

namespace GalnoBex.Data
{
    [Serializable()]
    public class DateSearchCriteria : IDateSearchCriteria
    {
        /// <summary>
        /// Exactly one of these three flags is true; the setters keep it so. The default is last
        /// weeks.
        /// </summary>
        private bool lastWeeks = true;
        private bool lastMonths = false;
        private bool dateRange = false;

        /// <summary>
        /// The caption for the date range
        /// </summary>
        public string DateCaption{get;set;}

        /// <summary>
        /// When false, the extension methods give MinValue dates, an empty clause and no
        /// parameters.
        /// </summary>
        public bool DateLimiting { get;set;}

        /// <summary>
        /// Gets or sets a value indicating whether this view will use the last
        /// the number of weeks specified in the <see cref="WeeksValue"/> property.
        /// </summary>
        /// <value><c>true</c> if [last weeks]; otherwise, <c>false</c>.</value>
        public bool LastWeeks
        {
            get
            {
                return lastWeeks;
            }
            set
            {
                // Turning an option on clears the other two. Setting the value it already has
                // changes nothing.
                if (lastWeeks == false && value == true)               
                {
                    lastMonths = false;
                    dateRange = false;
                }
                else if (lastWeeks == true && value == false)
                {
                    // Turning LastWeeks off selects DateRange.
                    lastMonths = false;
                    dateRange = true;
                }
                this.lastWeeks = value;
            }
        }

        /// <summary>
        /// Gets or sets a value indicating whether this view will use the last
        /// the number of months represented in the <see cref="MonthsValue"/>
        /// property.
        /// </summary>
        /// <value><c>true</c> if [last months]; otherwise, <c>false</c>.</value>
        public bool LastMonths
        {
            get
            {
                return lastMonths;
            }
            set
            {
                if (lastMonths == false && value == true)
                {
                    lastWeeks = false;
                    dateRange = false;
                }
                else if (lastMonths == true && value == false)
                {
                    // Turning LastMonths off falls back to LastWeeks.
                    lastWeeks = true;
                    dateRange = false;
                }
                this.lastMonths = value;
            }
        }

        /// <summary>
        /// Gets or sets a value indicating whether this view will use
        /// a date range represented by <see cref="DateRangeStart"/> and
        /// <see cref="DateRangeEnd"/>
        /// </summary>
        /// <value><c>true</c> if [date range]; otherwise, <c>false</c>.</value>
        public bool DateRange
        {
            get
            {
                return dateRange;
            }
            set
            {
                if (dateRange == false && value == true)
                {
                    lastWeeks = false;
                    lastMonths = false;
                }
                else if (dateRange == true && value == false)
                {
                    // Turning DateRange off falls back to LastWeeks.
                    lastWeeks = true;
                    lastMonths = false;
                }
                this.dateRange = value;
            }
        }

        /// <summary>
        /// Gets or sets the number of weeks to select the date range.
        /// </summary>
        /// <value>The weeks value.</value>
        /// <seealso cref="LastWeeks"/>
        public int WeeksValue { get; set; }

        /// <summary>
        /// Gets or sets the ammount of months for the date range.
        /// </summary>
        /// <value>The months value.</value>
        /// <seealso cref="LastMonths"/>
        public int MonthsValue { get; set; }

        /// <summary>
        /// Gets or sets the start date to use when <see cref="DateRange"/> is
        /// the selected date range option.
        /// </summary>
        /// <value>The date range start.</value>
        public DateTime DateRangeStart { get; set; }

        /// <summary>
        /// Gets or sets the end date to use when <see cref="DateRange"/> is the
        /// selected date range option.
        /// </summary>
        /// <value>The date range end.</value>
        public DateTime DateRangeEnd { get; set; }

        /// <summary>
        /// When true, the buffered end is DateRangeEnd plus 1 ms instead of the following day, so
        /// the time of day counts.
        /// </summary>
        public bool UseTimeRange { get; set; }           
    }
}

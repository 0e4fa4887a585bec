/*
 * Declares the read-write contract for a SIN alert: its number, its status and origin each given
 * as an Id and a Name string, its description and flags, its alert dates, and a flat set of person
 * and occurrence details.
 */
using System;

namespace Alravik.VisualCasino.BL
{
    #region interface
    public interface ISinEntity
    {
        int SinAlertNumber          { get; set; }        // unique
                                    
        string SinStatusId          { get; set; }        // NEW, pending, sent, etc.  look in xeTable 001
        string SinStatusName		{ get; set; }

        string SinOriginId          { get; set; }        // (I)nternal or (E)xternal  look in xeTable 002
        string SinOriginName		{ get; set; }

        string SinDescription		{ get; set; }
        /// <summary>
        /// SinPurge and SinAnonymous are strings rather than bool, so code must compare them as
        /// text.
        /// </summary>
        string SinPurge             { get; set; }
        string SinAnonymous         { get; set; }
        
        /// <summary>
        /// These dates are non-nullable DateTime, so a missing date has to be carried as some
        /// DateTime value, such as DateTime.MinValue.
        /// </summary>
        DateTime SinDate            { get; set; }
        DateTime UTCSinDate         { get; set; }


        PersonType PersonType       { get; set; }
        bool IsCid                  { get; set; }
        string Race                 { get; set; }
        string Gender               { get; set; }
        string Height               { get; set; }
        string Weight               { get; set; }
        string HairColor            { get; set; }
        string EyeColor             { get; set; }
        string Identification       { get; set; }
        string Vehicle              { get; set; }
        string History              { get; set; }
        string PersonCreatedByCustomerCode    { get; set; }
        string PersonCreatedByCustomerId    { get; set; }
        string PersonId            		    { get; set; }
        string Category                     { get; set; }
        string Comment                      { get; set; }
        DateTime LastUpdate                 { get; set; }
        string OccurrenceType               { get; set; }
        string OccurrenceNotes              { get; set; }
        DateTime OccurrenceDate             { get; set; }
        DateTime DOB                        { get; set; }
        int ReplyCount						{ get; set; } // check how many times this SINAlert was replied to
        /// <summary>
        /// Separate from SinAlertNumber; both are plain ints, and the interface enforces no link
        /// between them.
        /// </summary>
        int OriginalSinAlertNumber          { get; set; }
    }
    #endregion
}

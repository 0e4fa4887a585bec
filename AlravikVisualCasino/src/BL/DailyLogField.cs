/*
 * Names daily-log fields as an enum numbered by position, from Keyword 0 to ClearanceGroupGuid 25;
 * most items appear as a Name and Guid pair.
 */
namespace Alravik.VisualCasino.BL
{
    public enum DailyLogField
    {
        Keyword,
        Number,

        TypeName,
        TypeGuid,
        SubTypeName,
        SubTypeGuid,
        
        CreatedByName,
        CreatedByGuid,
        
        PersonName,
        PersonGuid,
        
        /// <summary>
        /// Adding a member above here shifts the implicit value of each member after it.
        /// </summary>
        Continuous,
        HighPriority,
        IsExecutiveSummary,
        ProcduralViolation,
        
        GeneralLocationName,
        GeneralLocationGuid,
        
        SpecificLocationName,
        SpecificLocationGuid,
        
        CameraName,
        CameraGuid,
        
        MonitorName,
        MonitorGuid,
        
        ShiftName,
        ShiftGuid,
        
        DailyLogStatus,
        ClearanceGroupGuid,
    }
}

/*
 * Names dispatch fields numbered by position, DispatchNumber 0 to DispatchStatus 16; most come as
 * Name and Guid pairs, while Location and ShiftGuid stand alone.
 */
namespace Alravik.VisualCasino.BL
{
    public enum DispatchField
    {
        DispatchNumber,
        Keyword,

        TypeName,
        TypeGuid,
        
        PriorityName,
        PriorityGuid,
        
        CreatedByName,
        CreatedByGuid,
        
        PersonnelName,
        PersonnelGuid,
        
        Location,
        GeneralLocationName,
        GeneralLocationGuid,
        
        SpecificLocationName,
        SpecificLocationGuid,

        ShiftGuid,
        
        DispatchStatus
    }
}

/*
 * Names incident fields numbered by position, from Keyword 0 to ClearanceGroupGuid 23; people,
 * types and locations come as Name and Guid pairs, while flags such as HasVideo stand alone.
 */
namespace Alravik.VisualCasino.BL
{
    public enum IncidentField
    {

        Keyword,
        
        TypeName,
        TypeGuid,
        SubTypeName,
        SubTypeGuid,
        
        CreatedByName,
        CreatedByGuid,
        
        PersonName,
        PersonGuid,
        
        HasVideo,
        PoliceInvolved,
        IsExecutiveSummary,
        PoliceInfo,
        GamingCommissionNotified,
        GamingCommissionInfo,
        ProcduralViolation,
        Proactive,
        
        GeneralLocationName,
        GeneralLocationGuid,
        
        SpecificLocationName,
        SpecificLocationGuid,
        
        IncidentStatus,
        IncidentStage,
        ClearanceGroupGuid,
    }
}

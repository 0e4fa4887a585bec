using System.Linq;

namespace Alravik.VisualCasino.BL
{
    /// <summary>
    /// Values ascend with the report's progress. Keep that order if stages are compared
    /// numerically. The web app writes only 0 and 1.
    /// </summary>
    public enum IncidentStage
    {
        New = 0,                //As the report is being written in Web App and not submitted yet. ONLY web app writable.
        PendingApproval = 1,    //Submitted, but needs review and approval from issuing department. ONLY web app writable.
        ApprovalDeclined = 2,   //Department Head reviewed and declined. ONLY IRApp writable.
        SentToDepartment = 3,   //Report approved and sent to responsible departments. Needs review by the respective report responders. ONLY IRApp writable.
        Responded = 4,          //IR Report responded by department. Some data or attachment(s) were added to the report. ONLY IRApp writable.
        Completed = 5           //IR Report completed. Everything has been handled to responder's/department's satisfaction/comment added. ONLY IRApp writable.
    }
}

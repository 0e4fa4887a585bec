/*
 * Names three checklist modules, numbered 0 to 2 by position.
 */
namespace Alravik.VisualCasino.BL
{
    public enum ChecklistModule
    {
        CustomForm,
        IRChecklist,
        ComplianceAVS
    }
}

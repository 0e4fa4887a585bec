/*
 * Lists internal build kinds by position, with None as the default 0.
 */
namespace Alravik.VisualCasino
{
    internal enum BuildType
    {
        None,
        VisualCasino,
        IncidentReporting,
        ThreatSafe
    }
}

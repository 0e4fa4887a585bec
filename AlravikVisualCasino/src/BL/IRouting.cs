/*
 * Declares a routing entry as three Guid and name pairs, for corporate, position and employee
 * targets, plus an IsActive flag; every member is read-write.
 */
using System;

namespace Alravik.VisualCasino.BL
{
    public interface IRouting
    {
        Guid CorporateGuid              { get; set; }
        string CorporateName            { get; set; }
        
        Guid RouteToPositionGuid        { get; set; }
        string RouteToPositionName      { get; set; }
        
        Guid RouteToEmployeeGuid        { get; set; }
        string RouteToEmployeeName      { get; set; }
        
        bool IsActive                   { get; set; }
    }
}

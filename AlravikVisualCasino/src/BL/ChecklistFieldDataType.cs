/*
 * Lists thirteen field kinds numbered by position, Header 0 to DateTime 12; reordering renumbers
 * every later kind.
 */
using System;

namespace Alravik.VisualCasino.BL
{
    public enum ChecklistFieldDataType
    {
        Header,
        Label,
        Checkbox,
        SingleLineText,
        MultiLineText,
        WholeNumber,
        DecimalNumber,
        DollarAmount,
        Patron,
        Employee,
        Date,
        Time,
        DateTime
    }
}

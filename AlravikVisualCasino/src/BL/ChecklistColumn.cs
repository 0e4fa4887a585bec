/*
 * Numbers two internal columns from 1, so the default value 0 has no name.
 */
namespace Alravik.VisualCasino.BL
{
    internal enum ChecklistColumn
    {
        column1 = 1,
        column2
    }
}

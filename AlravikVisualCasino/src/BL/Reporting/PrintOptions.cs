/*
 * Lists the output choices Print, Excel and SavePDF, numbered 0 to 2.
 */
namespace Alravik.VisualCasino.BL.Reporting
{
    public enum PrintOptions
    {
        Print,
        Excel,
        SavePDF
    }
}

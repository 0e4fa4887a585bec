/*
 * Wraps one read-write string value behind an interface.
 */
namespace Alravik.VisualCasino.BL
{
    public interface IValue
    {
        string Value            { get; set; }
    }
}

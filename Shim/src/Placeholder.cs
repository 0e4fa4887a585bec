/*
 * Declares an empty class with no members or behavior.
 */
using Shim.Web;

namespace Shim
{
    public class Placeholder
    {
    }
}

/*
 * Packs an int into the first four bytes of an otherwise zero Guid.
 */
namespace GalnoBex.Extensions
{
    public static class IntExtensions
    {
        public static Guid ToGuid(this int value)
        {
            byte[] bytes = new byte[16];
            BitConverter.GetBytes(value).CopyTo(bytes, 0);
            return new Guid(bytes);
        }
    }
}

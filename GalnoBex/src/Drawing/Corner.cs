namespace GalnoBex.Drawing
{
    /// <summary>
    /// This enum is used to define what corner of a shape we are working with.
    /// </summary>
    public enum Corner
    {
        /// <summary>
        /// Values follow declaration order, TopLeft = 0 through BottomRight = 3.
        /// </summary>
        TopLeft,
        TopRight,
        BottomLeft,
        BottomRight
    }
}

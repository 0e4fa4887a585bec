namespace GalnoBex.Forms
{
    /// <summary>
    /// This interface is used to determine whether or not the form can close.
    /// </summary>
    public interface IPreventClose
    {
        /// <summary>
        /// Returns true if the form can be closed.
        /// </summary>
        /// <returns></returns>
        bool CanClose();
    }
}

namespace GalnoBex.Forms
{
    public enum IconSize
    {
        Large,
        Medium,
        Small,
        ExtraSmall
    }

    /// <summary>
    /// A menu item that shows a control in the console's content panel.
    /// </summary>
    public interface ISnapIn : IMenu
    {
        bool IsSnapInNull { get; }
        Control SnapInControl { get; set; }
        Control GetSnapIn();
    }

    /// <summary>
    /// Told before and after the console shows it.
    /// </summary>
    public interface IShowNotify
    {
        void BeforeShow();
        void AfterShow();
    }
}

namespace Alravik.VisualCasino.SinClient7.BL
{
    /// <summary>
    /// Company reference carried by properties and users.
    /// </summary>
    public partial class Corporation:IdObject
    {


    }
}

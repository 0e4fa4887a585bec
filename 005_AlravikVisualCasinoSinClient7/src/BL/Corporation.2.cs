namespace Alravik.VisualCasino.SinClient7.BL
{
    /// <summary>
    /// Company reference carried by properties and users.
    /// </summary>
    public class Corporation:IdObject
    {
        public string name;
        public string description;


    }
}

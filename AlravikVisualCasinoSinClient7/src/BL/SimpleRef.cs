/*
 * Holds a name–value string pair; the parameterless constructor sets both to empty strings rather
 * than null.
 */
namespace Alravik.VisualCasino.SinClient7.BL
{
    public class SimpleRef
    {
        public string name { get; set; }
        public string value { get; set; }

        public SimpleRef(string name, string value)
        {
            this.name = name;
            this.value = value;
        }
        public SimpleRef()
        {
            this.name = "";
            this.value = "";
        }
    }
}

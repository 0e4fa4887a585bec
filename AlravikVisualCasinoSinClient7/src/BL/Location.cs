
/*
 * Holds a postal address in public fields. ToString joins street and city, adds state only when it
 * is not null, then adds zipcode, leaving out identifier and country. Example: street "1 Main",
 * city "Town", null state and zipcode "12345" give "1 Main  Town 12345".
 */
namespace Alravik.VisualCasino.SinClient7.BL
{
    public class Location
    {
        public string identifier;
        public string street;
        public string city;
        public string state;
        public string zipcode;
        public string country;

        public Location()
        {
        }

        /// <summary>
        /// The fifth argument is stored in country.
        /// </summary>
        public Location(string street, string city, string state, string zipcode, string county)
        {
            this.street = street;
            this.city = city;
            this.state = state;
            this.zipcode = zipcode;
            this.country = county;
        }

        public override string ToString()
        {
            string rslt = "";
            rslt += street + "  " + city + " ";
            if (state != null)
            {
                rslt += state + "  ";
            }
            rslt += zipcode;
            return rslt;
        }
    }
}

/*
 * Plain data holder for a corporation with its industry, location, properties and users; the list
 * fields start empty rather than null.
 */
using System.Collections.Generic;
namespace Alravik.VisualCasino.SinClient7.BL
{
     public partial class Corporation
    {
        public string identifier, name, description;
        public Industry industry;
        public Location location;
        public List<Property> casinos = new List<Property>();
        public List<User> users = new List<User>();

    }
    
    

}

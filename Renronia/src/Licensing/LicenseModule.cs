/*
 * Holds one link between a license and a module: the link's own id, the id of the owning license
 * and a nested Module that LicenseModuleDb fills from the joined Modules row. The constructor and
 * ClearFields reset both ids to Guid.Empty and clear the nested module in place.
 */
using System;

namespace Renronia.Licensing
{
    /// <summary>
    /// This class holds information related to license modules.
    /// </summary>
    public class LicenseModule
    {
        /// <summary>
        /// Guid.Empty here makes LicenseModuleDb.Save insert, and the insert query assigns a fresh
        /// id before writing.
        /// </summary>
        private Guid licenseModuleGuid;
        private Guid licenseGuid;
        /// <summary>
        /// Created at declaration because field initializers run before the constructor, whose
        /// ClearFields call reaches into this module.
        /// </summary>
        private Module module = new Module();
        /////////////////////////////////////////////////////////////
        //  Constructor
        /// <summary>
        ///	    Clears all the fields.
        ///	</summary>
        /////////////////////////////////////////////////////////////
        public LicenseModule()
        {
            ClearFields();
        }

        /////////////////////////////////////////////////////////////
        //  LicenseModuleGuid
        /////////////////////////////////////////////////////////////
        public Guid LicenseModuleGuid
        {
            get { return licenseModuleGuid; }
            set { licenseModuleGuid = value; }
        }

        /////////////////////////////////////////////////////////////
        //  LicenseGuid
        /////////////////////////////////////////////////////////////
        public Guid LicenseGuid
        {
            get { return licenseGuid; }
            set { licenseGuid = value; }
        }

        /////////////////////////////////////////////////////////////
        //  Module
        /////////////////////////////////////////////////////////////
        public Module Module
        {
            get { return module; }
            // Assigning null here makes a later ClearFields throw, since it calls into the module.
            set { module = value; }
        }

        /////////////////////////////////////////////////////////////
        //  ClearFields
        /// <summary>
        ///	    Clears all the fields.
        ///	</summary>
        /////////////////////////////////////////////////////////////
        public void ClearFields()
        {
            licenseModuleGuid = Guid.Empty;
            licenseGuid = Guid.Empty;
            module.ClearFields();
        }


    }//endclass 
}//endnamespace

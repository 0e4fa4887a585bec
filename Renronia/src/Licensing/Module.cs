/*
 * Holds a module's ids, code, name, description and active flag; both constructors run ClearFields
 * first, so unset strings start empty rather than null and a new module is active.
 */
using System;

namespace Renronia.Licensing
{
    public class Module
    {
        /// <summary>
        /// Guid.Empty marks an unsaved module: ModuleDb.Save then inserts it, and the insert query
        /// assigns a new id.
        /// </summary>
        private Guid moduleGuid;
        private Guid applicationGuid;
        private string code;
        private string name;
        private string description;
        private bool isActive;

        public Module() 
        { 
            ClearFields();
        }

        public Module(string code,string name) 
        { 
            // Clearing first lets the two arguments override code and name while every other field
            // keeps its default.
            ClearFields();
            this.code = code;
            this.name = name;
        }

        public Guid ModuleGuid
        {
            get { return moduleGuid; }
            set { moduleGuid = value; }
        }
        public Guid ApplicationGuid
        {
            get { return applicationGuid; }
            set { applicationGuid = value; }
        }
        public string Code
        {
            get { return code; }
            set { code = value; }
        }
        public string Name
        {
            get { return name; }
            set { name = value; }
        }
        public string Description
        {
            get { return description; }
            set { description = value; }
        }
        public bool IsActive
        {
            get { return isActive; }
            set { isActive = value; }
        }


        public void ClearFields()
        {
            moduleGuid = Guid.Empty;
            applicationGuid = Guid.Empty;
            code = "";
            name = "";
            description = "";
            isActive = true;

        }

    }//endclass 
}//endnamespace

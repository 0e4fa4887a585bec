/*
 * Holds one stored license file: its GUID, the encoded license text, its creation time, whether it
 * is active and its deactivation date.
 */
using System;

namespace Renronia.Licensing
{
	public class LicenseFile
	{
		private Guid licenseFileGuid;
		private String encodedFile;
		private DateTime creationDate;
		private bool isActive;
		private DateTime deactiveDate;
		
		public Guid LicenseFileGuid
		{
			get{ return licenseFileGuid;}
			set{ licenseFileGuid = value;}
		}
		
		public String EncodedFile
		{
			get{ return encodedFile;}
			set{ encodedFile = value;}
		}
	
		public DateTime CreationDate
		{
			get{ return creationDate;}
			set{ creationDate = value;}
		}
	
		public bool IsActive
		{
			get{ return isActive;}
			set{ isActive = value;}
		}
	
		public DateTime DeactiveDate
		{
			get{ return deactiveDate;}
			set{ deactiveDate = value;}
		}
	
		public LicenseFile()
		{
			ClearFields();
		}

		/// <summary>
		/// A new instance is active and created now, with an empty GUID, empty encoded text and
		/// DeactiveDate at DateTime.MinValue.
		/// </summary>
		public void ClearFields()
		{
			licenseFileGuid = Guid.Empty;
			encodedFile = "";
			creationDate = DateTime.Now;
			isActive = true;
			deactiveDate = DateTime.MinValue;
		}
	}
}

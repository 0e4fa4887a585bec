/*
 * Maps a local Person onto an EnrollmentPDE record for the SIN client, starting from the record
 * looked up by the person's RecordID and overwriting its fields. Gender, race, eye and hair colour
 * are resolved through the SIN connection. Aliases are copied into new SIN Alias objects. Template
 * images are uploaded, and the returned photo list refers to the uploaded copies.
 */
using System.Collections.Generic;
using System.Data.Common;
using System.Drawing;

using Renronia;
using Renronia.Data;

using Alravik.VisualCasino.SinClient7.BL;
using Alravik.VisualCasino.SinClient7;
using GalnoBex.Data;

namespace Alravik.VisualCasino.BL
{
	public class PersonExtension
	{
		public static EnrollmentPDE ExtractEnrollmentPDE(SinConnection2 sinConnection, EnrollmentDatabase enrollmentDatabase, Alravik.VisualCasino.BL.Person person)
		{
			EnrollmentPDE enrollmentPDE = EnrollmentPDE.FromReferenceId(sinConnection, enrollmentDatabase, person.RecordID.ToString(), false);
			// The reference id and database are set after the lookup, so the record is tied to
			// this person and database whatever FromReferenceId returned.
			enrollmentPDE.referenceId = person.RecordID.ToString();
			enrollmentPDE.enrollmentDatabase = enrollmentDatabase;
			enrollmentPDE.enrollmentDatabaseId = enrollmentDatabase.id;

			enrollmentPDE.gender = Gender.GetGender(sinConnection, person.GenderToString);
			enrollmentPDE.race = Race.GetRace(sinConnection, person.Race);
			enrollmentPDE.eyeColor = EyeColor.GetEyeColor(sinConnection, person.EyeColor);
			enrollmentPDE.hairColor = HairColor.GetHairColor(sinConnection, person.HairColor);

			enrollmentPDE.weight = person.WeightToString;
			enrollmentPDE.height = person.HeightToString;
			enrollmentPDE.description = person.DisplayDescription;
			enrollmentPDE.dateOfBirth_date = person.DOB;

			enrollmentPDE.name = person.GetDisplayName();
			enrollmentPDE.suffix = "";
			enrollmentPDE.prefix = "";
			enrollmentPDE.firstName = person.FirstName;
			enrollmentPDE.middleName = person.MiddleName;
			enrollmentPDE.lastName = person.LastName;
			enrollmentPDE.refusal = false;

			// Aliases and photos start as new lists, so any entries on the looked-up record are
			// dropped and only this person's entries are sent.
			enrollmentPDE.aliases = new List<Alravik.VisualCasino.SinClient7.BL.Alias>();
			if (person.Aliases != null)
			{
				foreach (Alravik.VisualCasino.BL.Alias alias in person.Aliases)
				{
					Alravik.VisualCasino.SinClient7.BL.Alias sinAlias = new Alravik.VisualCasino.SinClient7.BL.Alias();
					sinAlias.firstName = alias.FirstName;
					sinAlias.middleName = alias.MiddleName;
					sinAlias.lastName = alias.LastName;
					sinAlias.dateOfBirth_date = alias.DOB;

					enrollmentPDE.aliases.Add(sinAlias);
				}
			}

			enrollmentPDE.photos = new List<Photo>();
			List<Image> images = null;
			if (person.TemplateImageList != null)
			{
				images = new List<Image>();
				foreach (TemplateImage templateImage in person.TemplateImageList)
				{
					images.Add(templateImage.Bitmap.GetImage());
				}
			}

			// The upload is skipped when there are no template images, which leaves photos as an
			// empty list.
			if ((person.TemplateImageList != null) && (person.TemplateImageList.Count > 0))
			{
				List<Photo> sinPhotos = Photo.UploadPhotos(sinConnection, images);

				if (enrollmentPDE.photos == null)
				{
					enrollmentPDE.photos = new List<Photo>();
				}
				enrollmentPDE.photos.AddRange(sinPhotos);
			}

			return enrollmentPDE;
		}

	}
}

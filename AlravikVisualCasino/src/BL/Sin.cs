/*
 * Loads, merges, saves and deletes the child records of one sin alert: primary names, aliases,
 * keywords, groups, destinations and dates of birth, each held as a list in SinChildren. Fetch
 * fills the lists from the database by calling each record type's GetList for the alert's Guid.
 * The Merge methods compare a caller's new list with the held one, flag missing entries IsDeleted
 * and append unseen ones. Save then stamps every entry with the alert Guid and writes it through
 * its own Save inside the caller's transaction. Lists may hold any IName, IValue, IDestination or
 * IDateValue implementation, so each merge and save first converts entries in place into the
 * matching Sin* record type.
 */
using System;
using System.Data.Common;
using Renronia.Data;


using System.Collections.Generic;


namespace Alravik.VisualCasino.BL
{
	/// <summary>
	/// Each list is created once and never replaced, and the properties hand out those same list
	/// objects. Anything a caller adds to them is what Save later writes, and foreign
	/// implementations can enter that way, which is why merges and Save convert first.
	/// </summary>
	public class SinChildren : ISinChildren
	{
		private List<IName> primaryNames = new List<IName>();
		public List<IName> PrimaryNames
		{
			get { return primaryNames; }
		}

		private List<IName> aliases = new List<IName>();
		public List<IName> Aliases
		{
			get { return aliases; }
		}

		private List<IValue> keywords = new List<IValue>();
		public List<IValue> Keywords
		{
			get { return keywords; }
		}

		private List<IValue> groups = new List<IValue>();
		public List<IValue> Groups
		{
			get { return groups; }
		}

		private List<IDestination> destinations = new List<IDestination>();
		public List<IDestination> Destinations
		{
			get { return destinations; }
		}

		private List<IDateValue> dateOfBirths = new List<IDateValue>();
		public List<IDateValue> DateOfBirths
		{
			get { return dateOfBirths; }
		}

		/// <summary>
		/// Empties all six lists in memory only and touches no database rows. Fetch calls it first
		/// so a second fetch replaces rather than appends.
		/// </summary>
		public void Clear()
		{
			primaryNames.Clear();
			aliases.Clear();
			keywords.Clear();
			groups.Clear();
			destinations.Clear();
			dateOfBirths.Clear();
		}

		/// <summary>
		/// An existing entry is kept only if the new list holds an object that List.Contains, and
		/// so the element's Equals, counts as equal to it.
		/// </summary>
		public void MergePrimaryNames(List<IName> newNameList)
		{
			// Must run before the loop below, which casts every entry to SinPrimaryName and would
			// throw InvalidCastException on any other type.
			ConvertPrimaryNames();

			// mark old list of names for deletion
			foreach (SinPrimaryName initialPrimaryName in PrimaryNames)
			{
				if (!newNameList.Contains(initialPrimaryName))
				{
					initialPrimaryName.IsDeleted = true;
				}
			}

			// merge in new names
			foreach (IName newName in newNameList)
			{
				// Entries already of type SinPrimaryName are not appended. Only other IName
				// implementations are copied into a new, unsaved SinPrimaryName and added.
				if (!(newName is SinPrimaryName))
				{
					SinPrimaryName sinPrimaryName = SinPrimaryName.ToSinPrimaryName(newName);
					PrimaryNames.Add(sinPrimaryName);
				}
			}
		}

		public void MergeAliasNames(List<IName> newNameList)
		{
			ConvertAliases();
			
			// mark old list of names for deletion
			foreach (SinAlias initialAlias in Aliases)
			{
				if (!newNameList.Contains(initialAlias))
				{
					initialAlias.IsDeleted = true;
				}
			}

			// merge in new names
			foreach (IName newName in newNameList)
			{
				if (!(newName is SinAlias))
				{
					SinAlias sinAlias = SinAlias.ToSinAlias(newName);
					// Rank is the list length before the add, so with three aliases held the next
					// two new ones get ranks 3 and 4. SaveAliases renumbers them all from 1 later.
					sinAlias.Rank = Aliases.Count;
					Aliases.Add(sinAlias);
				}
			}
		}

		/// <summary>
		/// Matches by value rather than by object. Each alias is keyed by ToCompareString, so a
		/// held alias survives when any new entry has the same first, last and middle name and DOB.
		/// </summary>
		public void MergeAliasNamesSSIN(List<IName> newNameList)
		{
			ConvertAliases();

			// put all new names in a dictionary
			var newNames = new Dictionary<string, SinAlias>();
			foreach (IName newName in newNameList)
			{
				SinAlias sinAlias;
				// New non-SinAlias entries are appended before the deletion pass, so their keys
				// are in the dictionary and they are never flagged. SinAlias instances in the new
				// list are used as they are and not appended.
				if (!(newName is SinAlias))
				{
					sinAlias = SinAlias.ToSinAlias(newName);
					sinAlias.Rank = Aliases.Count;
					Aliases.Add(sinAlias);
				}
				else
				{
					sinAlias = (SinAlias)newName;
				}

				// Duplicate keys in the new list are stored once; the dictionary only serves
				// lookups, so which duplicate wins has no effect.
				if (!newNames.ContainsKey(sinAlias.ToCompareString()))
				{
					newNames.Add(sinAlias.ToCompareString(), sinAlias);
				}
			}

			// mark old list of names for deletion
			foreach (SinAlias initialAlias in Aliases)
			{
				// For example, a held alias Ann Lee with no middle name is kept only if some new
				// entry also yields "Ann~Lee~~" followed by the same DOB text.
				if (!newNames.ContainsKey(initialAlias.ToCompareString()))
				{
					initialAlias.IsDeleted = true;
				}
			}
		}

		/// <summary>
		/// Same pattern as MergeAliasNames, using List.Contains for membership. New SinDob
		/// instances are not appended, and converted ones are ranked by the list length before the
		/// add.
		/// </summary>
		public void MergeDateOfBirths(List<IDateValue> newDateList)
		{
			ConvertDobs();

			// mark old list of dates for deletion
			foreach (SinDob initialDate in DateOfBirths)
			{
				if (!newDateList.Contains(initialDate))
				{
					initialDate.IsDeleted = true;
				}
			}

			// merge in new dates
			foreach (IDateValue newDate in newDateList)
			{
				if (!(newDate is SinDob))
				{
					SinDob sinDob = SinDob.ToSinDob(newDate);
					sinDob.Rank = DateOfBirths.Count;
					DateOfBirths.Add(sinDob);
				}
			}
		}

		/// <summary>
		/// Matches in both directions through Destination.Find, treating a negative result as
		/// absent. Held destinations missing from the new list are flagged, and new ones missing
		/// from the held list are copied, id and name only, into a fresh SinDestination.
		/// </summary>
		public void MergeDestinations(List<IDestination>newDestinationList)
		{
			ConvertDestinations();

			// mark old list of destinations for deletion
			foreach (SinDestination initialDestination in Destinations)
			{
				if (Destination.Find(newDestinationList, initialDestination) < 0)
				{
					initialDestination.SetModifiedFlag();
					initialDestination.IsDeleted = true;
				}
			}

			// merge in new destinations
			foreach (IDestination newDestination in newDestinationList)
			{
				if (Destination.Find(Destinations, newDestination) < 0)
				{
					SinDestination destination = new SinDestination();
					destination.DestinationId = newDestination.DestinationId;
					destination.DestinationName = newDestination.DestinationName;
					Destinations.Add(destination);
				}
			}
		}

		/// <summary>
		/// Same two-way Find pattern as MergeDestinations. A keyword added here carries only its
		/// Value text.
		/// </summary>
		public void MergeKeywords(List<IValue> newKeywordList)
		{
			ConvertKeywords();

			// mark old list of keywords for deletion
			foreach (SinKeyword initialKeyword in Keywords)
			{
				if (Keyword.Find(newKeywordList, initialKeyword) < 0)
				{
					initialKeyword.SetModifiedFlag();
					initialKeyword.IsDeleted = true;
				}
			}

			// merge in new keywords
			foreach (IValue newKeyword in newKeywordList)
			{
				if (Keyword.Find(Keywords, newKeyword) < 0)
				{
					SinKeyword keyword = new SinKeyword();
					keyword.Value = newKeyword.Value;
					Keywords.Add(keyword);
				}
			}
		}

		/// <summary>
		/// Groups are IValue lists like keywords, so the same Keyword.Find lookup serves them; a
		/// group added here carries only its Value text.
		/// </summary>
		public void MergeGroups(List<IValue> newGroupList)
		{
			ConvertGroups();

			// mark old list of groups for deletion
			foreach (SinGroup initialGroup in Groups)
			{
				if (Keyword.Find(newGroupList, initialGroup) < 0)
				{
					initialGroup.SetModifiedFlag();
					initialGroup.IsDeleted = true;
				}
			}

			// merge in new groups
			foreach (IValue newGroup in newGroupList)
			{
				if (Keyword.Find(Groups, newGroup) < 0)
				{
					SinGroup group = new SinGroup();
					group.Value = newGroup.Value;
					Groups.Add(group);
				}
			}
		}

		/// <summary>
		/// Replaces all six lists with the rows stored for the alert, each loaded through its
		/// record type's GetList on the caller's connection and transaction.
		/// </summary>
		public void Fetch(DbConnection connection, DbTransaction tx, Guid sinAlertGuid)
		{
			Clear();
			primaryNames.AddRange(SinPrimaryName.GetList(connection, tx, sinAlertGuid));
			aliases.AddRange(SinAlias.GetList(connection, tx, sinAlertGuid));
			keywords.AddRange(SinKeyword.GetList(connection, tx, sinAlertGuid));
			groups.AddRange(SinGroup.GetList(connection, tx, sinAlertGuid));
			destinations.AddRange(SinDestination.GetList(connection, tx, sinAlertGuid));
			dateOfBirths.AddRange(SinDob.GetList(connection, tx, sinAlertGuid));
		}

		/// <summary>
		/// Gives every alias a 1-based rank in current list order before saving, so aliases ranked
		/// 0, 3 and 4 after merges are saved as 1, 2 and 3. Entries flagged IsDeleted still take a
		/// rank and are passed to Save. The foreach cast needs every entry to be a SinAlias, so a
		/// direct caller must convert or fetch first, as Save does.
		/// </summary>
		public void SaveAliases(DbConnection connection, DbTransaction tx, Guid sinAlertGuid)
		{
			int rank = 1;
			foreach (SinAlias sinAlias in aliases)
			{
				sinAlias.SetModifiedFlag();
				sinAlias.SinAlertGuid = sinAlertGuid;
				sinAlias.Rank = rank;
				rank++;
				sinAlias.Save(connection, tx, true);
			}
		}

		public void Save(DbConnection connection, DbTransaction tx, Guid sinAlertGuid)
		{
			// Runs first so every foreach cast below succeeds. Each child is then marked modified
			// and stamped with the alert Guid before its own Save, which links records created by
			// a merge to this alert. Nothing here skips entries flagged IsDeleted.
			ConvertAll();
			
			// primary names
			foreach (SinPrimaryName name in primaryNames)
			{
				name.SetModifiedFlag();
				name.SinAlertGuid = sinAlertGuid;
				name.Save(connection, tx, true);
			}

			// aliases
			SaveAliases(connection, tx, sinAlertGuid);

			// keywords
			foreach (SinKeyword keyword in keywords)
			{
				keyword.SetModifiedFlag();
				keyword.SinAlertGuid = sinAlertGuid;
				keyword.Save(connection, tx, true);
			}

			// groups
			foreach (SinGroup group in groups)
			{
				group.SetModifiedFlag();
				group.SinAlertGuid = sinAlertGuid;
				group.Save(connection, tx, true);
			}

			// destinations
			foreach (SinDestination destination in destinations)
			{
				destination.SetModifiedFlag();
				destination.SinAlertGuid = sinAlertGuid;
				destination.Save(connection, tx, true);
			}

			// dates of birth
			int rank = 1;
			foreach (SinDob dob in dateOfBirths)
			{
				dob.SetModifiedFlag();
				dob.SinAlertGuid = sinAlertGuid;
				dob.Rank = rank;
				rank++;
				dob.Save(connection, tx, true);
			}

		}

		/// <summary>
		/// Replaces, at the same index, any entry that is not a SinPrimaryName with a new unsaved
		/// one holding only its name parts, so list order is kept.
		/// </summary>
		private void ConvertPrimaryNames()
		{
			for (int i=0;i < primaryNames.Count;i++)
			{
				IName name = primaryNames[i];
				if (!(name is SinPrimaryName))
				{
					SinPrimaryName sinPrimaryName = new SinPrimaryName();
					sinPrimaryName.First = name.First;
					sinPrimaryName.Last = name.Last;
					sinPrimaryName.Middle = name.Middle;
					primaryNames[i] = sinPrimaryName;
				}
			}
		}

		/// <summary>
		/// Same in-place swap for aliases. The DOB is also copied when the source implements
		/// IDateValue; otherwise it stays DateTime.MinValue.
		/// </summary>
		private void ConvertAliases()
		{
			for (int i=0;i < aliases.Count;i++)
			{
				IName name = aliases[i];
				if (!(name is SinAlias))
				{
					SinAlias sinAlias = new SinAlias();
					sinAlias.First = name.First;
					sinAlias.Last = name.Last;
					sinAlias.Middle = name.Middle;
					if (name is IDateValue)
					{
						IDateValue dateValue = (IDateValue) name;
						sinAlias.DOB = dateValue.Value;
					}
					aliases[i] = sinAlias;
				}
			}
		}

		/// <summary>
		/// Swaps any non-SinKeyword entry for a new SinKeyword with the same Value, at the same
		/// index.
		/// </summary>
		private void ConvertKeywords()
		{
			for (int i=0;i < keywords.Count;i++)
			{
				IValue value = keywords[i];
				if (!(value is SinKeyword))
				{
					SinKeyword sinKeyword = new SinKeyword();
					sinKeyword.Value = value.Value;
					keywords[i] = sinKeyword;
				}
			}
		}

		/// <summary>
		/// Swaps any non-SinGroup entry for a new SinGroup with the same Value, at the same index.
		/// </summary>
		private void ConvertGroups()
		{
			for (int i=0;i < groups.Count;i++)
			{
				IValue value = groups[i];
				if (!(value is SinGroup))
				{
					SinGroup sinGroup = new SinGroup();
					sinGroup.Value = value.Value;
					groups[i] = sinGroup;
				}
			}
		}

		/// <summary>
		/// Swaps any non-SinDestination entry for a new SinDestination carrying its id and name, at
		/// the same index.
		/// </summary>
		private void ConvertDestinations()
		{
			for (int i=0;i < destinations.Count;i++)
			{
				IDestination destination = destinations[i];
				if (!(destination is SinDestination))
				{
					SinDestination sinDestination = new SinDestination();
					sinDestination.DestinationId = destination.DestinationId;
					sinDestination.DestinationName = destination.DestinationName;
					destinations[i] = sinDestination;
				}
			}
		}

		/// <summary>
		/// Swaps any non-SinDob entry for a new SinDob holding its date, at the same index.
		/// </summary>
		private void ConvertDobs()
		{
			for (int i=0;i < dateOfBirths.Count;i++)
			{
				IDateValue dob = dateOfBirths[i];
				if (!(dob is SinDob))
				{
					SinDob sinDob = new SinDob();
					sinDob.Value = dob.Value;
					dateOfBirths[i] = sinDob;
				}
			}
		}

		/// <summary>
		/// Each conversion touches only its own list, so their order here does not matter.
		/// </summary>
		private void ConvertAll()
		{
			ConvertPrimaryNames();
			ConvertAliases();
			ConvertKeywords();
			ConvertGroups();
			ConvertDestinations();
			ConvertDobs();
		}

		/// <summary>
		/// Static, and leaves any SinChildren instance unchanged. It issues one DELETE per table in
		/// the caller's transaction, each filtered on the alert Guid as rendered by
		/// SQLUtils.ToQuotedString.
		/// </summary>
		public static void Delete(DbConnection connection, DbTransaction tx, Guid sinAlertGuid)
		{
			// Recipients are found only by joining to their MobileAlerts row. They must go first,
			// because once those rows are deleted this join would match nothing.
			using (DbCommand command = connection.CreateCommand())
			{
				command.Transaction = tx;
				command.CommandText =
					"DELETE MobileAlertRecipients " +
					"\r\nFROM MobileAlertRecipients" +
					"\r\nINNER JOIN MobileAlerts" +
					"\r\nON MobileAlerts.MobileAlertGuid = MobileAlertRecipients.MobileAlertGuid " +
					"\r\nWHERE MobileAlerts.SinAlertGuid = " + SQLUtils.ToQuotedString(sinAlertGuid);
				command.ExecuteNonQuery();
			}

			using (DbCommand command = connection.CreateCommand())
			{
				command.Transaction = tx;
				command.CommandText =
					"DELETE MobileAlerts WHERE SinAlertGuid = " + SQLUtils.ToQuotedString(sinAlertGuid);
				command.ExecuteNonQuery();
			}

			using (DbCommand command = connection.CreateCommand())
			{
				command.Transaction = tx;
				command.CommandText =
					"DELETE SinPrimaryNames WHERE SinAlertGuid = " + SQLUtils.ToQuotedString(sinAlertGuid);
				command.ExecuteNonQuery();
			}

			using (DbCommand command = connection.CreateCommand())
			{
				command.Transaction = tx;
				command.CommandText =
					"DELETE SinAliases WHERE SinAlertGuid = " + SQLUtils.ToQuotedString(sinAlertGuid);
				command.ExecuteNonQuery();
			}

			using (DbCommand command = connection.CreateCommand())
			{
				command.Transaction = tx;
				command.CommandText =
					"DELETE SinDobs WHERE SinAlertGuid = " + SQLUtils.ToQuotedString(sinAlertGuid);
				command.ExecuteNonQuery();
			}

			using (DbCommand command = connection.CreateCommand())
			{
				command.Transaction = tx;
				command.CommandText =
					"DELETE SinDestinations WHERE SinAlertGuid = " + SQLUtils.ToQuotedString(sinAlertGuid);
				command.ExecuteNonQuery();
			}

			using (DbCommand command = connection.CreateCommand())
			{
				command.Transaction = tx;
				command.CommandText =
					"DELETE SinKeywords WHERE SinAlertGuid = " + SQLUtils.ToQuotedString(sinAlertGuid);
				command.ExecuteNonQuery();
			}

			using (DbCommand command = connection.CreateCommand())
			{
				command.Transaction = tx;
				command.CommandText =
					"DELETE SinGroups WHERE SinAlertGuid = " + SQLUtils.ToQuotedString(sinAlertGuid);
				command.ExecuteNonQuery();
			}
		}

		/// <summary>
		/// Each loop walks a ToArray copy because removing from a List while enumerating it throws
		/// InvalidOperationException. Only primary names are type-checked. The other lists are cast
		/// in the foreach, so they must hold only Sin* records, as after Save, or an
		/// InvalidCastException is thrown.
		/// </summary>
		public void CleanDeleted()
		{
			foreach (IName name in PrimaryNames.ToArray())
			{
				if (name is SinPrimaryName)
				{
					SinPrimaryName primaryName = (SinPrimaryName)name;
					if (primaryName.IsDeleted)
					{
						PrimaryNames.Remove(primaryName);
					}
				}
			}
			foreach (SinAlias alias in Aliases.ToArray())
			{
				if (alias.IsDeleted)
				{
					Aliases.Remove(alias);
				}
			}
			foreach(SinKeyword keyword in Keywords.ToArray())
			{
				if (keyword.IsDeleted)
				{
					Keywords.Remove(keyword);
				}
			}
			foreach(SinGroup group in Groups.ToArray())
			{
				if (group.IsDeleted)
				{
					Groups.Remove(group);
				}
			}
			foreach(SinDestination destination in Destinations.ToArray())
			{
				if (destination.IsDeleted)
				{
					Destinations.Remove(destination);
				}
			}
			foreach(SinDob dob in DateOfBirths.ToArray())
			{
				if (dob.IsDeleted)
				{
					DateOfBirths.Remove(dob);
				}
			}
		}

		/// <summary>
		/// The delimiter goes only between entries: two names with ", " give "A, B", and an empty
		/// list gives an empty string. Entries flagged IsDeleted are included.
		/// </summary>
		public string GetPrimaryNameSummary(string delimiter)
		{
			string currentDelimiter = "";
			string names = "";
			foreach (IName name in PrimaryNames)
			{
				names += currentDelimiter + Name.ToString(name, true);
				currentDelimiter = delimiter;
			}
			return names;
		}

		/// <summary>
		/// Built the same way as the primary name summary, in list order, with flagged aliases
		/// included.
		/// </summary>
		public string GetAliasSummary(string delimiter)
		{
			string currentDelimiter = "";
			string aliases = "";
			foreach (IName name in Aliases)
			{
				aliases += currentDelimiter + Name.ToString(name, true);
				currentDelimiter = delimiter;
			}
			return aliases;
		}

		/// <summary>
		/// Lists the given date first, then each alias's date, then the stored dates of birth,
		/// skipping any value equal to DateTime.MinValue, which an unset DOB holds. An unset actual
		/// date, one dated alias and one stored date give "aliasDate; storedDate" with "; ".
		/// Duplicates are not removed.
		/// </summary>
		public string GetDOBSummary(DateTime actualDateOfBirth, string delimiter)
		{
			string currentDelimiter = "";
			string dobs = "";
			if (actualDateOfBirth > DateTime.MinValue)
			{
				dobs += currentDelimiter + VisualCasinoToolkit.DateFormatter(actualDateOfBirth);
				currentDelimiter = delimiter;
			}
			// Aliases are read through IDateValue, and SinAlias exposes its DOB as Value; an entry
			// not implementing IDateValue would fail this cast.
			foreach (IDateValue dateValue in aliases)
			{
				if (dateValue.Value > DateTime.MinValue)
				{
					dobs += currentDelimiter + VisualCasinoToolkit.DateFormatter(dateValue.Value);
					currentDelimiter = delimiter;
				}
			}
			foreach (IDateValue dateValue in dateOfBirths)
			{
				if (dateValue.Value > DateTime.MinValue)
				{
					dobs += currentDelimiter + VisualCasinoToolkit.DateFormatter(dateValue.Value);
					currentDelimiter = delimiter;
				}
			}
			return dobs;
		}

		/// <summary>
		/// Skips SinKeyword entries flagged IsDeleted. Entries of any other IValue type carry no
		/// such flag and are always included.
		/// </summary>
		public string GetKeywordSummary(string delimiter)
		{
			string currentDelimiter = "";
			string keywords = "";
			foreach (IValue value in Keywords)
			{
				if (value is SinKeyword)
				{
					if (!((SinKeyword)value).IsDeleted)
					{
						keywords += currentDelimiter + value.Value;
						currentDelimiter = delimiter;
					}
				}
				else
				{
					keywords += currentDelimiter + value.Value;
					currentDelimiter = delimiter;
				}
			}
			return keywords;
		}
	}

	/// <summary>
	/// Maps a primary name to the SinPrimaryNames columns. Value is held in memory only, since
	/// neither AddFieldValues nor SetPropertiesWithReader touches it.
	/// </summary>
	public class SinPrimaryName : DbObject, IName, IDateValue
	{
		private Name name = new Name("", "", "");
		public string First
		{
			get { return name.First;}
			set { name.First = value;}
		}
		public string Middle
		{
			get { return name.Middle; }
			set { name.Middle = value; }
		}
		public string Last
		{
			get { return name.Last; }
			set { name.Last = value; }
		}

		private DateTime dateTime;
		public System.DateTime Value
		{
			get { return dateTime; }
			set { dateTime = value; }
		}

		private Guid sinAlertGuid = Guid.Empty;
		public System.Guid SinAlertGuid
		{
			get { return sinAlertGuid; }
			set { sinAlertGuid = value; }
		}

		/// <summary>
		/// A new instance starts modified and not in the database, with the base class's table and
		/// record-ID column names set.
		/// </summary>
		public SinPrimaryName()
		{
			IsModified = true;
			InDatabase = false;
			tableName = "SinPrimaryNames";
			recordIDFieldName = "SinPrimaryNameGuid";
		}

		/// <summary>
		/// Base values go first, then the alert link and three name columns, whose names must match
		/// those SetPropertiesWithReader reads.
		/// </summary>
		protected override void AddFieldValues(FieldValuesList values)
		{
			base.AddFieldValues(values);
			values.AddFieldValue("SinAlertGuid", SinAlertGuid);
			values.AddFieldValue("FirstName", First);
			values.AddFieldValue("LastName", Last);
			values.AddFieldValue("MiddleName", Middle);
		}

		public static string GetPropertiesSelectFrom()
		{
			return "SELECT * FROM SinPrimaryNames";
		}

		public override void SetPropertiesWithReader(DbDataReader reader)
		{
			base.SetPropertiesWithReader(reader);
			SinAlertGuid = SQLUtils.ReadGuid(reader, "SinAlertGuid");
			First = SQLUtils.ReadString(reader, "FirstName");
			Middle = SQLUtils.ReadString(reader, "MiddleName");
			Last = SQLUtils.ReadString(reader, "LastName");
		}

		/// <summary>
		/// Copies only the name parts. Unlike SinAlias.ToSinAlias, it does not carry over a date
		/// from a source that has one.
		/// </summary>
		public static SinPrimaryName ToSinPrimaryName(IName name)
		{
			return new SinPrimaryName()
			{
				First = name.First,
				Last = name.Last,
				Middle = name.Middle,
			};
		}

		/// <summary>
		/// Returns rows sorted by last, middle, then first name, typed as IName so Fetch can add
		/// them straight into its list.
		/// </summary>
		public static List<IName> GetList(
			DbConnection connection,
			DbTransaction tx,
			Guid sinAlertGuid)
		{
			List<IName> names = new List<IName>();
			using (DbCommand command = connection.CreateCommand())
			{
				command.Transaction = tx;
				command.CommandText =
					SinPrimaryName.GetPropertiesSelectFrom() +
					"\r\nWHERE SinPrimaryNames.SinAlertGuid = " + SQLUtils.ToQuotedString(sinAlertGuid) +
					"\r\nORDER BY SinPrimaryNames.LastName, SinPrimaryNames.MiddleName, SinPrimaryNames.FirstName";
				using (DbDataReader reader = command.ExecuteReader())
				{
					while (reader.Read())
					{
						SinPrimaryName name = new SinPrimaryName();
						name.SetPropertiesWithReader(reader);
						names.Add(name);
					}
					reader.Close();
				}
			}
			return names;
		}
	}
	//
	// Actual alias names or information
	//
	public class SinAlias : DbObject, IName, IDateValue
	{
		/// <summary>
		/// Unlike a primary name, an alias persists a Rank and a DOB. Value and DOB read and write
		/// the same field, so the IDateValue view and the DOB column always agree.
		/// </summary>
		private Name name = new Name("", "", "");
		public string First
		{
			get { return name.First; }
			set { name.First = value; }
		}
		public string Middle
		{
			get { return name.Middle; }
			set { name.Middle = value; }
		}
		public string Last
		{
			get { return name.Last; }
			set { name.Last = value; }
		}

		private int rank;
		public int Rank
		{
			get { return rank; }
			set { rank = value; }
		}

		private DateTime dob;
		public System.DateTime DOB
		{
			get { return dob; }
			set { dob = value; }
		}

		private Guid sinAlertGuid = Guid.Empty;
		public System.Guid SinAlertGuid
		{
			get { return sinAlertGuid; }
			set { sinAlertGuid = value; }
		}

		/// <summary>
		/// Builds the match key for MergeAliasNamesSSIN from first, last and middle name and DOB,
		/// joined by "~". Null name parts are set to empty strings on the object itself, so calling
		/// it changes those properties. DOB.ToString follows the current culture.
		/// </summary>
		public string ToCompareString()
		{
			if (First == null)
			{
				First = "";
			}
			if (Last == null)
			{
				Last = "";
			}
			if (Middle == null)
			{
				Middle = "";
			}
			return First + "~" + Last + "~" + Middle + "~" + DOB.ToString();

		}


		public DateTime Value
		{
			get { return dob; }
			set { dob = value; }
		}

		public SinAlias()
		{
			IsModified = true;
			InDatabase = false;
			tableName = "SinAliases";
			recordIDFieldName = "SinAliasGuid";
		}

		/// <summary>
		/// Besides the alert link and name columns, an alias row also stores its DOB and Rank.
		/// </summary>
		protected override void AddFieldValues(FieldValuesList values)
		{
			base.AddFieldValues(values);
			values.AddFieldValue("SinAlertGuid", SinAlertGuid);
			values.AddFieldValue("FirstName", First);
			values.AddFieldValue("LastName", Last);
			values.AddFieldValue("MiddleName", Middle);
			values.AddFieldValue("DOB", DOB);
			values.AddFieldValue("Rank", Rank);
		}

		public static string GetPropertiesSelectFrom()
		{
			return "SELECT * FROM SinAliases";
		}

		public override void SetPropertiesWithReader(DbDataReader reader)
		{
			base.SetPropertiesWithReader(reader);
			SinAlertGuid = SQLUtils.ReadGuid(reader, "SinAlertGuid");
			First = SQLUtils.ReadString(reader, "FirstName");
			Middle = SQLUtils.ReadString(reader, "MiddleName");
			Last = SQLUtils.ReadString(reader, "LastName");
			Rank = SQLUtils.ReadInt(reader, "Rank");
			DOB = SQLUtils.ReadDateTime(reader, "DOB");
		}

		/// <summary>
		/// A source that also implements IDateValue supplies its Value as the DOB. Otherwise DOB
		/// stays DateTime.MinValue, which GetDOBSummary skips.
		/// </summary>
		public static SinAlias ToSinAlias(IName name)
		{
			SinAlias sinAlias = new SinAlias();
			sinAlias.First = name.First;
			sinAlias.Last = name.Last;
			sinAlias.Middle = name.Middle;
			if (name is IDateValue)
			{
				IDateValue dateValue = (IDateValue) name;
				sinAlias.DOB = dateValue.Value;
			}
			return sinAlias;
		}

		/// <summary>
		/// Ordered by Rank, so the loaded list order matches the ranks written by SaveAliases.
		/// </summary>
		public static List<IName> GetList(
			DbConnection connection,
			DbTransaction tx,
			Guid sinAlertGuid)
		{
			List<IName> names = new List<IName>();
			using (DbCommand command = connection.CreateCommand())
			{
				command.Transaction = tx;
				command.CommandText =
					SinAlias.GetPropertiesSelectFrom() +
					"\r\nWHERE SinAliases.SinAlertGuid = " + SQLUtils.ToQuotedString(sinAlertGuid) +
					"\r\nORDER BY Rank";
				using (DbDataReader reader = command.ExecuteReader())
				{
					while (reader.Read())
					{
						SinAlias name = new SinAlias();
						name.SetPropertiesWithReader(reader);
						names.Add(name);
					}
					reader.Close();
				}
			}
			return names;
		}
	}

	/// <summary>
	/// Stores one keyword text in the Keyword column, linked to its alert. Value starts as an empty
	/// string, not null.
	/// </summary>
	public class SinKeyword : DbObject, IValue
	{
		private string value = "";
		public string Value
		{
			get { return value; }
			set { this.value = value; }
		}

		private Guid sinAlertGuid = Guid.Empty;
		public System.Guid SinAlertGuid
		{
			get { return sinAlertGuid; }
			set { sinAlertGuid = value; }
		}
		
		public SinKeyword()
		{
			IsModified = true;
			InDatabase = false;
			tableName = "SinKeywords";
			recordIDFieldName = "SinKeywordGuid";
		}

		protected override void AddFieldValues(FieldValuesList values)
		{
			base.AddFieldValues(values);
			values.AddFieldValue("SinAlertGuid", SinAlertGuid);
			values.AddFieldValue("Keyword", Value);
		}

		public static string GetPropertiesSelectFrom()
		{
			return "SELECT * FROM SinKeywords";
		}

		public override void SetPropertiesWithReader(DbDataReader reader)
		{
			base.SetPropertiesWithReader(reader);
			SinAlertGuid = SQLUtils.ReadGuid(reader, "SinAlertGuid");
			Value = SQLUtils.ReadString(reader, "Keyword");
		}

		/// <summary>
		/// Returns the alert's keywords sorted by their text.
		/// </summary>
		public static List<IValue> GetList(
			DbConnection connection,
			DbTransaction tx,
			Guid sinAlertGuid)
		{
			List<IValue> keywords = new List<IValue>();
			using (DbCommand command = connection.CreateCommand())
			{
				command.Transaction = tx;
				command.CommandText =
					SinKeyword.GetPropertiesSelectFrom() +
					"\r\nWHERE SinKeywords.SinAlertGuid = " + SQLUtils.ToQuotedString(sinAlertGuid) +
					"\r\nORDER BY SinKeywords.Keyword";
				using (DbDataReader reader = command.ExecuteReader())
				{
					while (reader.Read())
					{
						SinKeyword keyword = new SinKeyword();
						keyword.SetPropertiesWithReader(reader);
						keywords.Add(keyword);
					}
					reader.Close();
				}
			}
			return keywords;
		}
	}

	/// <summary>
	/// Same shape as SinKeyword, but the text is stored in the GroupName column of SinGroups.
	/// </summary>
	public class SinGroup : DbObject, IValue
	{
		private string value = "";
		public string Value
		{
			get { return value; }
			set { this.value = value; }
			
		}

		private Guid sinAlertGuid = Guid.Empty;
		public System.Guid SinAlertGuid
		{
			get { return sinAlertGuid; }
			set { sinAlertGuid = value; }
		}

		public SinGroup()
		{
			IsModified = true;
			InDatabase = false;
			tableName = "SinGroups";
			recordIDFieldName = "SinGroupGuid";
		}

		protected override void AddFieldValues(FieldValuesList values)
		{
			base.AddFieldValues(values);
			values.AddFieldValue("SinAlertGuid", SinAlertGuid);
			values.AddFieldValue("GroupName", Value);
		}

		public static string GetPropertiesSelectFrom()
		{
			return "SELECT * FROM SinGroups";
		}

		public override void SetPropertiesWithReader(DbDataReader reader)
		{
			base.SetPropertiesWithReader(reader);
			SinAlertGuid = SQLUtils.ReadGuid(reader, "SinAlertGuid");
			Value = SQLUtils.ReadString(reader, "GroupName");
		}

		/// <summary>
		/// Returns the alert's groups sorted by group name.
		/// </summary>
		public static List<IValue> GetList(
			DbConnection connection,
			DbTransaction tx,
			Guid sinAlertGuid)
		{
			List<IValue> groups = new List<IValue>();
			using (DbCommand command = connection.CreateCommand())
			{
				command.Transaction = tx;
				command.CommandText =
					SinGroup.GetPropertiesSelectFrom() +
					"\r\nWHERE SinGroups.SinAlertGuid = " + SQLUtils.ToQuotedString(sinAlertGuid) +
					"\r\nORDER BY SinGroups.GroupName";
				using (DbDataReader reader = command.ExecuteReader())
				{
					while (reader.Read())
					{
						SinGroup group = new SinGroup();
						group.SetPropertiesWithReader(reader);
						groups.Add(group);
					}
					reader.Close();
				}
			}
			return groups;
		}
	}
}

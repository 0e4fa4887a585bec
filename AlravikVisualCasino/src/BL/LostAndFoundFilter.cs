/*
 * Builds and runs a search over rows that combine LostAndFounds, LostItems and FoundItems columns.
 * GetWhere assembles a WHERE clause from the criteria that are set, GetParameters supplies the
 * matching @-parameters, and GetList runs both, scores each row with GetScore and sorts the
 * results. A tag search creates a tag-search record through Tag.CreateTagSearch. Its id is kept in
 * tagSearchGuid, passed as a parameter and cleared after the query, so GetQuery must run before
 * GetParameters.
 */
using System;
using System.Collections.Generic;
using System.Data.Common;
using System.Linq;

using GalnoBex.Data;

namespace Alravik.VisualCasino.BL {

    public class LostAndFoundFilter {
		#region Private Fields

		/// <summary>
		/// Id of the tag search made by the last GetQuery, written through GetWhere's out parameter
		/// and read by GetParameters and ClearTagSearch.
		/// </summary>
		private Guid tagSearchGuid = Guid.Empty;

		#endregion // Private Fields

		#region Public Properties

		/// <summary>
		/// When true, the criteria clauses are joined with OR instead of AND. The exclusion clauses
		/// are always joined with AND.
		/// </summary>
		public bool IsOrSearch { get; set; }

		public string Number { get; set; }

		public string Keyword { get; set; }

		public List<ITag> Tags { get; set; }

		public string Username { get; set; }

		public LostAndFoundType LostAndFoundType { get; set; }

		public IDateSearchCriteria DateSearch { get; set; }

		public Guid ExcludeLostItemGuid { get; set; }

		public Guid ExcludeFoundItemGuid { get; set; }

		public Guid ExcludeLostAndFoundGuid { get; set; }

		#endregion // Public Properties

		#region Constructors

		public LostAndFoundFilter() {
			IsOrSearch = false;
			DateSearch = new DateSearchCriteria();
			LostAndFoundType = LostAndFoundType.None;

			ExcludeLostItemGuid = Guid.Empty;
			ExcludeFoundItemGuid = Guid.Empty;
			ExcludeLostAndFoundGuid = Guid.Empty;
		}
		#endregion // Constructors
		#region Public Methods

		/// <summary>
		/// Parameter names match the placeholders GetWhere emits. The other entries are added to
		/// the dictionary DateSearch returns, and when DateSearch is null the date parameters are
		/// absent.
		/// </summary>
		public Dictionary<string, object> GetParameters() {
			Dictionary<string, object> retVal = new Dictionary<string, object>();
			if(DateSearch != null) {
				retVal = DateSearch.GetParameters("StartDate", "EndDate");
			}
			if(!string.IsNullOrEmpty(Number)) {
				retVal.Add("LostAndFoundNumber", Number);
			}
			// The condition mirrors GetWhere, but the value is the field set by the last GetQuery,
			// which stays Guid.Empty until then.
			if(TagHelper.WithSearchKeyword(Tags, Keyword).Count > 0) {
				retVal.Add("TagSearchGuid", tagSearchGuid);
			}
			if(!string.IsNullOrEmpty(Username)) {
				retVal.Add("Username", Username);
			}

			if(!ExcludeLostItemGuid.Equals(Guid.Empty)) {
				retVal.Add("ExcludeLostItemGuid", ExcludeLostItemGuid);
			}

			if(!ExcludeFoundItemGuid.Equals(Guid.Empty)) {
				retVal.Add("ExcludeFoundItemGuid", ExcludeFoundItemGuid);
			}

			if(!ExcludeLostAndFoundGuid.Equals(Guid.Empty)) {
				retVal.Add("ExcludeLostAndFoundGuid", ExcludeLostAndFoundGuid);
			}
			return retVal;
		}

		/// <summary>
		/// Passes the field as the out argument, so each call replaces tagSearchGuid with a new
		/// search id, or with Guid.Empty when no tags are searched.
		/// </summary>
		public string GetQuery(DbConnection connection, DbTransaction trans) {
			string query = LostAndFound.GetPropertiesSelectFrom()
				+ "\r\n" + GetWhere(connection, trans, out tagSearchGuid);
			return query;
		}

		/// <summary>
		/// opStr starts as "WHERE (" and becomes the AND or OR joiner after the first clause, so
		/// the first clause opens the bracket that the closing ")" below completes. Example: Number
		/// set, IsOrSearch false and type Lost give WHERE ( (number match)\r\nAND( lost-only test )
		/// ). No criteria with type None leave the clause empty apart from exclusions.
		/// </summary>
		public string GetWhere(DbConnection connection, DbTransaction trans, out Guid tagSearchGuid) {
			tagSearchGuid = Guid.Empty;
			string retVal = "";
			string opStr = "WHERE (";
			string op = "\r\nAND";
			if(IsOrSearch) {
				op = "\r\nOR";
			}

			if(!string.IsNullOrEmpty(Number)) {
				retVal += opStr +
						  " (LostAndFounds.LostAndFoundNumber = @LostAndFoundNumber\r\n" +
						  "OR LostItems.LostItemNumber = @LostAndFoundNumber\r\n" +
						  "OR FoundItems.FoundItemNumber = @LostAndFoundNumber)";
				opStr = op;
			}
			List<ITag> searchTags = TagHelper.WithSearchKeyword(Tags, Keyword);
			if(searchTags.Count > 0) {
				// Creates the tag-search record in the same transaction. A row matches if its lost
				// item, found item or match carries a searched tag.
				tagSearchGuid = Tag.CreateTagSearch(connection, trans, searchTags);
				string tagWhere = Tag.GetWhere("LostItems.LostItemGuid", false)
								+ " OR " + Tag.GetWhere("FoundItems.FoundItemGuid", false)
								+ " OR " + Tag.GetWhere("LostAndFounds.LostAndFoundGuid", false);
				retVal += opStr + "(" + tagWhere + ")";
				opStr = op;
			}
			if(!string.IsNullOrEmpty(Username)) {
				retVal += opStr + " (EXISTS\r\n" +
						  "(SELECT Users.UserGuid\r\n" +
						  "FROM Users\r\n" +
						  "WHERE (Users.UserGUID = LostAndFounds.UserGUID\r\n" +
						  "      OR Users.UserGUID = LostItems.UserGUID\r\n" +
						  "      OR Users.UserGUID = FoundItems.UserGUID\r\n" +
						  "    )\r\n" +
						  "AND Users.username + '~' + Users.FullName LIKE @Username\r\n" +
						  "))";
				opStr = op;
			}
			// A row passes the date test if any of the resolved, found or reported dates falls in
			// the range.
			if(DateSearch != null && DateSearch.DateLimiting) {
				retVal += opStr + "(" +
						   DateSearch.GetWhere("LostAndFounds.DateResolved", "StartDate", "EndDate") +
						   " OR " +
						   DateSearch.GetWhere("FoundItems.DateFound", "StartDate", "EndDate") +
						   " OR " +
						   DateSearch.GetWhere("LostItems.DateReported", "StartDate", "EndDate") +
						   ")";
				opStr = op;
			}
			// Lost means a lost item with no found item and no match, and Found is the reverse.
			// Disposition is any row with a match, None adds nothing, and an unlisted value adds
			// an always-true clause.
			switch(LostAndFoundType) {
			case LostAndFoundType.None: {
					break;
				}
			case LostAndFoundType.Lost: {
					retVal += opStr + "( LostAndFounds.LostAndFoundGuid IS NULL" +
							" AND FoundItems.FoundItemGuid IS NULL" +
							" AND LostItems.LostItemGuid IS NOT NULL )";
					break;
				}
			case LostAndFoundType.Found: {
					retVal += opStr + "( LostAndFounds.LostAndFoundGuid IS NULL" +
							" AND FoundItems.FoundItemGuid IS NOT NULL" +
							" AND LostItems.LostItemGuid IS NULL )";
					break;
				}
			case LostAndFoundType.Disposition: {
					retVal += opStr + "( LostAndFounds.LostAndFoundGuid IS NOT NULL )";
					break;
				}
			default: {
					retVal += opStr + "( 1 = 1 )";
					break;
				}
			}
			if(retVal != "") {
				retVal += ")";
			}

			string exWhere = "";
			opStr = " ";
			// ISNULL swaps a missing key for a fresh NewID() value, so rows without that item
			// still pass the <> test instead of getting a NULL result.
			if(!ExcludeLostItemGuid.Equals(Guid.Empty)) {
				exWhere += opStr + "ISNULL(LostItems.LostItemGuid, NewID()) <> @ExcludeLostItemGuid";
				opStr = "\r\nAND ";
			}
			if(!ExcludeFoundItemGuid.Equals(Guid.Empty)) {
				exWhere += opStr + "ISNULL(FoundItems.FoundItemGuid, NewID()) <> @ExcludeFoundItemGuid";
				opStr = "\r\nAND ";
			}
			if(!ExcludeLostAndFoundGuid.Equals(Guid.Empty)) {
				exWhere += opStr + "ISNULL(LostAndFounds.LostAndFoundGuid, NewID()) <> @ExcludeLostAndFoundGuid";
				opStr = "\r\nAND ";
			}
			// Exclusions alone start their own WHERE; otherwise they are ANDed after the bracketed
			// criteria, even in an OR search.
			if(retVal == "" && exWhere != "") {
				retVal = "WHERE " + exWhere;
			}
			else if(exWhere != "") {
				retVal += " AND (" + exWhere + ")";
			}

			return retVal;
		}

		/// <summary>
		/// Does nothing when no tag search was created.
		/// </summary>
		public void ClearTagSearch(DbConnection connection, DbTransaction trans) {
			if(!tagSearchGuid.Equals(Guid.Empty)) {
				Tag.ClearTagSearch(connection, trans, tagSearchGuid);
			}
		}

		/// <summary>
		/// GetQuery runs before GetParameters so the tag-search id is in place. Each row is scored
		/// as it is read, the tag search is cleared once the reader closes, and the comparer then
		/// puts lower scores first.
		/// </summary>
		public List<LostAndFoundFilterResult> GetList(DbConnection connection, DbTransaction trans) {
			List<LostAndFoundFilterResult> retVal = new List<LostAndFoundFilterResult>();
			string query = GetQuery(connection, trans);
			using(DbCommand command = connection.CreateCommand()) {
				command.Transaction = trans;
				command.CommandText = query;
				command.AddParameters(GetParameters());
				using(DbDataReader reader = command.ExecuteReader()) {
					while(reader.Read()) {
						LostAndFoundFilterResult item = new LostAndFoundFilterResult();
						item.SetPropertiesWithReader(reader);
						item.Score = GetScore(item);
						retVal.Add(item);
					}
				}
			}
			Tag.ClearTagSearch(connection, trans, tagSearchGuid);
			LostAndFoundFilterResultComparer comp = new LostAndFoundFilterResultComparer();
			retVal.Sort(comp);
			return retVal;
		}

		/// <summary>
		/// An exact tag match adds twice the matched tag's Count, and otherwise a partial match
		/// adds its Count. A Number found in DisplayLostAndFoundNumber adds 1. Example: red matched
		/// exactly with Count 3 gives 6, bag matched partly with Count 2 gives 2, and the number
		/// adds 1, for a score of 9.
		/// </summary>
		public int GetScore(LostAndFound lostAndFound) {
			int retVal = 0;
			List<ITag> searchTags = TagHelper.WithSearchKeyword(Tags, Keyword);
			if(searchTags.Count > 0) {
				// Tags of the match, the lost item and the found item are pooled into one list for
				// matching.
				List<ITag> lostAndFoundTags = lostAndFound.GetTags();
				lostAndFoundTags.AddRange(lostAndFound.GetLostItemTags());
				lostAndFoundTags.AddRange(lostAndFound.GetFoundItemTags());
				foreach(ITag tag in searchTags) {
					ITag lfTag = TagHelper.FindTag(lostAndFoundTags, tag.TagString);
					if(lfTag != null) {
						retVal += lfTag.Count * 2;
					}
					else {
						lfTag = TagHelper.FindPartialTag(lostAndFoundTags, tag.TagString);
						if(lfTag != null) {
							retVal += lfTag.Count;
						}
					}
				}
			}
			if(!string.IsNullOrEmpty(Number) && lostAndFound.DisplayLostAndFoundNumber.Contains(Number)) {
				retVal++;
			}
			return retVal;
		}
	}
	#endregion // Public Methods
}

using System;
using System.Data.Common;
using System.Windows.Forms;
using System.Collections.Generic;

using Renronia;
using GalnoBex.Data;
using GalnoBex.Controls;


namespace Alravik.VisualCasino.BL
{
	public class PersonDocumentSearchCriteria : ISearchCriteria
	{


		/// <summary>
		/// Builds the AND-joined filter text; each clause is added under the same test that adds
		/// its parameter in GetWhereClause, so the two must change together. With no filter set,
		/// the result is an empty string.
		/// </summary>
		private string WhereClauseSQL
		{
			get
			{
				string whereClauseSQL = "";

				if (!PersonDocumentGUID.Equals(Guid.Empty))
				{
					// Guid.Empty on any of the Guid fields means "no filter on this column".
					whereClauseSQL = Renronia.Toolkit.AddToken(whereClauseSQL, "PersonDocuments.PersonDocumentGUID = @PersonDocumentGuid", " AND\n");
				}

				if (!PersonGUID.Equals(Guid.Empty))
				{
					whereClauseSQL = Renronia.Toolkit.AddToken(whereClauseSQL, "PersonDocuments.PersonGUID = @PersonGuid", " AND\n");
				}

				if (!OperatorGuid.Equals(Guid.Empty))
				{
					// OperatorGuid filters on the document creator and binds as "OwnerGuid".
					whereClauseSQL = Renronia.Toolkit.AddToken(whereClauseSQL, "PersonDocuments.CreatedByUserGuid = @OwnerGuid", " AND\n");
				}

				if (StartDate != null)
				{
					whereClauseSQL = Renronia.Toolkit.AddToken(whereClauseSQL, "PersonDocuments.CreationDate >= @StartDate", " AND\n");
				}

				if (EndDate != null)
				{
					// Adding 1 to a SQL Server datetime adds one day, so an EndDate at midnight
					// includes every document created on that day.
					whereClauseSQL = Renronia.Toolkit.AddToken(whereClauseSQL, "PersonDocuments.CreationDate < @EndDate + 1", " AND\n");
				}

				return whereClauseSQL;
			}
		}

		private string title = "Documents";
		public Guid PersonDocumentGUID = Guid.Empty;
		public Guid PersonGUID = Guid.Empty;
		public Guid OperatorGuid = Guid.Empty;
		public string PersonName = "";
		public DateTime? StartDate;
		public DateTime? EndDate;

		/// <summary>
		/// Lists only the document and person filters. Operator and date filters are not shown.
		/// </summary>
		public string OptionsDisplay
		{
			get
			{

				string optionsDisplay = "";

				if (!PersonDocumentGUID.Equals(Guid.Empty))
				{
					optionsDisplay = Renronia.Toolkit.AddToken(optionsDisplay, "Specific Document", ", ");
				}
				if (!PersonGUID.Equals(Guid.Empty))
				{
					optionsDisplay = Renronia.Toolkit.AddToken(optionsDisplay, "Person: " + PersonName, ", ");
				}


				return optionsDisplay;
			}
		}

		public string Title
		{
			get { return title; }
			set { title = value; }
		}

		#region ISearchCriteria Members


		/// <summary>
		/// Gets or sets a value indicating whether the search criteria is for an auto refresh.<br/>
		/// When true, the search criteria should not give any UI to confirm the search criteria.<br/>
		/// When false, the search criteria should give UI to confirm the search criteria.<br/>
		/// </summary>
		/// <value><c>true</c> if [for automatic refresh]; otherwise, <c>false</c>.</value>
		public bool ForAutoRefresh { get; set; }
		/// <summary>
		/// The GUID for the search criteria. This allows for multiple searches to be run at the same time.
		/// </summary>
		/// <value>The search GUID.</value>
		public Guid SearchGuid
		{
			get;
			set;
		}

		/// <summary>
		/// Gets or sets the factory.
		/// </summary>
		/// <value>The factory.</value>
		public IDatabaseConnectionFactory Factory
		{
			get;
			set;
		}


		/// <summary>
		/// Gets the column sorter.
		/// </summary>
		/// <value>The column sorter.</value>
		public ColumnSorter ColumnSorter
		{
			get
			{
				return null;
			}
		}



		public string GetSQL()
		{
			PersonDocument personDocument = new PersonDocument();

			return personDocument.SelectQuery;
		}

		/// <summary>
		/// Returns a fresh parameter dictionary on every call, holding only the values whose
		/// clauses appear in the returned text.
		/// </summary>
		public string GetWhereClause(out Dictionary<string, object> parameters)
		{
			parameters = new Dictionary<string, object>();

			if (!PersonDocumentGUID.Equals(Guid.Empty))
			{
				parameters.Add("PersonDocumentGUID", PersonDocumentGUID);
			}
			if (!PersonGUID.Equals(Guid.Empty))
			{
				parameters.Add("PersonGUID", PersonGUID);
			}

			if (!OperatorGuid.Equals(Guid.Empty))
			{
				parameters.Add("OwnerGuid", OperatorGuid);
			}

			if (StartDate != null)
			{
				parameters.Add("StartDate", StartDate);
			}

			if (EndDate != null)
			{
				parameters.Add("EndDate", EndDate);
			}

			return WhereClauseSQL;
		}


		/// <summary>
		/// Returns the text describing the selected search options.
		/// </summary>
		/// <returns></returns>
		public string GetOptionsDisplay()
		{
			return OptionsDisplay;
		}


		public ILoader GetObjectFromReader(DbDataReader reader)
		{
			PersonDocument personDocument = new PersonDocument();

			personDocument.SetProperties(reader);

			return personDocument;
		}

		/// <summary>
		/// Matches documents by PersonDocumentGuid only. Two nulls are equal, and a
		/// non-PersonDocument argument makes the cast fail and returns false.
		/// </summary>
		public bool IsEqual(object obj1, object obj2)
		{
			try
			{
				if (obj1 == null && obj2 == null)
					return true;
				if (obj1 == null || obj2 == null)
					return false;

				PersonDocument personDocument1 = (PersonDocument)obj1;
				PersonDocument personDocument2 = (PersonDocument)obj2;
				return personDocument1.PersonDocumentGuid.Equals(personDocument2.PersonDocumentGuid);
			}
			catch
			{
				return false;
			}
		}

		#endregion
	}
}

/*
 * Links one person to one incident and lets that link be loaded, saved and deleted through the
 * DbObject base, with TableName and RecordIDFieldName set in the constructor. Rows are read from
 * the SearchIncidentPersons source, which also carries the person's name, type, birth summary and
 * other details; these are copied into local metadata fields. FetchIncidentPersonList builds its
 * query from the GetProperties* helpers and fills each object through SetPropertiesWithReader. On
 * save, AddFieldValues writes only the link columns, so the person metadata is never written here.
 * RefreshPersonData reloads that metadata from a fetched Person through SetMetadataWithPerson.
 */
using Renronia;
using Renronia.Data;
using System;
using System.Collections.Generic;
using System.Data.Common;
using Name = Alravik.VisualCasino.BL.Name;

namespace Alravik.VisualCasino.BL
{
  public class IncidentPerson : DbObject
  {
    /// <summary>
    /// Maximum length passed with Comments when its field value is added in AddFieldValues.
    /// </summary>
    public const int FLEN_Comments = 2048;

    /// <summary>
    /// Keys of the incident and the person this record links; PersonGUID must be set before
    /// RefreshPersonData can fetch the person.
    /// </summary>
    private Guid incidentGUID;
    private Guid personGUID;
    private string comments;
    private bool isVictim;
    private IncidentPersonType incidentPersonType;

    //Person metadata
    private int personId;
    private PersonType personType;
    private string personFirstName;
    private string personMiddleName;
    private string personLastName;
    private string personEmployeeNumber;
    private string personDateOfBirthSummary;

    public IncidentPerson()
      : base()
    {
      TableName = "IncidentPersons";
      RecordIDFieldName = "IncidentPersonGUID";
    }

    public Guid IncidentPersonGUID
    {
      get { return RecordID; }
      set { RecordID = value; }
    }

    public Guid IncidentGUID
    {
      get { return incidentGUID; }
      set { incidentGUID = value; }
    }
    public Guid PersonGUID
    {
      get { return personGUID; }
      set { personGUID = value; }
    }
    public string Comments
    {
      get { return comments; }
      set { comments = value; }
    }

    /// <summary>
    /// Holds template image identifiers as strings, plus the "PrintComments" marker used by
    /// PrintComments, and is saved as one JSON array in the TemplateImagesToPrint column.
    /// </summary>
    private List<string> TemplateImagesToPrint = new List<string>();

    /// <summary>
    /// Returns a copy, so a caller that changes the returned list does not change what gets saved.
    /// </summary>
    public List<string> GetTemplateImagesToPrint()
    {
      List<string> clone = new List<string>();
      clone.AddRange(TemplateImagesToPrint);
      return clone;
    }

    /// <summary>
    /// Stores the Guid in its default ToString form, so the string overloads and
    /// CheckTemplateImagePrint only match it when given that same text; the Contains check stops an
    /// identifier being added twice.
    /// </summary>
    public void AddTemplateImageToPrint(Guid templateImageGuid)
    {
      if (!TemplateImagesToPrint.Contains(templateImageGuid.ToString()))
      {
        TemplateImagesToPrint.Add(templateImageGuid.ToString());
      }
    }
    public void AddTemplateImageToPrint(string suspect7PhotoId)
    {
        if (!TemplateImagesToPrint.Contains(suspect7PhotoId))
        {
            TemplateImagesToPrint.Add(suspect7PhotoId);
        }
    }

    public void RemoveTemplateImageToPrint(Guid templateImageGuid)
    {
      if (TemplateImagesToPrint.Contains(templateImageGuid.ToString()))
      {
        TemplateImagesToPrint.Remove(templateImageGuid.ToString());
      }
    }


    public void RemoveTemplateImageToPrint(string suspect7PhotoID)
    {
      if (TemplateImagesToPrint.Contains(suspect7PhotoID))
      {
        TemplateImagesToPrint.Remove(suspect7PhotoID);
      }
    }

    /// <summary>
    /// Compares the exact string, so a Guid must be passed in the text form that the Guid overloads
    /// stored.
    /// </summary>
    public bool CheckTemplateImagePrint(string templateImageIdentifier)
    {
      return TemplateImagesToPrint.Contains(templateImageIdentifier);
    }

    /// <summary>
    /// Kept as a marker string in the image list rather than in its own field, so this flag is
    /// saved and loaded with that list's JSON.
    /// </summary>
    public bool PrintComments
    {
      get
      {
        return TemplateImagesToPrint.Contains("PrintComments");
      }
      set
      {
        if (value)
        {
          if (!TemplateImagesToPrint.Contains("PrintComments"))
          {
            TemplateImagesToPrint.Add("PrintComments");
          }
        }
        else
        {
          if (TemplateImagesToPrint.Contains("PrintComments"))
          {
            TemplateImagesToPrint.Remove("PrintComments");
          }
        }
      }
    }
    public bool IsVictim
    {
      get { return isVictim; }
      set { isVictim = value; }
    }

    public IncidentPersonType IncidentPersonType
    {
      get { return incidentPersonType; }
      set { incidentPersonType = value; }
    }

    public int PersonId
    {
      get { return personId; }
      set { personId = value; }
    }
    public PersonType PersonType
    {
      get { return personType; }
      set { personType = value; }
    }
    /// <summary>
    /// Gives the enum member name of the current PersonType.
    /// </summary>
    public string PersonTypeString
    {
      get { return personType.ToString(); }
    }

    public string PersonFirstName
    {
      get { return personFirstName; }
      set { personFirstName = value; }
    }
    public string PersonMiddleName
    {
      get { return personMiddleName; }
      set { personMiddleName = value; }
    }
    public string PersonLastName
    {
      get { return personLastName; }
      set { personLastName = value; }
    }
    /// <summary>
    /// Computed from the three name parts each time it is read; it has no field of its own and is
    /// not saved.
    /// </summary>
    public string PersonFullName
    {
      get
      {
        Name name = new Name(PersonFirstName, PersonMiddleName, PersonLastName);
        return name.ToString(true);
      }
    }
    public string PersonDateOfBirthSummary
    {
      get { return personDateOfBirthSummary; }
      set { personDateOfBirthSummary = value; }
    }
    public string PersonEmployeeNumber
    {
      get { return personEmployeeNumber; }
      set { personEmployeeNumber = value; }
    }

    public string PersonPhysicalComments{ get; set; }

    #region DbObject implementation
    /// <summary>
    /// Reads the link columns and the person metadata columns from the current row, then works out
    /// IncidentPersonType and the print list.
    /// </summary>
    public override void SetPropertiesWithReader(DbDataReader reader)
    {
      base.SetPropertiesWithReader(reader);

      this.IncidentGUID = SQLUtils.ReadGuid(reader, "IncidentGUID");
      this.PersonGUID = SQLUtils.ReadGuid(reader, "PersonGUID");
      this.Comments = SQLUtils.ReadString(reader, "Comments");
      this.IsVictim = SQLUtils.ReadLogicalInt(reader, "IsVictim");
      this.PersonId = SQLUtils.ReadInt32(reader, "PersonId");

      this.PersonType = PersonEnums.GetPersonType(SQLUtils.ReadString(reader, "PersonType"));
      this.PersonFirstName = SQLUtils.ReadString(reader, "PersonFirstName");
      this.PersonMiddleName = SQLUtils.ReadString(reader, "PersonMiddleName");
      this.PersonLastName = SQLUtils.ReadString(reader, "PersonLastName");
      this.PersonDateOfBirthSummary = SQLUtils.ReadString(reader, "PersonDateOfBirthSummary");
      this.PersonEmployeeNumber = SQLUtils.ReadString(reader, "PersonEmployeeNumber");
      this.PersonPhysicalComments= SQLUtils.ReadString(reader, "PersonPhysicalComments");

      Suspect7Id= SQLUtils.ReadString(reader, "Suspect7Id");
      Suspect7Source= SQLUtils.ReadString(reader, "Suspect7Source");


      // When the column is empty, the type is derived: IsVictim wins first, then the person type.
      // An employee marked as a victim therefore becomes Victim, an employee who is not a victim
      // becomes Employee, and any person type other than Employee or Suspect becomes Patron.
      string incidentPersonType = SQLUtils.ReadString(reader, "IncidentPersonType");
      if (string.IsNullOrEmpty(incidentPersonType))
      {
        if(this.IsVictim)
          this.incidentPersonType = IncidentPersonType.Victim;
        else if (this.personType == Alravik.VisualCasino.BL.PersonType.Employee)
          this.incidentPersonType = IncidentPersonType.Employee;
        else if (this.personType == Alravik.VisualCasino.BL.PersonType.Suspect)
          this.incidentPersonType = IncidentPersonType.Suspect;
        else
          this.incidentPersonType = IncidentPersonType.Patron;
      }
      else
      {
        // Enum.Parse matches the stored name case-sensitively and throws if the name is not an
        // IncidentPersonType member; AddFieldValues stores the name in this same form.
        this.incidentPersonType = (IncidentPersonType)Enum.Parse(typeof(IncidentPersonType), incidentPersonType);
      }


      string jsonTemplateImagesToPrint = SQLUtils.ReadString(reader, "TemplateImagesToPrint");
      if (string.IsNullOrEmpty(jsonTemplateImagesToPrint))
      {
        // An empty column clears the list, so no selections remain from an earlier read on this
        // instance.
        TemplateImagesToPrint.Clear();
      }
      else
      {
        // Replaces the whole list with the deserialized one instead of merging into it.
        TemplateImagesToPrint = GalnoBex.Json.Json.ToObject<List<string>>(jsonTemplateImagesToPrint);
      }
    }
    /// <summary>
    /// Runs after the base delete step and removes the IncidentPersonNotifies rows that point at
    /// this record's key, inside the same transaction.
    /// </summary>
    protected override void DeleteChildren(DbConnection con, DbTransaction tx, bool commitChanges)
    {
      base.DeleteChildren(con, tx, commitChanges);

      string sqlCommand = @"DELETE FROM IncidentPersonNotifies
                WHERE IncidentPersonNotifies.IncidentPersonGUID = " + IncidentPersonGUID.GuidToQuotedStr();
      ADOHelper.ExecuteNonQuery(con, tx, sqlCommand, -1);

    }
    /// <summary>
    /// Resets every field to its empty default; both type fields go back to Patron.
    /// </summary>
    public override void Clear()
    {
      base.Clear();
      this.IncidentGUID = Guid.Empty;
      this.PersonGUID = Guid.Empty;
      this.Comments = "";
      this.IsVictim = false;
      this.IncidentPersonType = global::Alravik.VisualCasino.BL.IncidentPersonType.Patron;
      this.TemplateImagesToPrint.Clear();

      this.PersonId = 0;
      this.PersonType = Alravik.VisualCasino.BL.PersonType.Patron;
      this.PersonFirstName = "";
      this.PersonMiddleName = "";
      this.PersonLastName = "";
      this.PersonEmployeeNumber = "";
      this.PersonPhysicalComments = "";
      this.PersonDateOfBirthSummary = "";
    }

    /// <summary>
    /// Copies the person's details and then resets IncidentPersonType from the person type alone,
    /// so a previous Victim value is replaced by Employee, Suspect or Patron.
    /// </summary>
    public void SetMetadataWithPerson(Person person)
    {
      this.PersonId = person.PersonId;
      this.PersonType = person.Type;
      this.PersonFirstName = person.FirstName;
      this.PersonMiddleName = person.MiddleName;
      this.PersonLastName = person.LastName;
      this.PersonDateOfBirthSummary = person.DateOfBirthSummary;
      this.PersonPhysicalComments = person.PhysicalComments;
      this.Suspect7Id = person.Suspect7Id;
      this.Suspect7Source = person.Suspect7Source;
      if (personType == Alravik.VisualCasino.BL.PersonType.Employee)
        incidentPersonType = IncidentPersonType.Employee;
      else if (personType == Alravik.VisualCasino.BL.PersonType.Suspect)
        incidentPersonType = IncidentPersonType.Suspect;
      else
        incidentPersonType = IncidentPersonType.Patron;
    }

    /// <summary>
    /// Fetches the Person whose key is PersonGUID, within the caller's connection and transaction,
    /// and copies its details here; IncidentPersonType is overwritten as well.
    /// </summary>
    public void RefreshPersonData(DbConnection connection, DbTransaction trans)
    {
      Person person = new Person();
      person.Fetch(connection, trans, personGUID, Person.GetPropertiesSelectFrom());
      SetMetadataWithPerson(person);
    }

    /// <summary>
    /// With maxResults 50 the result is "SELECT TOP 50 IncidentPersons.*\n\nFROM
    /// SearchIncidentPersons AS IncidentPersons\n"; with null the TOP clause is left out.
    /// </summary>
    public static String GetPropertiesSelectFrom(int? maxResults = null)
    {
      return GetPropertiesSelect(maxResults) + "\n" +
             GetPropertiesFrom();
    }

    public static String GetPropertiesSelect(int? maxResults = null)
    {
      // TOP is added only when a limit is passed; zero is still added as "TOP 0".
      string propertiesSelect = null;
      if (maxResults.HasValue)
      {
        propertiesSelect = "SELECT TOP " + maxResults.Value.ToString();
      }
      else
      {
        propertiesSelect = "SELECT";
      }

      propertiesSelect = propertiesSelect +
" IncidentPersons.*\n";

      return propertiesSelect;
    }

    /// <summary>
    /// Aliases SearchIncidentPersons as IncidentPersons so that the select list and WHERE clauses
    /// can use the table name.
    /// </summary>
    public static String GetPropertiesFrom()
    {
      return
      "FROM SearchIncidentPersons AS IncidentPersons\n";
    }

    /// <summary>
    /// Returns every link row for one incident, each filled through SetPropertiesWithReader; the
    /// list is empty when the incident has none.
    /// </summary>
    public static List<IncidentPerson> FetchIncidentPersonList(DbConnection connection, DbTransaction tx, Guid IncidentGUID)
    {
      List<IncidentPerson> incidentPersonList = new List<IncidentPerson>();

      DbCommand command = connection.CreateCommand();
      command.Transaction = tx;
      command.CommandText = GetPropertiesSelectFrom() + " WHERE IncidentPersons.IncidentGuid = @IncidentGuid";
      SQLUtils.AddParameter(command, "@IncidentGUID", IncidentGUID);
      // The using blocks dispose the command and the reader even if reading a row throws.
      using (command)
      {
        using (DbDataReader reader = command.ExecuteReader())
        {
          while (reader.Read())
          {
            IncidentPerson ip = new IncidentPerson();
            ip.SetPropertiesWithReader(reader);
            incidentPersonList.Add(ip);
          }
        }
      }
      return incidentPersonList;
    }

    /// <summary>
    /// Adds only the columns this table stores for the link; the enum is written by its name, and
    /// the print list is written as a JSON array.
    /// </summary>
    protected override void AddFieldValues(FieldValuesList values)
    {
      base.AddFieldValues(values);

      values.AddFieldValue("IncidentGUID", IncidentGUID);
      values.AddFieldValue("PersonGUID", PersonGUID);
      values.AddFieldValue("Comments", Comments, FLEN_Comments);
      values.AddFieldValue("IsVictim", IsVictim);
      values.AddFieldValue("IncidentPersonType", IncidentPersonType.ToString());
      values.AddFieldValue("TemplateImagesToPrint", GalnoBex.Json.Json.ToString(TemplateImagesToPrint));
    }
    #endregion
    /// <summary>
    /// Filled from the read row and from SetMetadataWithPerson; neither Clear nor AddFieldValues
    /// touches these two properties.
    /// </summary>
    public string Suspect7Id { get; set; }
    public string Suspect7Source { get; set; }
  }
}

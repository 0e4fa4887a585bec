/*
 * Reads and writes named settings in two tables, keyed by Name: text values in SystemConfiguration
 * and byte values in SystemConfigurationBlobs. Each overload without a transaction forwards null.
 * Writes are upserts in a single T-SQL batch. The string blob methods convert through UTF-8, so
 * text written with WriteValueBlob reads back unchanged through ReadValueBlob.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;

namespace GalnoBex.Data
{
  using Data;
  public class SystemConfiguration
  {
    public static bool ReadValue(DbConnection connection, String name, out String value)
    {
      return ReadValue(connection, null, name, out value);
    }
    /// <summary>
    /// Returns true with the first matching row's Value. A missing name gives false and an empty
    /// string, so callers must test the result rather than the value.
    /// </summary>
    public static bool ReadValue(DbConnection connection, DbTransaction trans, String name, out String value)
    {
      var parameters = new Dictionary<String, Object>();
      parameters.Add("Name", name);

      using (var reader = ConnectionUtils.ExecuteDataReader(connection, trans, "SELECT Value FROM SystemConfiguration WHERE Name = @Name", parameters))
      {
        if (reader.Read())
        {
          value = reader.ReadString("Value");
          return true;
        }
        value = "";
        return false;
      }
    }

    public static bool WriteValue(DbConnection connection, String name, String value)
    {
      return WriteValue(connection, null, name, value);
    }
    /// <summary>
    /// Inserts the name if it is absent and otherwise overwrites its value. Returns true when the
    /// driver reports at least one affected row.
    /// </summary>
    public static bool WriteValue(DbConnection connection, DbTransaction trans, String name, String value)
    {
      var parameters = new Dictionary<String, Object>();
      parameters.Add("Name", name);
      parameters.Add("Value", value);
      var query = @"IF (NOT EXISTS(SELECT * FROM SystemConfiguration WHERE name = @Name) ) 
BEGIN 
    INSERT INTO SystemConfiguration(Name, Value) 
    VALUES(@Name, @Value) 
END 
ELSE 
BEGIN 
    UPDATE SystemConfiguration
    SET Value = @Value
	WHERE Name = @Name
END";

      int rowsAffected = (int)ConnectionUtils.ExecuteNonQuery(connection, trans, query, parameters);

      return (rowsAffected > 0);
    }



    public static bool ReadValueBlob(DbConnection connection, String name, out String value)
    {
      return ReadValueBlob(connection, null, name, out value);
    }
    /// <summary>
    /// Decodes the stored bytes as UTF-8 text; a missing name gives false and an empty string.
    /// </summary>
    public static bool ReadValueBlob(DbConnection connection, DbTransaction trans, String name, out String value)
    {
      var parameters = new Dictionary<String, Object>();
      parameters.Add("Name", name);

      using (var reader = ConnectionUtils.ExecuteDataReader(connection, trans, "SELECT Blob FROM SystemConfigurationBlobs WHERE Name = @Name", parameters))
      {
        if (reader.Read())
        {
          var blob = reader.ReadBlob("Blob");
          value = System.Text.Encoding.UTF8.GetString(blob);
          return true;
        }
        value = "";
        return false;
      }
    }

    public static bool WriteValueBlob(DbConnection connection, String name, String value)
    {
      return WriteValueBlob(connection, null, name, value);
    }
    public static bool WriteValueBlob(DbConnection connection, DbTransaction trans, String name, String value)
    {
      var blob = System.Text.Encoding.UTF8.GetBytes(value);
      return WriteValueBlob(connection, trans, name, blob);
    }
    public static bool WriteValueBlob(DbConnection connection, DbTransaction trans, String name, Byte[] value)
    {
      var parameters = new Dictionary<String, Object>();
      parameters.Add("Name", name);
      parameters.Add("Value", value);
      var query = @"IF (NOT EXISTS(SELECT * FROM SystemConfigurationBlobs WHERE name = @Name) ) 
BEGIN 
    INSERT INTO SystemConfigurationBlobs(Name, Blob) 
    VALUES(@Name, @Value) 
END 
ELSE 
BEGIN 
    UPDATE SystemConfigurationBlobs
    SET Blob = @Value
	WHERE Name = @Name
END";

      int rowsAffected = (int)ConnectionUtils.ExecuteNonQuery(connection, trans, query, parameters);

      return (rowsAffected > 0);
    }

  }
}

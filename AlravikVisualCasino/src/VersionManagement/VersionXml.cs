/*
 * Converts versions, their changes and their updates to and from XML documents. ToXml builds
 * either a versioninfo document, with one version element holding versionchange and versionupdate
 * children, or a versions document listing many versions. ToXmlWithFiles builds the versioninfo
 * form but also embeds each update's file, read from the database, as base64. The readers find
 * elements by name at any depth and fill new objects through the private GetNode helpers. Those
 * helpers parse GUIDs, integers and sortable "s" dates in the same forms the writers produce.
 */
using System;
using System.Collections.Generic;
using System.Data.Common;
using System.Xml;
using System.IO;

using Renronia.Data;
using GalnoBex.IO;

namespace VersionManagement
{
	/// <summary>
	/// Serializer for version data and associated update information.
	/// </summary>
	public class VersionXml
	{
		#region Methods
		public static XmlDocument ToXml(VersionData version, List<VersionChange> changes, List<VersionUpdate> updates)
		{
			XmlDocument doc = new XmlDocument();

			// Starts from a literal holding the UTF-8 declaration and an empty versioninfo root.
			// Every element below is attached under that root.
			doc.LoadXml("<?xml version=\"1.0\" encoding=\"UTF-8\"?>\r\n<versioninfo>\t\r\n</versioninfo>\r\n");

			// Changes and updates are nested inside the version element, not directly under the
			// root. The //-based readers still find them there.
			XmlElement eVersion = AppendElement(doc.DocumentElement, version);

			foreach (VersionChange change in changes)
			{
				AppendElement(eVersion, change);
			}

			foreach (VersionUpdate update in updates)
			{
				AppendElement(eVersion, update);
			}

			return doc;
		}

		public static XmlDocument ToXmlWithFiles(DbConnection connection, DbTransaction trans, 
			VersionData version, 
			List<VersionChange> changes, 
			List<VersionUpdate> updates)
		{
			XmlDocument doc = new XmlDocument();

			doc.LoadXml("<?xml version=\"1.0\" encoding=\"UTF-8\"?>\r\n<versioninfo>\t\r\n</versioninfo>\r\n");

			XmlElement eVersion = AppendElement(doc.DocumentElement, version);

			foreach (VersionChange change in changes)
			{
				AppendElement(eVersion, change);
			}

			foreach (VersionUpdate update in updates)
			{
				// Passing true makes the update writer fetch each file blob with this connection
				// and transaction.
				AppendElement(connection, trans, eVersion, update, true);
			}

			return doc;
		}

		public static XmlDocument ToXml(List<VersionData> versions)
		{
			XmlDocument doc = new XmlDocument();

			doc.LoadXml("<?xml version=\"1.0\" encoding=\"UTF-8\"?>\r\n<versions>\t\r\n</versions>\r\n");

			foreach (VersionData version in versions)
			{
				AppendElement(doc.DocumentElement, version);
			}

			return doc;
		}

		/// <summary>
		/// Writes each property as a child text element. GUIDs, booleans and numbers use ToString,
		/// and dates use the sortable pattern, so the FromXml helpers can parse them back.
		/// </summary>
		private static XmlElement AppendElement(XmlElement parent, VersionData version)
		{
			XmlElement e = parent.OwnerDocument.CreateElement("version");

			AppendElement(e, "versionguid", version.VersionGuid.ToString());
			AppendElement(e, "applicationguid", version.ApplicationGuid.ToString());
			AppendElement(e, "minappversion", version.MinAppVersion);
			AppendElement(e, "targetappversion", version.TargetAppVersion);
			AppendElement(e, "targetwebversion", version.TargetWebVersion);
			AppendElement(e, "targetdbversion", version.TargetDbVersion);
			AppendElement(e, "targettestdate", version.TargetTestDate.ToString("s"));
			AppendElement(e, "targetlivedate", version.TargetLiveDate.ToString("s"));
			AppendElement(e, "description", version.Description);
			AppendElement(e, "isready", version.IsReady.ToString());
			AppendElement(e, "isinstalled", version.IsInstalled.ToString());
			AppendElement(e, "rank", version.Rank.ToString());
			AppendElement(e, "creationdate", version.CreationDate.ToString("s"));

			parent.AppendChild(e);

			return e;
		}

		private static XmlElement AppendElement(XmlElement parent, VersionChange change)
		{
			XmlElement e = parent.OwnerDocument.CreateElement("versionchange");

			AppendElement(e, "versionchangeguid", change.VersionChangeGuid.ToString());
			AppendElement(e, "versionguid", change.VersionGuid.ToString());
			AppendElement(e, "title", change.Title);
			AppendElement(e, "description", change.Description);
			AppendElement(e, "rank", change.Rank.ToString());
			AppendElement(e, "creationdate", change.CreationDate.ToString("s"));

			parent.AppendChild(e);

			return e;
		}

		private static XmlElement AppendElement(XmlElement parent, VersionUpdate update)
		{
			// The null connection and transaction are not used, because withFile is false.
			return AppendElement(null, null, parent, update, false);
		}

		/// <summary>
		/// OriginalFileName is not written, and FromXml does not read it back.
		/// </summary>
		private static XmlElement AppendElement(DbConnection connection, DbTransaction trans, 
			XmlElement parent, VersionUpdate update, bool withFile)
		{
			XmlElement e = parent.OwnerDocument.CreateElement("versionupdate");

			AppendElement(e, "versionupdateguid", update.VersionUpdateGuid.ToString());
			AppendElement(e, "versionguid", update.VersionGuid.ToString());
			AppendElement(e, "targetfilename", update.TargetFileName);
			AppendElement(e, "filetype", update.FileType.ToString());
			AppendElement(e, "description", update.Description);
			AppendElement(e, "filesize", update.FileSize.ToString());
			AppendElement(e, "rank", update.Rank.ToString());
			AppendElement(e, "creationdate", update.CreationDate.ToString("s"));

			// When the blob lookup returns null, no fileencoded element is added. The stream is
			// rewound before encoding and is disposed even if encoding throws.
			if (withFile)
			{
				FileStreamTemp stream = VersionUpdate.GetFile(connection, trans, update.VersionUpdateGuid);
				if (stream != null)
				{
					try
					{
						stream.Position = 0;
						string value = stream.ToBase64String();
						AppendElement(e, "fileencoded", value);
					}
					finally
					{
						stream.Dispose();
					}
				}
			}

			parent.AppendChild(e);

			return e;
		}

		/// <summary>
		/// InnerText escapes markup characters, so values can hold any text.
		/// </summary>
		private static XmlElement AppendElement(XmlElement parent, string name, string value)
		{
			XmlElement e = parent.OwnerDocument.CreateElement(name);
			e.InnerText = value;
			parent.AppendChild(e);

			return e;
		}

		public static List<VersionData> VersionDataFromXml(XmlDocument doc)
		{
			List<VersionData> versions = new List<VersionData>();

			// //version matches elements named exactly version at any depth, so this works on both
			// the versions and the versioninfo documents.
			XmlNodeList nodes = doc.SelectNodes("//version");

			foreach (XmlNode node in nodes)
			{
				VersionData version = new VersionData();
				FromXml(node, version);
				versions.Add(version);
			}

			return versions;
		}

		public static List<VersionChange> VersionChangeFromXml(XmlDocument doc)
		{
			List<VersionChange> changes = new List<VersionChange>();

			XmlNodeList nodes = doc.SelectNodes("//versionchange");

			foreach (XmlNode node in nodes)
			{
				VersionChange change = new VersionChange();
				FromXml(node, change);
				changes.Add(change);
			}

			return changes;
		}

		public static List<VersionUpdate> VersionUpdateFromXml(XmlDocument doc)
		{
			List<VersionUpdate> updates = new List<VersionUpdate>();

			XmlNodeList nodes = doc.SelectNodes("//versionupdate");

			foreach (XmlNode node in nodes)
			{
				VersionUpdate update = new VersionUpdate();
				FromXml(node, update);
				updates.Add(update);
			}

			return updates;
		}

		/// <summary>
		/// The stream list lines up, index for index, with the returned updates.
		/// </summary>
		public static List<VersionUpdate> VersionUpdateFromXml(XmlDocument doc, 
			out List<MemoryStream> updateFiles)
		{
			updateFiles = new List<MemoryStream>();
			List<VersionUpdate> updates = new List<VersionUpdate>();

			XmlNodeList nodes = doc.SelectNodes("//versionupdate");

			foreach (XmlNode node in nodes)
			{
				VersionUpdate update = new VersionUpdate();
				MemoryStream updateFile;
				FromXml(node, update, out updateFile);
				updates.Add(update);
				updateFiles.Add(updateFile);
			}

			return updates;
		}

		public static void FromXml(XmlNode node, VersionData version)
		{
			version.VersionGuid			= GetNodeGuid(node.SelectSingleNode("versionguid"));
			version.ApplicationGuid		= GetNodeGuid(node.SelectSingleNode("applicationguid"));
			version.MinAppVersion		= GetNodeText(node.SelectSingleNode("minappversion"));
			version.TargetAppVersion	= GetNodeText(node.SelectSingleNode("targetappversion"));
			version.TargetWebVersion	= GetNodeText(node.SelectSingleNode("targetwebversion"));
			version.TargetDbVersion		= GetNodeText(node.SelectSingleNode("targetdbversion"));
			version.TargetLiveDate		= GetNodeDateTime(node.SelectSingleNode("targetlivedate"));
			version.TargetTestDate		= GetNodeDateTime(node.SelectSingleNode("targettestdate"));
			version.Description			= GetNodeText(node.SelectSingleNode("description"));
			version.IsReady				= GetNodeBool(node.SelectSingleNode("isready"));
			version.IsInstalled			= GetNodeBool(node.SelectSingleNode("isinstalled"));
			version.Rank				= GetNodeInt(node.SelectSingleNode("rank"));
			version.CreationDate		= GetNodeDateTime(node.SelectSingleNode("creationdate"));
		}

		/// <summary>
		/// FileSize is parsed with GetNodeInt, so a value beyond int range throws OverflowException
		/// even though the property is a long. An unknown filetype name makes Enum.Parse throw.
		/// </summary>
		public static void FromXml(XmlNode node, VersionUpdate update)
		{
			update.VersionUpdateGuid	= GetNodeGuid(node.SelectSingleNode("versionupdateguid"));
			update.VersionGuid			= GetNodeGuid(node.SelectSingleNode("versionguid"));
			update.TargetFileName		= GetNodeText(node.SelectSingleNode("targetfilename"));
			update.FileType				= (FileType) Enum.Parse(typeof(FileType), GetNodeText(node.SelectSingleNode("filetype")));
			update.Description			= GetNodeText(node.SelectSingleNode("description"));
			update.FileSize				= GetNodeInt(node.SelectSingleNode("filesize"));
			update.Rank					= GetNodeInt(node.SelectSingleNode("rank"));
			update.CreationDate			= GetNodeDateTime(node.SelectSingleNode("creationdate"));
		}

		/// <summary>
		/// Decodes the fileencoded base64 text into a new stream, rewound to position 0 so callers
		/// read it from the start.
		/// </summary>
		public static void FromXml(XmlNode node, VersionUpdate update, out MemoryStream updateFile)
		{
			FromXml(node, update);

			string text = GetNodeText(node.SelectSingleNode("fileencoded"));
			byte[] buffer = Convert.FromBase64CharArray(text.ToCharArray(), 0, text.Length);

			updateFile = new MemoryStream();
			updateFile.Write(buffer, 0, buffer.Length);
			updateFile.Position = 0;
		}

		public static void FromXml(XmlNode node, VersionChange change)
		{
			change.VersionChangeGuid	= GetNodeGuid(node.SelectSingleNode("versionchangeguid"));
			change.VersionGuid			= GetNodeGuid(node.SelectSingleNode("versionguid"));
			change.Title				= GetNodeText(node.SelectSingleNode("title"));
			change.Description			= GetNodeText(node.SelectSingleNode("description"));
			change.Rank					= GetNodeInt(node.SelectSingleNode("rank"));
			change.CreationDate			= GetNodeDateTime(node.SelectSingleNode("creationdate"));
		}

		private static string GetNodeText(XmlNode node)
		{
			string str;
			Renronia.XmlUtils.GetNodeText(node, out str);
			return str;
		}

		private static bool GetNodeBool(XmlNode node)
		{
			bool boolean;
			Renronia.XmlUtils.GetNodeText(node, out boolean);
			return boolean;
		}

		/// <summary>
		/// Parses only the exact yyyy-MM-ddTHH:mm:ss form that the writers produce. Other date
		/// forms throw FormatException.
		/// </summary>
		private static DateTime GetNodeDateTime(XmlNode node)
		{
			return XmlConvert.ToDateTime(GetNodeText(node), "s");
		}

		/// <summary>
		/// int.Parse throws on empty or non-numeric text.
		/// </summary>
		private static int GetNodeInt(XmlNode node)
		{
			return int.Parse(GetNodeText(node));
		}

		private static Guid GetNodeGuid(XmlNode node)
		{
			// XmlConvert.ToGuid accepts the hyphenated form that Guid.ToString writes.
			return XmlConvert.ToGuid(GetNodeText(node));
		}
		#endregion
	}
}

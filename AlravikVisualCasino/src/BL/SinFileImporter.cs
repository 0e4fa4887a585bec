/*
 * Reads a binary file whole into memory and, when the first byte after an optional leading 1 is 4,
 * fills the given entity, child collections and image list from it. A header yields destination
 * ids, the alert number, the origin id and a date. Tagged records follow until the buffer ends,
 * and each one either is skipped or yields label/value pairs for AddSinElement and bitmaps for the
 * image list. Every read goes through the little-endian int and length-prefixed UTF-8 string
 * helpers, which share one cursor passed by ref. Any failure inside the record loop is rethrown as
 * a plain Exception that carries only the original message.
 */
using System;
using System.IO;
using System.Drawing;
using System.Text;
using System.Runtime.InteropServices;
using System.Collections.Generic;

namespace Alravik.VisualCasino.BL
{
	/// <summary>
	/// Summary description for SinFileImporter.
	/// </summary>
	public class SinFileImporter
	{
		private const int SIN_TEXT_MAXBYTES = 64;
		private const int SIN_FREETEXT_MAXBYTES = 16384;
		/// <summary>
		/// GetImage uses these bounds to reject a declared image length below 2048 or above 4194304
		/// bytes.
		/// </summary>
		private const int IMAGE_MINBYTES = 2048;
		private const int IMAGE_MAXBYTES = 4194304;

		public static void ImportFile(string fileName, SinAlertType sinAlertType, ISinEntity sinEntity, ISinChildren sinChildren, List<Image> images)
		{
			Stream file = new FileStream(fileName, FileMode.Open);
			byte[] buff = new byte[file.Length];
			int br = file.Read(buff, 0, (int.Parse(file.Length.ToString())));
			// The buffer is sized from the file length, so this is the bound for the record loop.
			int buffLength = buff.Length;
			file.Close();
			int i = 0;

			// A leading byte of 1 is stepped over, so the marker check below looks at the next
			// byte.
			if (1 == buff[i]) //SFB_CODE_FOLLOWING
				i += 1;

			// For any other byte nothing is read and the method returns with every output
			// untouched.
			if (4 == buff[i]) //SFB_RELEASE_SIN
			{
				//process destinations
				if (sinAlertType == SinAlertType.Draft || sinAlertType == SinAlertType.Sending || sinAlertType == SinAlertType.Draft)
				{
					// The first int is discarded and the second is the destination count, which
					// must be 0 to 1000 before any destination is read.
					br = GetInt(buff, ref i);
					br = GetInt(buff, ref i);
					if (!(br >= 0 && br <= 1000))
					{
						throw (new Exception("Uknown Destination Count"));
					}

					while (br-- > 0)
					{
						// Each destination is a 4-byte id, stored as its decimal string with an
						// empty name.
						int destId = GetInt(buff, ref i);
						Destination newDest = new Destination();
						newDest.DestinationId = destId.ToString();
						newDest.DestinationName = "";
						sinChildren.Destinations.Add(newDest);
					}
				}

				// The first int is discarded, then come the alert number and the origin id.
				br = GetInt(buff, ref i);
				br = GetInt(buff, ref i);
				sinEntity.SinAlertNumber = br;
				br = GetInt(buff, ref i);
				sinEntity.SinOriginId = br.ToString();

				// After one discarded int, a 15-byte string holds the date: characters 0-3 are the
				// year, 4-5 the month and 6-7 the day. Bad digits or an impossible day throw here,
				// outside the try below, so the exception is not wrapped.
				br = GetInt(buff, ref i);
				String str = GetString(buff, ref i, 15);
				int year = int.Parse(str.Substring(0, 4));
				int month = int.Parse(str.Substring(4, 2));
				int day = int.Parse(str.Substring(6, 2));
				sinEntity.SinDate = new DateTime(year, month, day);
				// These reads only advance the cursor to the first tagged record.
				br = GetInt(buff, ref i);
				GetString(buff, ref i, 1);
				br = GetInt(buff, ref i);
				br = GetInt(buff, ref i);
				br = GetInt(buff, ref i);
				
try 
{
				while (i < buffLength)
				{
					// The tag is peeked without advancing, so each case's skip counts from the
					// tag's first byte.
					br = GetIntNoRef(buff, i);
					switch (br)
					{
						case 101: /* SFREPORT_SEAL_TAG                SFREPORT_SEALED_STRUCT */
							// Fixed-size records are skipped whole and store nothing.
							i += 48;
							break;
						case 113: /* SFE_GENERAL_TAG					SFE_GENERAL_STRUCT */
							i += 32;
							break;
						case 114: /* SFE_GENERAL_IMAGE_TAG			SFE_GENERAL_STRUCT */
							i += 32;
							break;
						// A fixed block, one length-prefixed string and another fixed block are
						// skipped, and nothing is stored.
						case 105: /* SF_PERSON_IDENTITY_TAG 			SF_PERSON_IDENTITY_STRUCT */
							i += 40;
							GetString(buff, ref i);
							i += 60;
							break;
						case 110: /* SF_PERSON_TARGET_TAG				SF_PERSON_FORWARD_STRUCT */
						case 111: /* SF_PERSON_SUSPECT_TAG			SF_PERSON_FORWARD_STRUCT */
							// Six strings follow the fixed block, and only the third (label) and
							// the sixth (value) are used.
							i += 100;
							GetString(buff, ref i);
							GetString(buff, ref i);
							String label = GetString(buff, ref i);
							GetString(buff, ref i);
							GetString(buff, ref i);
							String value = GetString(buff, ref i);
							AddSinElement(sinEntity, sinChildren, label, value);
							break;
						case 112: /* SF_PERSON_ADDITIONAL_TAG			SF_PERSON_FORWARD_STRUCT */
							i += 100;
							label = GetString(buff, ref i); //text, label
							value = GetString(buff, ref i); //text, value
							AddSinElement(sinEntity, sinChildren, label, value);
							break;
						case 107: /* SF_PERSON_VEHICLE_TAG				SF_PERSON_VEHICLE_STRUCT */
							// After label and value come one string and a count of groups, each
							// with two strings and its own count of strings. All of these are read
							// only to move the cursor, and the element is added afterwards.
							i += 100;
							label = GetString(buff, ref i);
							value = GetString(buff, ref i);
							GetString(buff, ref i);
							br = GetInt(buff, ref i);
							while (br-- > 0)
							{
								GetString(buff, ref i);
								GetString(buff, ref i);
								int m = GetInt(buff, ref i);
								while (m-- > 0)
								{
									GetString(buff, ref i);
								}
							}
							AddSinElement(sinEntity, sinChildren, label, value);
							break;
						case 108: /* SF_PERSON_WEAPONS_TAG				SF_WEAPONS_STRUCT */
							i += 100;
							// Each value in the counted list is added under the same label, so a
							// count of 3 gives three AddSinElement calls.
							label = GetString(buff, ref i);
							br = GetInt(buff, ref i);
							while (br-- > 0)
							{
									value = GetString(buff, ref i);
									AddSinElement(sinEntity, sinChildren, label, value);
							}

							GetString(buff, ref i);
							br = GetInt(buff, ref i);
							while (br-- > 0)
							{
								GetString(buff, ref i);
								GetString(buff, ref i);
								int m = GetInt(buff, ref i);
								while (m-- > 0)
								{
									GetString(buff, ref i);
								}
							}

							// A trailing count of Rectangle structs is skipped at 16 bytes each
							// (four ints), so a count of 2 skips 32 bytes.
							br = GetInt(buff, ref i);
							i += br * Marshal.SizeOf(new Rectangle());
							break;
						case 116: /* SFR_IMAGE_TAG					BITMAPINFO */
							Image image = GetImage(buff, ref i);
							// The image is decoded even when images is null, and only storing it
							// is skipped.
							if (images != null)
							{
								images.Add(image);
							}
							break;
						default:
							// An unknown tag ends parsing, because its length cannot be known.
							throw (new Exception("Unrecognized SIN Element " + br.ToString()));
					}
				}
}
catch(Exception E)
{
	throw(new Exception("Exception processing SIN File: " + E.Message));
}
			}
		}

		/// <summary>
		/// Adds sin elements
		/// </summary>
		public static int AddSinElement(ISinEntity sinEntity, ISinChildren sinChildren, string label, string value)
		{
			// Labels are compared case-insensitively, unmatched labels are ignored and the result
			// is always 0. A null label throws a NullReferenceException.
			if (label.Equals("LName", StringComparison.OrdinalIgnoreCase))
			{
				// All three name parts share the first PrimaryNames entry, which the first name
				// label to arrive creates.
				if (sinChildren.PrimaryNames.Count == 0)
				{
					sinChildren.PrimaryNames.Add(new Name("", "", value));
				}
				else
				{
					sinChildren.PrimaryNames[0].Last = value;
				}
			}
			else if (label.Equals("FName", StringComparison.OrdinalIgnoreCase))
			{
				if (sinChildren.PrimaryNames.Count == 0)
				{
					sinChildren.PrimaryNames.Add(new Name(value, "", ""));
				}
				else
				{
					sinChildren.PrimaryNames[0].First = value;
				}
			}
			else if (label.Equals("MName", StringComparison.OrdinalIgnoreCase))
			{
				if (sinChildren.PrimaryNames.Count == 0)
				{
					sinChildren.PrimaryNames.Add(new Name("", value, ""));
				}
				else
				{
					sinChildren.PrimaryNames[0].Middle = value;
				}
			}
			else if (label.Equals("Sex", StringComparison.OrdinalIgnoreCase))
			{
				sinEntity.Gender = value;
			}
			else if (label.Equals("Race", StringComparison.OrdinalIgnoreCase))
			{
				sinEntity.Race = value;
			}
			else if (label.Equals("Height", StringComparison.OrdinalIgnoreCase))
			{
				// Expects one feet digit, any single character, then two inch digits: "5-09" gives
				// 5*12+9 = 69, stored as "69".
				int feet = int.Parse(value.Substring(0, 1));
				int inches = int.Parse(value.Substring(2, 2));
				int heightInInches = (feet * 12) + inches;
				sinEntity.Height = heightInInches.ToString();
			}
			else if (label.Equals("Weight", StringComparison.OrdinalIgnoreCase))
			{
				sinEntity.Weight = value;
			}
			else if (label.Equals("Age", StringComparison.OrdinalIgnoreCase))
			{
				DateValue birthdate = new DateValue();
				// The birth date is SinDate minus the age in years, so it depends on ImportFile
				// having set SinDate from the header first; age 40 gives the same month and day 40
				// years earlier.
				sinEntity.DOB = sinEntity.SinDate.AddYears(-int.Parse(value));
			}
			else if (label.Equals("Hair Color", StringComparison.OrdinalIgnoreCase))
			{
				sinEntity.HairColor = value;
			}
			else if (label.Equals("Eye Color", StringComparison.OrdinalIgnoreCase))
			{
				sinEntity.EyeColor = value;
			}
			else if (label.Equals("Title", StringComparison.OrdinalIgnoreCase))
			{
				// Free-text labels append a CRLF plus "Label: value" to Comment, so an empty
				// Comment ends up starting with a line break.
				sinEntity.Comment = sinEntity.Comment + "\r\n" + "Title: " + value;             
			}
			else if (label.Equals("Memo", StringComparison.OrdinalIgnoreCase))
			{
				sinEntity.Comment = sinEntity.Comment + "\r\n" + "Memo: " + value;
			}
			else if (label.Equals("Incident", StringComparison.OrdinalIgnoreCase))
			{
				sinEntity.Comment = sinEntity.Comment + "\r\n" + "Incident: " + value;
			}
			else if (label.Equals("Action", StringComparison.OrdinalIgnoreCase))
			{
				sinEntity.Comment = sinEntity.Comment + "\r\n" + "Action: " + value;
			}
			else if (label.Equals("Keyword", StringComparison.OrdinalIgnoreCase))
			{
				// Keyword, Game and Style each add a separate Keyword holding only the value, and
				// the label is not kept.
				Keyword keyword = new Keyword();
				keyword.Value = value;
				sinChildren.Keywords.Add(keyword);
			}
			else if (label.Equals("Primary", StringComparison.OrdinalIgnoreCase))
			{
				sinEntity.Comment = sinEntity.Comment + "\r\n" + "Primary: " + value;
			}
			else if (label.Equals("Secondary", StringComparison.OrdinalIgnoreCase))
			{
				sinEntity.Comment = sinEntity.Comment + "\r\n" + "Secondary: " + value;
			}
			else if (label.Equals("Game", StringComparison.OrdinalIgnoreCase))
			{
				Keyword keyword = new Keyword();
				keyword.Value = value;
				sinChildren.Keywords.Add(keyword);
			}
			else if (label.Equals("Style", StringComparison.OrdinalIgnoreCase))
			{
				Keyword keyword = new Keyword();
				keyword.Value = value;
				sinChildren.Keywords.Add(keyword);
			}

			return 0;
		}


		#region Reading routints
		/// <summary>
		/// Reads 4 bytes little-endian and advances the cursor by 4: bytes 0x10,0x27,0,0 give
		/// 10000. Reading past the buffer end throws IndexOutOfRangeException.
		/// </summary>
		public static int GetInt(byte[] buffer, ref int startIndex)
		{
			return buffer[startIndex++] | (buffer[startIndex++] << 8) | (buffer[startIndex++] << 16) | (buffer[startIndex++] << 24);
		}

		/// <summary>
		/// Same decoding, but the cursor is left in place so a tag can be peeked.
		/// </summary>
		public static int GetIntNoRef(byte[] buffer, int startIndex)
		{
			return buffer[startIndex] | (buffer[startIndex + 1] << 8) | (buffer[startIndex + 2] << 16) | (buffer[startIndex + 3] << 24);
		}

		public static string GetString(byte[] buffer, ref int startIndex, int size)
		{
			try
			{
				// The finally advances the cursor by size even when decoding throws.
				return Encoding.UTF8.GetString(buffer, startIndex, size);
			}
			finally
			{
				startIndex = startIndex + size;
			}
		}

		public static string GetString(byte[] buffer, ref int startIndex)
		{
			int size = 0;
			// The string is a 4-byte length followed by that many UTF-8 bytes, so the cursor moves
			// 4+size in total.
			size = GetInt(buffer, ref startIndex);
			return GetString(buffer, ref startIndex, size);
		}

		public static Image GetImage(byte[] buffer, ref int startIndex)
		{
			// A fixed block counted from the tag and one length-prefixed string are skipped before
			// the image length.
			startIndex = startIndex + 532;
			GetString(buffer, ref startIndex);
			MemoryStream ms = new MemoryStream();
			int size = GetInt(buffer, ref startIndex);
			if (size < IMAGE_MINBYTES || size > IMAGE_MAXBYTES)
			{
				throw (new Exception("Invalid Image Size"));
			}

			ms = new MemoryStream(buffer, startIndex, size);
			// The cursor moves past the image data before decoding, so the caller continues at the
			// next tag.
			startIndex = startIndex + size;
			ms.Position = 0;
			return (new Bitmap(ms));
		}
		#endregion
	}
}

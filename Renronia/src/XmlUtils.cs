/*
 * Builds XML elements from typed values and reads typed values back from element text or
 * attributes, and runs XSLT transforms. The AddElement overloads turn a value into text (bools
 * through STrue and SFalse, numbers in invariant culture, dates through Toolkit) and pass it to
 * the overload that takes a document, a parent, a name and a string. The GetNodeText and
 * GetAttributeText overloads share one contract: they return true when the node or attribute is
 * present and its text parses; otherwise they set a fallback (false, zero, null, Guid.Empty or
 * DateTime.Now) and return false. The overloads that take a parent and a tag name select the child
 * by XPath, then delegate to the single-node overloads.
 */
using System;
using System.IO;
using System.Xml;
using System.Xml.XPath;
using System.Xml.Xsl;
using System.Globalization;

namespace Renronia
{
	/// <summary>
	/// Some useful methods for working with Xml.
	/// </summary>
	public class XmlUtils
	{
		/// <summary>
		/// These public static fields are written by the bool AddElement overload and matched by
		/// the bool readers, so reassigning them changes output and parsing together.
		/// </summary>
		public static string STrue = "true";
		public static string SFalse = "false";


		/// <summary>
		/// A null node yields an empty string, so a missing node looks the same as an empty one.
		/// </summary>
		public static string ToString(System.Xml.XmlNode node) {
			if (node != null) return node.InnerText;
			else return "";
		}

		/// <summary>
		/// Uses the parent's OwnerDocument so the new element belongs to the document the parent is
		/// in; AppendChild rejects nodes from another document.
		/// </summary>
		public static XmlElement AddElement(XmlElement parentElement, string elementName, string value)
		{
			if (parentElement == null) throw new ArgumentNullException("parentElement");
			return AddElement(parentElement.OwnerDocument, parentElement, elementName, value);
		}

		/// <summary>
		/// Date and time formatting is left to Toolkit.DateTimeToISOStr; unlike AddElementDate,
		/// DateTime.MinValue gets no special case here.
		/// </summary>
		public static XmlElement AddElement(XmlElement parentElement, string elementName, DateTime value)
		{
			if (parentElement == null) throw new ArgumentNullException("parentElement");

			return AddElement(parentElement, elementName, Toolkit.DateTimeToISOStr(value));
		}
		public static XmlElement AddElementDate(XmlElement parentElement, string elementName, DateTime value)
		{
			if (parentElement == null) throw new ArgumentNullException("parentElement");

			// DateTime.MinValue acts as a no-date marker and gives an element with empty text
			// instead of a formatted year-one date.
			if (value == DateTime.MinValue ) return AddElement(parentElement, elementName, "");
			return AddElement(parentElement, elementName, Toolkit.DateToISOStr(value));
		}
		public static XmlElement AddElementTime(XmlElement parentElement, string elementName, DateTime value)
		{
			if (parentElement == null) throw new ArgumentNullException("parentElement");
			return AddElement(parentElement, elementName, Toolkit.TimeToISOStr(value));
		}

		public static XmlElement AddElement(XmlElement parentElement, string elementName, bool value)
		{
			if (parentElement == null) throw new ArgumentNullException("parentElement");
			// Writes the current SFalse or STrue text, lowercase by default, which GetNodeText
			// reads back in any letter case.
			if (value == false)
			{
				return AddElement(parentElement, elementName, SFalse);
			}
			else
			{
				return AddElement(parentElement, elementName, STrue);
			}
		}

		public static XmlElement AddElement(XmlElement parentElement, string elementName, int value)
		{
			if (parentElement == null) throw new ArgumentNullException("parentElement");
			return AddElement(parentElement, elementName, value.ToString(System.Globalization.CultureInfo.InvariantCulture));
		}

		public static XmlElement AddElement(XmlElement parentElement, string elementName, long value)
		{
			// No null check is needed here for the same result: the string overload throws
			// ArgumentNullException for a null parent.
			return AddElement(parentElement, elementName, value.ToString(System.Globalization.CultureInfo.InvariantCulture));
		}

		public static XmlElement AddElement(XmlElement parentElement, string elementName, decimal value)
		{
			// Invariant culture keeps the text stable across machines: 1234.5m prints as 1234.5
			// even where the current culture uses a comma, and the invariant-culture node readers
			// parse it back.
			return AddElement(parentElement, elementName, value.ToString(System.Globalization.CultureInfo.InvariantCulture));
		}

		public static XmlElement AddElement(XmlElement parentElement, string elementName, float value)
		{
			return AddElement(parentElement, elementName, value.ToString(System.Globalization.CultureInfo.InvariantCulture));
		}

		public static XmlElement AddElement(XmlElement parentElement, string elementName, double value)
		{
			return AddElement(parentElement, elementName, value.ToString(System.Globalization.CultureInfo.InvariantCulture));
		}

		/// <summary>
		/// Appends to the document itself, so the element becomes the document element; XmlDocument
		/// allows only one, so a second call on the same document throws InvalidOperationException.
		/// </summary>
		public static XmlElement AddElement(XmlDocument document, string elementName)
		{
			if (document == null) throw new ArgumentNullException("document");
			XmlElement e = document.CreateElement(elementName);
			document.AppendChild(e);
			return e;
		}

		/// <summary>
		/// Creates an empty element with no text; a null parentElement raises
		/// NullReferenceException here rather than ArgumentNullException.
		/// </summary>
		public static XmlElement AddElement(System.Xml.XmlElement parentElement, string elementName)
		{
			XmlElement e = parentElement.OwnerDocument.CreateElement(elementName);
			parentElement.AppendChild(e);
			return e;
		}

		/// <summary>
		/// doc must be the document that owns parentElement, or AppendChild throws
		/// ArgumentException; InnerText stores value as escaped text, so markup in value never
		/// becomes child elements.
		/// </summary>
		public static XmlElement AddElement(System.Xml.XmlDocument doc, System.Xml.XmlElement parentElement, string elementName, string value)
		{
			XmlElement e = doc.CreateElement(elementName);
			parentElement.AppendChild(e);
			e.InnerText = value;
			return e;
		}

		#region GetNodeText Methods

		/// <summary>
		/// Accepts true or false in any letter case, then exactly 1 or 0; nothing is trimmed, so
		/// text such as ' true' or 'yes' sets false and returns false.
		/// </summary>
		public static bool GetNodeText(System.Xml.XmlNode node, out bool value)
		{
			if(node != null) {
				string str = node.InnerText;

				if(string.Equals(str, XmlUtils.STrue, StringComparison.InvariantCultureIgnoreCase) ) {
					value = true;
					return true;
				}
				if(string.Equals(str, XmlUtils.SFalse, StringComparison.InvariantCultureIgnoreCase)) {
					value = false;
					return true;
				}
				if(str.Equals("1")) {
					value = true;
					return true;
				}
				if(str.Equals("0")) {
					value = false;
					return true;
				}
				value = false;
				return false;
			} else {
				value = false;
				return false;
			}
		}
		public static bool GetNodeText(System.Xml.XmlNode node, out int value)
		{
			if(node != null) {
				// int.TryParse uses the current culture and allows surrounding whitespace and a
				// sign; an overflowing value such as 3000000000 fails and gives 0.
				if(int.TryParse(node.InnerText, out value) == false) {
					value = 0;
					return false;
				} else {
					return true;
				}
			} else {
				value = 0;
				return false;
			}
		}
		public static bool GetNodeText(System.Xml.XmlNode node, out long value)
		{
			if(node != null) {
				if(long.TryParse(node.InnerText, out value) == false) {
					value = 0;
					return false;
				} else {
					return true;
				}
			} else {
				value = 0;
				return false;
			}
		}
		public static bool GetNodeText(System.Xml.XmlNode node, out float value)
		{
			if(node != null) {
				// Parses in invariant culture with thousands separators and exponents allowed, so
				// '1,234.5' gives 1234.5 and '1e3' gives 1000 on any machine.
				if(float.TryParse(node.InnerText, NumberStyles.Float | NumberStyles.AllowThousands, CultureInfo.InvariantCulture, out value) == false) {
					value = 0;
					return false;
				} else {
					return true;
				}
			} else {
				value = 0;
				return false;
			}
		}
		public static bool GetNodeText(System.Xml.XmlNode node, out double value)
		{
			if(node != null) {
				if(double.TryParse(node.InnerText, NumberStyles.Float | NumberStyles.AllowThousands, CultureInfo.InvariantCulture, out value) == false) {
					value = 0;
					return false;
				} else {
					return true;
				}
			} else {
				value = 0;
				return false;
			}
		}
		public static bool GetNodeText(System.Xml.XmlNode node, out decimal value)
		{
			if(node != null) {
				// NumberStyles.Number allows a sign, a decimal point and thousands separators but
				// no exponent, so '1,000.25' gives 1000.25 while '1e3' fails.
				if(decimal.TryParse(node.InnerText, NumberStyles.Number, CultureInfo.InvariantCulture, out value) == false) {
					value = 0.0m;
					return false;
				} else {
					return true;
				}
			} else {
				value = 0.0m;
				return false;
			}
		}
		public static bool GetNodeText(System.Xml.XmlNode node, out DateTime value)
		{
			if(node != null) {
				// The fallback is the current time, not MinValue, so callers must check the return
				// value to tell a parsed date from a missing or malformed one; parsing follows the
				// current culture.
				if(DateTime.TryParse(node.InnerText, out value) == false) {
					value = DateTime.Now;
					return false;
				} else {
					return true;
				}
			} else {
				value = DateTime.Now;
				return false;
			}
		}
		public static bool GetNodeText(System.Xml.XmlNode node, out string value)
		{
			if(node != null) {
				// A present node always succeeds, even when its text is empty; only a null node
				// gives null.
				value = node.InnerText;
				return true;
			} else {
				value = null;
				return false;
			}
		}
		public static bool GetNodeText(System.Xml.XmlNode node, out System.Guid value)
		{
			if(node != null) {
				try {
					// The Guid constructor throws on malformed text, including an empty string;
					// the catch turns any exception into Guid.Empty and false.
					value = new System.Guid(node.InnerText);
					return true;
				} catch {
					value = Guid.Empty;
					return false;
				}
			} else {
				value = Guid.Empty;
				return false;
			}
		}

		//PARENT NODE INPUT

		public static bool GetNodeText(System.Xml.XmlNode parentNode, string tagName, out bool value)
		{
			// A null namespace manager serves unprefixed paths; a prefixed tagName needs the
			// overload that takes nsmgr.
			return GetNodeText(parentNode, tagName, null, out value);
		}

		public static bool GetNodeText(System.Xml.XmlNode parentNode, string tagName, System.Xml.XmlNamespaceManager nsmgr, out bool value)
		{
			if(parentNode != null) {
				// tagName is an XPath evaluated relative to parentNode, so 'a/b' or '@name' also
				// work; only the first match is used.
				System.Xml.XmlNode node = parentNode.SelectSingleNode(tagName, nsmgr);
				if(node != null) {
					// The returned flag does not tell a missing parent, a missing child or
					// unparsable text apart; all three give false and the fallback value.
					return GetNodeText(node, out value);
				} else {
					value = false;
					return false;
				}
			} else {
				value = false;
				return false;
			}
		}

		public static bool GetNodeText(System.Xml.XmlNode parentNode, string tagName, out int value)
		{
			return GetNodeText(parentNode, tagName, null, out value);
		}

		public static bool GetNodeText(System.Xml.XmlNode parentNode, string tagName, System.Xml.XmlNamespaceManager nsmgr, out int value)
		{
			if(parentNode != null) {
				System.Xml.XmlNode node = parentNode.SelectSingleNode(tagName, nsmgr);
				if(node != null) {
					return GetNodeText(node, out value);
				} else {
					value = 0;
					return false;
				}
			} else {
				value = 0;
				return false;
			}
		}

		public static bool GetNodeText(System.Xml.XmlNode parentNode, string tagName, out long value)
		{
			return GetNodeText(parentNode, tagName, null, out value);
		}

		public static bool GetNodeText(System.Xml.XmlNode parentNode, string tagName, System.Xml.XmlNamespaceManager nsmgr, out long value)
		{
			if(parentNode != null) {
				System.Xml.XmlNode node = parentNode.SelectSingleNode(tagName, nsmgr);
				if(node != null) {
					return GetNodeText(node, out value);
				} else {
					value = 0;
					return false;
				}
			} else {
				value = 0;
				return false;
			}
		}

		public static bool GetNodeText(System.Xml.XmlNode parentNode, string tagName, out float value)
		{
			return GetNodeText(parentNode, tagName, null, out value);
		}

		public static bool GetNodeText(System.Xml.XmlNode parentNode, string tagName, System.Xml.XmlNamespaceManager nsmgr, out float value)
		{
			if(parentNode != null) {
				System.Xml.XmlNode node = parentNode.SelectSingleNode(tagName, nsmgr);
				if(node != null) {
					return GetNodeText(node, out value);
				} else {
					value = 0;
					return false;
				}
			} else {
				value = 0;
				return false;
			}
		}

		public static bool GetNodeText(System.Xml.XmlNode parentNode, string tagName, out double value)
		{
			return GetNodeText(parentNode, tagName, null, out value);
		}

		public static bool GetNodeText(System.Xml.XmlNode parentNode, string tagName, System.Xml.XmlNamespaceManager nsmgr, out double value)
		{
			if(parentNode != null) {
				System.Xml.XmlNode node = parentNode.SelectSingleNode(tagName, nsmgr);
				if(node != null) {
					return GetNodeText(node, out value);
				} else {
					value = 0;
					return false;
				}
			} else {
				value = 0;
				return false;
			}
		}

		public static bool GetNodeText(System.Xml.XmlNode parentNode, string tagName, out decimal value)
		{
			return GetNodeText(parentNode, tagName, null, out value);
		}

		public static bool GetNodeText(System.Xml.XmlNode parentNode, string tagName, System.Xml.XmlNamespaceManager nsmgr, out decimal value)
		{
			if(parentNode != null) {
				System.Xml.XmlNode node = parentNode.SelectSingleNode(tagName, nsmgr);
				if(node != null) {
					return GetNodeText(node, out value);
				} else {
					value = 0.0m;
					return false;
				}
			} else {
				value = 0.0m;
				return false;
			}
		}
		public static bool GetNodeText(System.Xml.XmlNode parentNode, string tagName, out DateTime value)
		{
			return GetNodeText(parentNode, tagName, null, out value);
		}

		public static bool GetNodeText(System.Xml.XmlNode parentNode, string tagName, System.Xml.XmlNamespaceManager nsmgr, out DateTime value)
		{
			if(parentNode != null) {
				System.Xml.XmlNode node = parentNode.SelectSingleNode(tagName, nsmgr);
				if(node != null) {
					return GetNodeText(node, out value);
				} else {
					value = DateTime.Now;
					return false;
				}
			} else {
				value = DateTime.Now;
				return false;
			}
		}
		public static bool GetNodeText(System.Xml.XmlNode parentNode, string tagName, out string value)
		{
			return GetNodeText(parentNode, tagName, null, out value);
		}

		public static bool GetNodeText(System.Xml.XmlNode parentNode, string tagName, System.Xml.XmlNamespaceManager nsmgr, out string value)
		{
			if(parentNode != null) {
				System.Xml.XmlNode node = parentNode.SelectSingleNode(tagName, nsmgr);
				if(node != null) {
					return GetNodeText(node, out value);
				} else {
					// A missing child gives null, while a present but empty child gives an empty
					// string and true.
					value = null;
					return false;
				}
			} else {
				value = null;
				return false;
			}
		}
		public static bool GetNodeText(System.Xml.XmlNode parentNode, string tagName, out System.Guid value)
		{
			return GetNodeText(parentNode, tagName, null, out value);
		}

		public static bool GetNodeText(System.Xml.XmlNode parentNode, string tagName, System.Xml.XmlNamespaceManager nsmgr, out System.Guid value)
		{
			if(parentNode != null) {
				System.Xml.XmlNode node = parentNode.SelectSingleNode(tagName, nsmgr);
				if(node != null) {
					return GetNodeText(node, out value);
				} else {
					value = Guid.Empty;
					return false;
				}
			} else {
				value = Guid.Empty;
				return false;
			}
		}
		#endregion

		#region GetAttribute Methods

		public static string GetAttribute(System.Xml.XmlElement element, string attributeName)
		{
			// XmlElement.GetAttribute returns an empty string for a missing attribute, so an
			// absent attribute and an empty one look the same.
			if(element != null) return element.GetAttribute(attributeName);
			else return "";
		}
		public static bool GetAttribute(System.Xml.XmlElement element, string attributeName, out string value)
		{
			if(element != null) {
				// True is returned for any non-null element, even when the attribute is absent;
				// callers learn of absence only from the empty value.
				value = element.GetAttribute(attributeName);
				return true;
			} else {
				value = "";
				return false;
			}
		}

		public static bool GetAttributeText(System.Xml.XmlElement element, string attributeName, out bool value)
		{
			if(element != null) {
				string str;
				if(GetAttribute(element, attributeName, out str) == true) {
					// Comparison is exact and case-sensitive and has no 1 or 0 form, so 'True' or
					// '1' fails here even though GetNodeText accepts both.
					if(str.Equals(XmlUtils.STrue)) {
						value = true;
						return true;
					} else if(str.Equals(XmlUtils.SFalse)) {
						value = false;
						return true;
					} else {
						value = false;
						return false;
					}
				} else {
					value = false;
					return false;
				}
			} else {
				value = false;
				return false;
			}
		}
		public static bool GetAttributeText(System.Xml.XmlElement element, string attributeName, out int value)
		{
			if(element != null) {
				string str;
				if(GetAttribute(element, attributeName, out str) == false) {
					value = 0;
					return false;
				} else {
					// A missing attribute arrives as an empty string, which TryParse rejects, so
					// absent and malformed attributes both give 0 and false.
					if(int.TryParse(str, out value) == false) {
						value = 0;
						return false;
					} else {
						return true;
					}

				}
			} else {
				value = 0;
				return false;
			}
		}
		public static bool GetAttributeText(System.Xml.XmlElement element, string attributeName, out long value)
		{
			if(element != null) {
				string str;
				if(GetAttribute(element, attributeName, out str) == false) {
					value = 0;
					return false;
				} else {
					if(long.TryParse(str, out value) == false) {
						value = 0;
						return false;
					} else {
						return true;
					}

				}
			} else {
				value = 0;
				return false;
			}
		}
		public static bool GetAttributeText(System.Xml.XmlElement element, string attributeName, out float value)
		{
			if(element != null) {
				string str;
				if(GetAttribute(element, attributeName, out str) == false) {
					value = 0;
					return false;
				} else {
					// Unlike the node overloads, the float, double and decimal attribute readers
					// parse with the current culture, so '1.5' reads as 1.5 only where the period
					// is the decimal separator.
					if(float.TryParse(str, out value) == false) {
						value = 0;
						return false;
					} else {
						return true;
					}

				}
			} else {
				value = 0;
				return false;
			}
		}
		public static bool GetAttributeText(System.Xml.XmlElement element, string attributeName, out double value)
		{
			if(element != null) {
				string str;
				if(GetAttribute(element, attributeName, out str) == false) {
					value = 0;
					return false;
				} else {
					if(double.TryParse(str, out value) == false) {
						value = 0;
						return false;
					} else {
						return true;
					}

				}
			} else {
				value = 0;
				return false;
			}
		}
		public static bool GetAttributeText(System.Xml.XmlElement element, string attributeName, out decimal value)
		{
			if(element != null) {
				string str;
				if(GetAttribute(element, attributeName, out str) == false) {
					value = 0.0m;
					return false;
				} else {
					if(decimal.TryParse(str, out value) == false) {
						value = 0.0m;
						return false;
					} else {
						return true;
					}
				}
			} else {
				value = 0.0m;
				return false;
			}
		}
		public static bool GetAttributeText(System.Xml.XmlElement element, string attributeName, out DateTime value)
		{
			if(element != null) {
				string str;
				if(GetAttribute(element, attributeName, out str) == false) {
					value = DateTime.Now;
					return false;
				} else {
					// As in the node overload, failure gives DateTime.Now and parsing follows the
					// current culture.
					if(DateTime.TryParse(str, out value) == false) {
						value = DateTime.Now;
						return false;
					} else {
						return true;
					}

				}
			} else {
				value = DateTime.Now;
				return false;
			}
		}
		public static bool GetAttributeText(System.Xml.XmlElement element, string attributeName, out string value)
		{
			if(element != null) {
				string str;
				if(GetAttribute(element, attributeName, out str) == false) {
					value = null;
					return false;
				} else {
					// A missing attribute still succeeds here with an empty string; null comes
					// only from a null element.
					value = str;
					return true;
				}
			} else {
				value = null;
				return false;
			}
		}

		public static bool GetAttributeText(System.Xml.XmlElement element, string attributeName, out System.Guid value)
		{
			if(element != null) {
				string str;
				if(GetAttribute(element, attributeName, out str) == true) {
					try {
						// An absent attribute gives an empty string, so the Guid constructor
						// throws, and the catch returns Guid.Empty and false.
						value = new System.Guid(str);
						return true;
					} catch {
						value = Guid.Empty;
						return false;
					}
				} else {
					value = Guid.Empty;
					return false;
				}
			} else {
				value = Guid.Empty;
				return false;
			}
		}
		#endregion

		public static string Transform(System.Xml.XmlDocument doc, System.Xml.XmlDocument stylesheet)
		{
			XslCompiledTransform t = new XslCompiledTransform(); //XslTransform is now obsolete
			// The stylesheet is compiled again on every call; the default settings leave embedded
			// script and the document() function disabled.
			t.Load(stylesheet);
			
			StringWriter writer = new StringWriter();
			// The null argument list means no XSLT parameters; output goes to a StringWriter, so
			// any XML declaration the stylesheet emits names utf-16 as its encoding.
			t.Transform(doc, null, writer);
			return writer.ToString();
		}

	}
}

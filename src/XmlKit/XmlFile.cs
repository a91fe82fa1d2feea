using System.IO;
using System.Text;
using System.Xml;

using TELTATRO.CoreKit;

namespace TELTATRO.XmlKit
{
	#region XmlDocumentWrapper

	/// <summary>
	/// Loads documents from Urls without fetching their DTDs
	/// </summary>
	public static class XmlDocumentWrapper
	{
		/// <summary>
		/// Loads the document and keeps its DOCTYPE node; the DTD is not fetched
		/// </summary>
		public static void Load(XmlDocument doc, IUrl url)
		{
			Load(doc, url, DtdProcessing.Parse);
		}

		/// <summary>
		/// Loads the document and leaves its DOCTYPE out
		/// </summary>
		public static void LoadWithoutDocType(XmlDocument doc, IUrl url)
		{
			Load(doc, url, DtdProcessing.Ignore);
		}

		/// <summary>
		/// Loads the DITA document and leaves its DOCTYPE out
		/// </summary>
		public static void LoadWithoutDocTypeDita(this XmlDocument doc, IUrl url)
		{
			LoadWithoutDocType(doc, url);
		}

		private static void Load(XmlDocument doc, IUrl url, DtdProcessing dtd)
		{
			XmlReaderSettings settings = new XmlReaderSettings();
			settings.DtdProcessing = dtd;
			settings.XmlResolver = null;
			using (XmlReader reader = XmlReader.Create(url.ToFileSystemPath(), settings))
			{
				doc.XmlResolver = null;
				doc.Load(reader);
			}
		}
	}

	#endregion XmlDocumentWrapper

	#region XmlFile

	/// <summary>
	/// An XML document with the Url that it is loaded from and saved to
	/// </summary>
	public class XmlFile
	{
		private XmlDocument mXmlDocument = new XmlDocument();
		private IUrl mSourceUrl = null;

		#region Properties

		/// <summary> The document </summary>
		public XmlDocument XmlDocument
		{
			get { return mXmlDocument; }
		}

		/// <summary> The document element </summary>
		public XmlNode Root
		{
			get { return mXmlDocument.DocumentElement; }
		}

		/// <summary> Where the file is loaded from and saved to </summary>
		public IUrl SourceUrl
		{
			get { return mSourceUrl; }
			set { mSourceUrl = value; }
		}

		/// <summary>
		/// The DOCTYPE written on save when the document has none: "root\tpublic id\tsystem id",
		/// or null for none
		/// </summary>
		public virtual string DocType
		{
			get { return null; }
		}

		#endregion Properties

		#region Construction

		/// <summary>
		/// An empty document
		/// </summary>
		public XmlFile()
		{
		}

		/// <summary>
		/// A document parsed from the markup
		/// </summary>
		public XmlFile(string xml)
		{
			mXmlDocument.LoadXml(xml);
		}

		#endregion Construction

		#region File Operations

		/// <summary>
		/// Drops the document for a new one
		/// </summary>
		public virtual void Clear()
		{
			mXmlDocument = new XmlDocument();
		}

		/// <summary>
		/// Loads the file, keeping its DOCTYPE
		/// </summary>
		public void Load(IUrl url)
		{
			Clear();
			XmlDocumentWrapper.Load(mXmlDocument, url);
			mSourceUrl = url;
		}

		/// <summary>
		/// Saves the file to its SourceUrl
		/// </summary>
		public void Save()
		{
			Save(mSourceUrl);
		}

		/// <summary>
		/// Saves the file to the Url, creating its folder, with DocType when the document has no
		/// DOCTYPE of its own
		/// </summary>
		public void Save(IUrl url)
		{
			Directory.CreateDirectory(url.ToFolder().ToFileSystemPath());
			XmlWriterSettings settings = new XmlWriterSettings();
			settings.Indent = true;
			settings.Encoding = new UTF8Encoding(false);
			using (XmlWriter writer = XmlWriter.Create(url.ToFileSystemPath(), settings))
			{
				writer.WriteStartDocument();
				foreach (XmlNode node in mXmlDocument.ChildNodes)
				{
					XmlDocumentType own = node as XmlDocumentType;
					if (own != null)
					{
						writer.WriteDocType(own.Name, own.PublicId, own.SystemId, string.IsNullOrEmpty(own.InternalSubset) ? null : own.InternalSubset);
						continue;
					}
					if (node == Root && mXmlDocument.DocumentType == null && DocType != null)
					{
						string[] parts = DocType.Split('\t');
						writer.WriteDocType(parts[0], parts[1], parts[2], null);
					}
					if (node.NodeType != XmlNodeType.XmlDeclaration) node.WriteTo(writer);
				}
			}
		}

		#endregion File Operations
	}

	#endregion XmlFile

	#region XmlIndexKeywordWrapper

	/// <summary>
	/// The kind of reference in an index term
	/// </summary>
	public enum IndexKeywordReference
	{
		See,
		SeeAlso
	}

	/// <summary>
	/// Reads the terms of an index keyword: ';' between terms, ':' between levels
	/// </summary>
	public class XmlIndexKeywordWrapper
	{
		private StringList mTerms;

		/// <summary>
		/// Reads the keyword's term attribute
		/// </summary>
		public XmlIndexKeywordWrapper(XmlNode keyword)
		{
			mTerms = new StringList(keyword.GetAttributeString("term") ?? "", ';', false);
		}

		/// <summary> The keyword's terms </summary>
		public StringList Terms
		{
			get { return mTerms; }
		}

		/// <summary>
		/// The levels of the term
		/// </summary>
		public StringList GetLevels(string term)
		{
			return new StringList(term, ':', false);
		}

		/// <summary>
		/// Splits a level into its text and reference: "Color{see Colour}" gives "Color", "Colour"
		/// and See; "{seealso ...}" gives SeeAlso
		/// </summary>
		public static string Parse(string level, out string reference, out IndexKeywordReference kind)
		{
			int open = level.IndexOf('{');
			int close = level.LastIndexOf('}');
			string marker = level.Substring(open + 1, (close > open ? close : level.Length) - open - 1).Trim();
			kind = marker.StartsWith("seealso", System.StringComparison.OrdinalIgnoreCase) ? IndexKeywordReference.SeeAlso : IndexKeywordReference.See;
			reference = marker.Substring(kind == IndexKeywordReference.SeeAlso ? 7 : 3).Trim();
			return level.Substring(0, open).Trim();
		}
	}

	#endregion XmlIndexKeywordWrapper
}

/*
 * Converts XHTML topics, including custom prefixed elements such as MadCap:variable, into DITA
 * topic documents, one source file per call to ConvertTopic or ConvertSnippetTextFile.
 * ConvertTopic picks the DITA file class, sets the topic id and language, then ConvertContent
 * walks the XHTML body recursively. It hands special elements to dedicated converters, maps other
 * elements through the stylesheet, then copies attributes and conditions and post-processes tables
 * and lists. The source-to-output URL map and the topic id map build up across files, so links to
 * files converted later stay absolute and set UnresolvedLinks. Glossary, popup and variable files
 * are created lazily under the Resources folder and are written only when the caller calls their
 * Save methods.
 */
using TELTATRO.CoreKit;
using TELTATRO.CssKit;
using TELTATRO.XmlKit;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml;

namespace TELTATRO.DitaKit
{
	public class DitaTopicExporter : Controller
	{
		/// <summary>
		/// Created on the first AddGlossEntry call and null until then.
		/// </summary>
		private CompositeDitaXmlFile mGlossaryDoc = null;
		/// <summary>
		/// Topic id of the popup file, assigned by GetTextPopupFile and used as the fragment in
		/// every popup xref.
		/// </summary>
		private string mTextPopupRootId = null;
		/// <summary>
		/// Root element of the DITA document being built. Each ConvertTopic or
		/// ConvertSnippetTextFile call replaces it, and ConvertRelatedTopics appends to it
		/// directly.
		/// </summary>
		private XmlNode mDitaRoot = null;
		private CssComputedStylesheet mStylesheet = null;
		private DitaXmlFile mTargetDocument = null;
		private IVariableSource mVariableSource = null;
		/// <summary>
		/// Deep clone of the current source document element. SetTopicId and SetTopicLanguage read
		/// its attributes.
		/// </summary>
		private XmlNode mXhtmlRoot = null;
		/// <summary>
		/// Must be set before any index keyword is converted, because AppendIndexLinks searches it
		/// for IndexLink elements with no null check.
		/// </summary>
		private XmlNode mIndexLinkRootNode = null;
		private int mGlossaryFileId = 1;
		private int mGlossaryEntryId = 1;
		private int mTextPopupId = 1;
        /// <summary>
        /// Maps source URLs (with a fragment for bookmarks) to output URLs. Only files and anchors
        /// already registered can be rewritten by CopyLinkAttribute; every other link keeps its
        /// absolute source URL.
        /// </summary>
        private Dictionary<IUrl, IUrl> mSourceUrl2OutputUrlMap = new Dictionary<IUrl, IUrl>();
		/// <summary>
		/// Source URL to DITA topic id, written by SetTopicId and read by ToRelativeDitaPath using
		/// the URL's path without its fragment.
		/// </summary>
		private Dictionary<IUrl, string> mTopicIdMap = new Dictionary<IUrl, string>();
		/// <summary>
		/// Used as a set of "content + file path" keys, so each incompatible-content warning is
		/// logged at most once per source file.
		/// </summary>
		private Dictionary<string, string> mLogWarningCache = new Dictionary<string, string>();
		private string mLanguage = null;
		/// <summary>
		/// Reset at the start of each conversion and set by CopyLinkAttribute when a link cannot be
		/// mapped.
		/// </summary>
		private bool mUnresolvedLinks = false;
        private IUrl mSourceUrl = null;
        private IUrl mTargetUrl = null;
        private IUrl mBaseFolder = null;
        private IUrl mTargetFolder = null;
        private IUrl mTargetResourceFolder = null;
        private DitaXmlFile mVariableDoc = null;
        private DitaXmlFile mTextPopupDoc = null;
		private string mCurrentFileTitle = null;
        private ILogController mLogger = null;
        /// <summary>
        /// Absolute URLs of snippet block files referenced so far, each stored once, so the caller
        /// can convert those files too.
        /// </summary>
        private UrlList mSnippetBlockRefs = new UrlList();
        private UrlList mSnippetTextRefs = new UrlList();
        private int mVariableId = 1;
        /// <summary>
        /// Full variable name to the id of its ph element in the variables file, so each distinct
        /// variable is written there only once.
        /// </summary>
        private Dictionary<string, string> mDitaVariableCache = new Dictionary<string, string>();
        private string mVariableRootId = null;


		/// <summary>
		/// An index term is attached to the nearest enclosing DITA element whose name appears in
		/// this list.
		/// </summary>
		private static StringList smIndexParentTags = new StringList(
			"p, note, lq, sli, li, itemgroup, dd, pre, lines, ph, stentry, indexterm, index-base, entry, keywords, abstract, " +
			"section, example, prereq, context, cmd, info, tutorialinfo, stepxmp, choice, choptionhd, chdeschd, choption, " +
			"chdesc, stepresult, result, postreq, refsyn, proptypehd, propvaluehd, propdeschd, proptype, propvalue, glossdef, " +
			"screen, codeblock, pd, index-see, index-see-also", ',', false);

		/// <summary>
		/// Links whose target has one of these extensions are dropped, and a warning is logged.
		/// </summary>
		private static StringList smUnsupportedExtensions = new StringList(
			"ecsnd", "mcmv", "mcmovie", "mcmoviesys", "miprj", "mimov");

		/// <summary>
		/// A CSS class equal to one of these names is used directly as the DITA element name by
		/// LookupDitaType.
		/// </summary>
		private static StringList smDitaTags = new StringList(
			"titlealts", "section", "abstract", "example", "properties", "prophead", "property", "proptypehd", "propvaluehd",
			"propdeschd", "prereq", "context", "steps", "steps-unordered", "step", "info", "substeps",
			"stepxmp", "choicetable", "chhead", "choptionhd", "chdeschd", "chrow", "choption", "chdesc", "choices", "choice", "stepresult",
			"tutorialinfo", "result", "postreq", "note", "sl", "dl", "dlhead", "dlentry", "dd", "fig", "lq", "prolog", "itemgroup", "parml", "plentry", "pd",
			"syntaxdiagram", "groupseq", "groupchoice", "groupcomp", "fragment", "synblk", "msgblock", "screen", "lines", "tgroup", "data-about",
			"draft-comment", "navtitle", "searchtitle", "shortdesc", "proptype", "propvalue", "propdesc", "cmd", "ph", "sli", "dthd", "ddhd", "dt", "figgroup",
			"desc", "cite", "q", "tm", "no-topic-nesting", "required-cleanup", "state", "term", "boolean", "b", "u", "i", "tt", "sup", "sub", "apiname", "option",
			"parmname", "pt", "synph", "fragref", "synnote", "synnoteref", "kwd", "var", "oper", "delim", "sep", "repsep", "msgph", "msgnum", "cmdname", "varname",
			"filepath", "userinput", "systemoutput", "uicontrol", "wintitle", "shortcut", "data", "fn", "menucascade");

		/// <summary>
		/// Subsystem label put on this exporter's own warnings.
		/// </summary>
		private static string smSubsystemString = S.Get(3, "DITA Exporter");

		public DitaTopicExporter(ExecContext context) : base(context)
		{
		}

		#region Post processing

		/// <summary>
		/// Runs from PostProcessNode after all table content has been converted. The order matters:
		/// the title must be moved first so InjectTgroupNode can count it at index 0. The tgroup
		/// must then hold the rows before FixTableBody runs, and ProcessColSpans needs the colspecs
		/// inside the tgroup to name columns.
		/// </summary>
		protected void PostProcessTableNode(XmlNode htmlRoot, XmlNode ditaRoot)
		{
			if (htmlRoot.Name != "table") return;

			// Only a warning: the nested table is still converted as usual.
			if (htmlRoot.ParentNode.Name == "td")
			{
				LogEntry e = new LogEntry();
				e.ErrorID = 90007;
				e.Message = S.Get(1, "Nested table found. Nested tables are not allowed in DITA files. Invalid markup will result in the converted file.");
				e.File = SourceUrl.ToFileSystemPath();
				e.Subsystem = smSubsystemString;
				LogWarning(e);
			}

			MoveTableTitle(htmlRoot, ditaRoot);
			InjectTgroupNode(htmlRoot, ditaRoot);
			FixTableBody(htmlRoot, ditaRoot);
			ProcessColSpans(htmlRoot, ditaRoot);
		}

		/// <summary>
		/// The caption is converted in document order and can land after other children, so it is
		/// moved to be the first child.
		/// </summary>
		protected void MoveTableTitle(XmlNode htmlRoot, XmlNode ditaRoot)
		{
			XmlNode titleNode = ditaRoot.LookupChild("title");
			if (titleNode != null && titleNode.GetChildIndex() != 0)
			{
				ditaRoot.RemoveChild(titleNode);
				ditaRoot.InsertChildAt(0, titleNode);
			}
		}

		/// <summary>
		/// Guarantees a tbody. With a thead, the rows directly after it move into a new tbody
		/// appended to the thead's parent. Without one, the tbody is inserted where the first row
		/// was, and every row descendant moves into it.
		/// </summary>
		protected void FixTableBody(XmlNode htmlRoot, XmlNode ditaRoot)
		{
			XmlNode tbody = ditaRoot.LookupDecendant("tbody");

			if (tbody == null)
			{
				tbody = ditaRoot.OwnerDocument.CreateElement("tbody");

				XmlNode thead = ditaRoot.LookupDecendant("thead");
				if (thead != null)
				{
					// Stops at the first sibling that is not a row, so only the consecutive rows
					// after the thead are moved.
					while (thead.NextSibling != null && thead.NextSibling.Name == "row")
					{
						XmlNode temp = thead.NextSibling;
						temp.ParentNode.RemoveChild(temp);
						tbody.AppendChild(temp);
					}
					thead.ParentNode.AppendChild(tbody);
				}
				else
				{
					XmlNode temp = ditaRoot.LookupDecendant("row");
					if (temp != null)
					{
						// Inserting at the first row's own index keeps the tbody in that row's
						// place.
						temp.ParentNode.InsertChildAt(temp.GetChildIndex(), tbody);
					}
					foreach (XmlNode row in ditaRoot.LookupDecendants("row"))
					{
						row.ParentNode.RemoveChild(row);
						tbody.AppendChild(row);
					}
				}
			}

			// Also covers an existing tbody that has loose rows after it, pulling each following
			// row sibling inside.
			while (tbody.NextSibling != null && tbody.NextSibling.Name == "row")
			{
				XmlNode temp = tbody.NextSibling.ParentNode.RemoveChild(tbody.NextSibling);
				tbody.AppendChild(temp);
			}
		}

		/// <summary>
		/// Wraps every child that follows the title and desc in a new tgroup, then sets its cols
		/// attribute. The title and desc are assumed to be the leading children, which
		/// MoveTableTitle ensures for the title.
		/// </summary>
		protected void InjectTgroupNode(XmlNode htmlRoot, XmlNode ditaRoot)
		{
			XmlNode tgroup = ditaRoot.OwnerDocument.CreateElement("tgroup");

			int insertPoint = 0;

			if (ditaRoot.LookupChild("title") != null) insertPoint++;
			if (ditaRoot.LookupChild("desc") != null) insertPoint++;

			ditaRoot.InsertChildAt(insertPoint, tgroup);

			// Each pass moves tgroup's next sibling into it, until tgroup is the last child of the
			// table.
			while (tgroup.NextSibling != null)
			{
				XmlNode toMove = ditaRoot.RemoveChild(tgroup.NextSibling);
				tgroup.AppendChild(toMove);
			}

			// The column count comes from the first XHTML row, with colspans summed. For example,
			// td, td colspan=3 gives 4 columns. Header cells (th) count like td cells.
			XmlNode firstRow = htmlRoot.LookupDecendant("tr");

			if (firstRow != null)
			{
				XmlNodeList tds = firstRow.LookupChildren("td");
				XmlNodeList ths = firstRow.LookupChildren("th");

				int columns = 0;

				foreach (XmlNode child in tds.Cast<XmlNode>().Concat(ths.Cast<XmlNode>()))
				{
					// The -1 default means the cell has no colspan and counts as one column.
					int colspan = child.GetAttributeInt("colspan", -1);
					if (colspan == -1)
					{
						columns++;
					}
					else
					{
						columns += colspan;
					}
				}

				// Adds colspec elements at the front when the tgroup holds fewer than the counted
				// columns, so GetColumnNames can later name each column.
				XmlNodeList colspecs = tgroup.LookupChildren("colspec");
				for (int i = 1; i <= columns - colspecs.Count; i++)
				{
					XmlNode colspec = tgroup.OwnerDocument.CreateElement("colspec");
					tgroup.InsertChildAt(0, colspec);
				}

				// The colspec count can raise cols. For example, three first-row cells with five
				// existing colspecs gives cols=5.
				if (columns < colspecs.Count)
				{
					columns = colspecs.Count;
				}

				tgroup.SetAttribute("cols", columns);
			}
		}

		#endregion

		#region Conversion Methods

		/// <summary>
		/// Called from CopyAttributes for table, thead, tfoot, col, tr, td and th elements. For
		/// example, rowspan="3" gives morerows="2", and rowspan="1" gives morerows="0".
		/// </summary>
		protected void CopyTableAttributes(XmlNode htmlnode, XmlNode ditanode)
		{
			//  <table rowspan="x">
			//  becomes
			//  <table morerows="x - 1">
			int rowspan = htmlnode.GetAttributeInt("rowspan", -1);
			if (rowspan != -1)
			{
				ditanode.SetAttribute("morerows", rowspan - 1);
			}

			// The colspan is copied as-is here; ProcessColSpans later replaces it with namest and
			// nameend.
			CopyAttribute(htmlnode, ditanode, "colspan");

			CssRulesetItem rs = CssRulesetItem.SafeCreate(htmlnode);

			// For col elements, the title becomes colname and the CSS width becomes colwidth.
			if (htmlnode.Name == "col")
			{
				CopyAttribute(htmlnode, "title", ditanode, "colname");
				string width = rs.LookupString("width", false);
				if (!string.IsNullOrEmpty(width))
				{
					ditanode.SetAttribute("colwidth", width);
				}
			}

			// CSS text-align and vertical-align values are copied unchanged into the DITA align
			// and valign attributes.
			string style = rs.LookupString("text-align", false);
			if (!string.IsNullOrEmpty(style))
			{
				ditanode.SetAttribute("align", style);
			}

			style = rs.LookupString("vertical-align", false);
			if (!string.IsNullOrEmpty(style))
			{
				ditanode.SetAttribute("valign", style);
			}
		}

		/// <summary>
		/// Returns every colspec name in document order and writes generated names back, so namest
		/// and nameend always refer to existing colnames. The counter advances only for unnamed
		/// colspecs: a named "a" followed by two unnamed ones yields "a", "col1", "col2".
		/// </summary>
		protected StringList GetColumnNames(XmlNode table)
		{
			StringList names = new StringList();

			int i = 1;

			foreach (XmlNode colspec in table.LookupDecendants("colspec"))
			{
				string name = colspec.GetAttributeString("colname");
				if (string.IsNullOrEmpty(name))
				{
					name = string.Format("col{0}", i++);
					colspec.SetAttribute("colname", name);
				}
				names.Add(name);
			}
			return names;
		}

		/// <summary>
		/// Replaces each entry's colspan with a column range. The start column is the entry's
		/// position among its siblings. For example, an entry at index 1 with colspan 2 over
		/// col1..col3 gets namest="col2" and nameend="col3".
		/// </summary>
		protected void ProcessColSpans(XmlNode htmlnode, XmlNode ditanode)
		{
			XmlNodeList l = XmlNodeWrapper.LookupDescendantsWithAttribute(ditanode, "entry", "colspan", null);
			if (l.Count == 0) return;

			StringList cols = this.GetColumnNames(ditanode);

			foreach (XmlNode entry in l)
			{
				int colspan = entry.GetAttributeInt("colspan", -1);
				if (colspan == -1) continue;

				int index = entry.GetChildIndex();
				// Entries positioned past the last known column are left unchanged.
				if (index > cols.Count - 1) continue;

				string colname = cols[index];
				string lastColName = cols[index + colspan - 1];

				entry.SetAttribute("colspan", null);
				entry.SetAttribute("namest", colname);
				entry.SetAttribute("nameend", lastColName);
			}
		}

		/// <summary>
		/// Creates the mapped caption element and fills it with the caption's plain text only, so
		/// inline markup is lost.
		/// </summary>
		protected void ProcessTableCaption(XmlNode htmlnode, XmlNode ditanode)
		{
			XmlNode temp = MapToDitaNode(htmlnode, ditanode);
			temp.InnerText = htmlnode.InnerText;
		}

		/// <summary>
		/// An image without usemap is converted directly. With a usemap, it is wrapped in an
		/// imagemap whose id is the map name. The map's area elements become DITA area elements;
		/// the map itself is skipped by ConvertContent because its data is consumed here.
		/// </summary>
		protected void ConvertImages(XmlNode htmlnode, XmlNode ditanode)
		{
			string usemap = htmlnode.GetAttributeString("usemap");
			if (string.IsNullOrEmpty(usemap))
			{
				ConvertImageHelper(htmlnode, ditanode);
				return;
			}

			// Drops the first character of the usemap value, the leading "#" of the map reference.
			usemap = usemap.Substring(1);
			//  imagemap found, search for the html <map> element
			XmlNode root = htmlnode.ParentNode;
			while (root.Name != "html") root = root.ParentNode;
			XmlNode imgmap = root.LookupDescendantWithAttribute("map", "name", usemap);

			//  If the image map wasn't found, just treat this as a normal image
			if (imgmap == null)
			{
				ConvertImageHelper(htmlnode, ditanode);
				return;
			}

			XmlNode dita_imagemap = ditanode.AddChild("imagemap");
			dita_imagemap.SetAttribute("id", usemap);
			ConvertImageHelper(htmlnode, dita_imagemap);

			foreach (XmlNode area in imgmap.LookupChildren("area"))
			{
				this.ConvertAreaNode(area, dita_imagemap);
			}
		}

		/// <summary>
		/// The image element comes from the stylesheet or class mapping. Its alt text is taken from
		/// alt, or from title when alt is missing or empty; with neither, no alt child is added.
		/// </summary>
		protected void ConvertImageHelper(XmlNode htmlnode, XmlNode ditanode)
		{
			//  try to find a dita node to map to and give that dita node this node's attributes
			XmlNode searchNode = MapToDitaNode(htmlnode, ditanode);
			ditanode.AppendChild(searchNode);

			string alt = htmlnode.GetAttributeString("alt");
			if (string.IsNullOrEmpty(alt))
			{
				alt = htmlnode.GetAttributeString("title");
			}
			if (!string.IsNullOrEmpty(alt))
			{
				XmlNode altNode = searchNode.AddChild("alt");
				altNode.InnerText = alt;
			}

			CopyAttributes(htmlnode, searchNode);
			CopyConditions(htmlnode, searchNode);
		}

		/// <summary>
		/// Shape names are shortened for DITA: rectangle becomes rect and polygon becomes poly,
		/// while any other value such as circle passes through. The href is copied verbatim and is
		/// not resolved through the URL map.
		/// </summary>
		protected void ConvertAreaNode(XmlNode htmlarea, XmlNode imgMap)
		{
			XmlNode dita_area = imgMap.AddChild("area");

			//  Shape element
			string shape = htmlarea.GetAttributeString("shape");
			XmlNode dita_shape = dita_area.AddChild("shape");
			string dita_shape_val = shape;
			if (shape == "rectangle")
			{
				dita_shape_val = "rect";
			}
			else if (shape == "polygon")
			{
				dita_shape_val = "poly";
			}
			dita_shape.InnerText = dita_shape_val;

			//  coords element
			XmlNode dita_coords = dita_area.AddChild("coords");
			dita_coords.InnerText = htmlarea.GetAttributeString("coords");

			//  Xref element
			XmlNode dita_xref = dita_area.AddChild("xref");
			dita_xref.SetAttribute("href", htmlarea.GetAttributeString("href"));

			dita_xref.InnerText = htmlarea.GetAttributeString("title");
		}

		/// <summary>
		/// Only the footnote's plain text is kept inside the fn element.
		/// </summary>
		protected void ConvertFootnotes(XmlNode htmlnode, XmlNode ditanode)
		{
			ditanode.AddChild("fn").InnerText = htmlnode.InnerText;
		}

		/// <summary>
		/// The first call creates a glossary file named from mGlossaryFileId (mcglo1), and later
		/// calls append to it. Entry ids are sequential integers starting at 1.
		/// </summary>
		public void AddGlossEntry(string term, string definition)
		{
			if (mGlossaryDoc == null)
			{
				InitGlossaryFile(string.Format("mcglo{0}", mGlossaryFileId++));
			}

			XmlNode entry = mGlossaryDoc.Root.AddChild("glossentry");
			entry.SetAttribute("id", mGlossaryEntryId++);

			XmlNode xdterm = entry.AddChild("glossterm");
			xdterm.InnerText = term;

			XmlNode d = entry.AddChild("glossdef");
			d.InnerText = definition;
		}

		/// <summary>
		/// Places filename.dita in the Resources folder, using the same name for the root id and
		/// for the title, which is inserted as the first child.
		/// </summary>
		public void InitGlossaryFile(string filename)
		{
			mGlossaryDoc = new CompositeDitaXmlFile();
			string s = filename + ".dita";
            mGlossaryDoc.SourceUrl = new Url(TargetResourceFolder, s);
			mGlossaryDoc.Root.SetAttribute("id", filename);
			XmlNode title = mGlossaryDoc.XmlDocument.CreateElement("title");
			mGlossaryDoc.Root.InsertChildAt(0, title);
			title.InnerText = filename;
		}

		public void SaveGlossaryFile()
		{
			if (mGlossaryDoc != null)
			{
				mGlossaryDoc.Save();
			}
		}

		/// <summary>
		/// Reloads an already saved DITA topic from disk, writes the id into prolog/resourceid, and
		/// saves it back. The first load only reads the root element name, which selects the
		/// matching file class (topic, concept, task or reference) for the second load.
		/// </summary>
		public void AddTopicId(string id, IUrl ditaTopic)
		{
			XmlDocument doc = new XmlDocument();

			XmlDocumentWrapper.Load(doc, ditaTopic);

			DitaXmlFile dd = null;

			if (doc.DocumentElement.Name == "topic") dd = new TopicDitaXmlFile();
			else if (doc.DocumentElement.Name == "concept") dd = new ConceptDitaXmlFile();
			else if (doc.DocumentElement.Name == "task") dd = new TaskDitaXmlFile();
			else if (doc.DocumentElement.Name == "reference") dd = new ReferenceDitaXmlFile();

			dd.Load(ditaTopic);

			XmlNode body = dd.Root.LookupDecendant(dd.BodyTag);

			XmlNode prolog = dd.Root.LookupDecendant("prolog");

			// A missing prolog is inserted directly before the body element.
			if (prolog == null)
			{
				prolog = body.OwnerDocument.CreateElement("prolog");
				body.ParentNode.InsertChildAt(body.GetChildIndex(), prolog);
			}

            XmlNode resourceid = prolog.AcquireChild("resourceid");

			resourceid.SetAttribute("id", id);

			dd.Save();
		}

		/// <summary>
		/// Each keyword term is attached to the nearest DITA ancestor listed in smIndexParentTags
		/// (starting with ditanode itself), or to ditanode when none matches. A term's levels nest:
		/// levels "Printing" and "Duplex" give an indexterm Printing that contains an indexterm
		/// Duplex.
		/// </summary>
		protected void ConvertIndexKeyword(XmlNode htmlnode, XmlNode ditanode)
		{
            XmlIndexKeywordWrapper kw = new XmlIndexKeywordWrapper(htmlnode);

			if (kw.Terms.Count <= 0) return;

			//  Do a lookup to find appropriate node
			XmlNode target = ditanode;
			while (!smIndexParentTags.Contains(target.Name))
			{
				target = target.ParentNode;
				if (target == null) break;
			}

			if (target == null)
			{
				target = ditanode;
			}

			foreach (string term in kw.Terms)
			{
				XmlNode targetNode = target;
				foreach (string level in kw.GetLevels(term))
				{
					// Levels with a "{" marker carry a see or see-also reference and are built by
					// ConvertIndexMarkers; the returned indexterm becomes the parent for the next
					// level.
					if (level.Contains("{"))
					{
						//  If the term includes an index marker, it can be treated lazily
						targetNode = ConvertIndexMarkers(level, targetNode);
					}
					else
					{
						XmlNode indexterm = targetNode.AddChild("indexterm");
						indexterm.InnerText = level;
						targetNode = indexterm;

						this.AppendIndexLinks(indexterm, level);
					}
				}
			}
		}

		/// <summary>
		/// Splits the marker text into the term and its reference. SeeAlso produces index-see-also,
		/// and every other reference kind produces index-see.
		/// </summary>
		protected XmlNode ConvertIndexMarkers(string term, XmlNode parent)
		{
			//  Parse the term and determine where it belongs in the tree structure
			IndexKeywordReference please_see;
			string term_reference;
			string term_text = XmlIndexKeywordWrapper.Parse(term, out term_reference, out please_see);

			XmlNode indexterm = parent.AddChild("indexterm");
			indexterm.InnerText = term_text;

			XmlNode it_ref = null;
			if (please_see == IndexKeywordReference.SeeAlso)
			{
				it_ref = indexterm.AddChild("index-see-also");
			}
			else
			{
				it_ref = indexterm.AddChild("index-see");
			}
			it_ref.InnerText = term_reference;

			return indexterm;
		}

		/// <summary>
		/// Adds cross-references from the IndexLink table. Links whose Term is this term and whose
		/// LinkType is not "see" add an index-see-also child. Links whose LinkedTerm is this term
		/// and whose LinkType is not "seealso" add a sibling indexterm. For example,
		/// Term="Printer", LinkedTerm="Printing", LinkType="see" yields, beside Printing, an
		/// indexterm Printer with index-see Printing.
		/// </summary>
		protected void AppendIndexLinks(XmlNode indexterm, string term)
		{
			foreach (XmlNode indexLink in mIndexLinkRootNode.LookupDescendantsWithAttribute("IndexLink", "Term", term))
			{
				string type = "index-see-also";
				string linkType = indexLink.GetAttributeString("LinkType");
				if (linkType != "see")
				{
					XmlNode itRef = indexterm.OwnerDocument.CreateElement(type);
					indexterm.AppendChild(itRef);
					itRef.InnerText = indexLink.GetAttributeString("LinkedTerm");
				}
			}

			foreach (XmlNode indexLink in mIndexLinkRootNode.LookupDescendantsWithAttribute("IndexLink", "LinkedTerm", term))
			{
				string type = "index-see";
				string linkType = indexLink.GetAttributeString("LinkType");
				if (linkType != "seealso")
				{
					XmlNode itRef = indexterm.OwnerDocument.CreateElement("indexterm");
					indexterm.ParentNode.AppendChild(itRef);
					itRef.InnerText = indexLink.GetAttributeString("Term");
					itRef.AddChild(type).InnerText = term;
				}
			}
		}

		/// <summary>
		/// Logs a warning, then appends related-links to the topic root rather than at the
		/// control's position. The type comes from the control's mc-type CSS property, and each
		/// link can override it with its own mc-type.
		/// </summary>
		protected void ConvertRelatedTopics(XmlNode htmlnode, XmlNode ditanode)
		{
            IUrl sourceUrl = SourceUrl;

			LogEntry l = new LogEntry();
			l.ErrorID = 90012;
			l.File = sourceUrl.ToFileSystemPath();
			l.Message = string.Format(S.Get(2, "Related Topics Control found in file: \"{0}\". It will be converted as related-links."),
				sourceUrl.ToRelative(mBaseFolder).PlainPath);
			LogWarning(l);

			XmlNode ditaRelatedTopics = mDitaRoot.AddChild("related-links");
			XmlNode ditaLinks = ditaRelatedTopics.AddChild("linklist");

			string type = CssRulesetItem.SafeCreate(htmlnode).LookupString("mc-type", false);
			if (!string.IsNullOrEmpty(type))
			{
				ditaRelatedTopics.SetAttribute("type", type);
			}

			foreach (XmlNode child in htmlnode.LookupChildren("MadCap:relatedTopic"))
			{
				XmlNode ditalink = ditaLinks.AddChild("link");

				//  <src> to <href>
				CopyLinkAttribute(child, ditalink, "src", "href");

				//  innerText of topic:related-topic (if there is any) has to remain
				if (!string.IsNullOrEmpty(child.InnerText))
				{
					ditalink.AddChild("linktext").InnerText = child.InnerText;
				}

				type = CssRulesetItem.SafeCreate(child).LookupString("mc-type", false);
				if (!string.IsNullOrEmpty(type))
				{
					ditalink.SetAttribute("type", type);
				}
			}
		}

		/// <summary>
		/// Special case when converting for text popups. Text popups have to be copied into one mcpopups file.
		/// </summary>
		/// <param name="htmlnode"></param>
		/// <param name="ditanode"></param>
		protected void ConvertTextPopup(XmlNode htmlnode, XmlNode ditanode)
		{
			// Each popup becomes a ph in the popup file with a sequential id. The body's plain
			// text is the ph content, and the head text becomes the xref text. The href has the
			// form file#topicId/elementId, relative to the current target file.
			DitaXmlFile mpopups = this.GetTextPopupFile();

			XmlNode phnode = mpopups.Root.LookupChild(mpopups.BodyTag).AddChild("p").AddChild("ph");
			string idstr = string.Format("textPopupId{0}", mTextPopupId++);
			phnode.SetAttribute("id", idstr);

			XmlNode head = htmlnode.LookupChild("MadCap:popupHead");
			XmlNode body = htmlnode.LookupChild("MadCap:popupBody");

			phnode.InnerText = body.InnerText;

			Url href = new Url(mTextPopupDoc.SourceUrl);
			href.Fragment = mTextPopupRootId;
			string link = href.ToRelativeFile(this.TargetUrl).ToString() + "/" + idstr;
			XmlNode xref = ditanode.AddChild("xref");
			xref.InnerText = head.InnerText;
			xref.SetAttribute("href", link);
		}

		/// <summary>
		/// Created once, on the first popup, as mcpopups.dita in the Resources folder with root id
		/// mcpopups and the title "Popups".
		/// </summary>
		protected DitaXmlFile GetTextPopupFile()
		{
			if (mTextPopupDoc == null)
			{
				mTextPopupDoc = new TopicDitaXmlFile();
                mTextPopupDoc.SourceUrl = new Url(TargetResourceFolder, "mcpopups.dita");
				mTextPopupRootId = "mcpopups";
				mTextPopupDoc.Root.SetAttribute("id", mTextPopupRootId);
				XmlNode title = mTextPopupDoc.XmlDocument.CreateElement("title");
				mTextPopupDoc.Root.InsertChildAt(0, title);
				title.InnerText = "Popups";
			}

			return mTextPopupDoc;
		}

		public void SaveTextPopups()
		{
			if (mTextPopupDoc != null) mTextPopupDoc.Save();
		}

		/// <summary>
		/// Records the absolute snippet URL once, for later conversion. It then emits a p whose
		/// conref points to the same relative path with a .dita extension, using the file name as
		/// fragment and the element id "snippet".
		/// </summary>
		protected void ConvertSnippetBlock(XmlNode htmlnode, XmlNode ditanode)
		{
			string srcval = htmlnode.GetAttributeString("src");
			if (srcval == null) return;

			Url srcUrl = new Url(srcval, UrlParseOptions.Default, UriKind.RelativeOrAbsolute);
			IUrl abs = srcUrl.ToAbsolute(SourceUrl.ToFolder());

            mSnippetBlockRefs.AddUnique(abs.ToUrl());
            
			Url href = srcUrl;
			href.Extension = "dita";
			href.Fragment = href.GetFileName();

			XmlNode phnode = ditanode.AddChild("p");
			phnode.SetAttribute("conref", href.ToString() + "/snippet");
		}

		/// <summary>
		/// Convert a Madcap snippet text into a Dita snippet and create a reference to it.
		/// </summary>
		/// <param name="htmlnode">html madcap snippet text</param>
		/// <param name="ditanode">dita root node to host the reference</param>
		protected void ConvertSnippetText(XmlNode htmlnode, XmlNode ditanode)
		{
			// grab the path for the file and create a IUrl based on it
			string srcval = htmlnode.GetAttributeString("src");
			// A snippet with no src attribute produces no output.
			if (srcval == null) return;

			Url srcUrl = new Url(srcval, UrlParseOptions.Default, UriKind.RelativeOrAbsolute);
			IUrl abs = srcUrl.ToAbsolute(SourceUrl.ToFolder());

            // store and fix the base name for the file (including extension)
            mSnippetTextRefs.AddUnique(abs.ToUrl());
            srcUrl.Extension = "dita";
			// The element id "snippetText" matches the ph id written by ConvertSnippetTextFile.
			srcUrl.Fragment = srcUrl.GetFileName() + "/snippetText";

            ditanode.AddChild("ph").SetAttribute("conref", srcUrl.ToString());
        }

		/// <summary>
		/// Creates a Dita file from a MadCap snippet text
		/// </summary>
		/// <param name="sourceDoc">madcap snippet text</param>
		public void ConvertSnippetTextFile(XmlDocument sourceDoc)
        {
            // Registers the snippet file in the URL map, then builds a topic with a single ph, id
            // snippetText, holding the body's plain text. Unlike ConvertTopic, it adds no title,
            // language or converted markup. SourceUrl, TargetUrl and CurrentFileTitle must be set
            // first.
            mSourceUrl2OutputUrlMap[SourceUrl] = TargetUrl;

            mUnresolvedLinks = false;
            DitaXmlFile newFile = new TopicDitaXmlFile();
            mTargetDocument = newFile;

            mXhtmlRoot = sourceDoc.DocumentElement.CloneNode(true);
            mDitaRoot = mTargetDocument.XmlDocument.DocumentElement;

            XmlNode xhtmlTag = mXhtmlRoot.LookupChild("body");
            XmlNode ditaTag = mDitaRoot.LookupChild(mTargetDocument.BodyTag);

            this.SetTopicId();
            XmlNode phNode = ditaTag.AddChild("p").AddChild("ph");
            phNode.SetAttribute("id", "snippetText");
            phNode.InnerText = xhtmlTag.InnerText;
		}

		/// <summary>
		/// Keeps only conditions whose type is audience, otherprops, props, platform or product
		/// (case-insensitive), with the type lowercased as the attribute name. Tags of the same
		/// type are joined with spaces, without duplicates. For example, two Audience tags Admin
		/// and User plus an Internal tag give audience="Admin User", and the Internal tag is
		/// ignored.
		/// </summary>
		protected void CopyConditions(XmlNode htmlnode, XmlNode ditanode)
		{
			string s = htmlnode.GetMadCapAttributeString("conditions");
			if (s == null) return;

			Dictionary<string, StringList> ditaAttrs = new Dictionary<string, StringList>();
			string type, tag;

            StringList cond = new StringList(s, ',', false);

			foreach (string condition in cond)
			{
				ConditionTagSetFile.SplitLongConditionTag(condition, out type, out tag);

				if (string.Compare(type, "audience", true) == 0
					|| string.Compare(type, "otherprops", true) == 0
					|| string.Compare(type, "props", true) == 0
					|| string.Compare(type, "platform", true) == 0
					|| string.Compare(type, "product", true) == 0)
				{
					type = type.ToLower();
					StringList values;
					if (!ditaAttrs.TryGetValue(type, out values))
					{
						values = new StringList(' ', false);
					}
					values.AddUnique(tag);
					ditaAttrs[type] = values;
				}
			}

			foreach (KeyValuePair<string, StringList> kv in ditaAttrs)
			{
				ditanode.SetAttribute(kv.Key, kv.Value.ToString());
			}
		}

		#endregion

		#region Dita Conversion Members

		/// <summary>
		/// Writes the document from the most recent conversion.
		/// </summary>
		public void Save(IUrl url)
		{
			mTargetDocument.Save(url);
		}

		/// <summary>
		/// Fills in a default subsystem when none is set. Sends the entry to Logger when one is
		/// assigned, otherwise to the execution context.
		/// </summary>
		private void LogWarning(LogEntry e)
		{
            if (string.IsNullOrEmpty(e.Subsystem))
            {
                e.Subsystem = S.Get(12, "Compiler");
            }

			if (mLogger != null)
			{
				mLogger.LogWarning(e);
			}
			else
			{
				base.ExecContext.LogWarning(e);
			}
		}

		/// <summary>
		/// A missing attribute (null) leaves the target unchanged; an empty value is still copied.
		/// </summary>
		protected void CopyAttribute(XmlNode htmlnode, XmlNode ditanode, string attr)
		{
			string val = htmlnode.GetAttributeString(attr);
			if (val == null) return;

			ditanode.SetAttribute(attr, val);
		}

		protected void CopyAttribute(XmlNode htmlnode, string htmlattr, XmlNode ditanode, string ditaattr)
		{
			string val = htmlnode.GetAttributeString(htmlattr);
			if (val == null) return;

			ditanode.SetAttribute(ditaattr, val);
		}

		/// <summary>
		/// Runs at the end of ConvertContent for each converted element. When an element had no
		/// mapping, ditanode is the enclosing DITA node, so the element's attributes land there.
		/// For xref, image and link, src is processed after href, so src wins when both exist.
		/// </summary>
		protected void CopyAttributes(XmlNode htmlnode, XmlNode ditanode)
		{
			if (htmlnode.Name == "table" || htmlnode.Name == "thead" || htmlnode.Name == "tfoot"
				|| htmlnode.Name == "col" || htmlnode.Name == "tr" || htmlnode.Name == "td" || htmlnode.Name == "th")
			{
				CopyTableAttributes(htmlnode, ditanode);
			}

			if (ditanode.Name == "image")
			{
				CopyAttribute(htmlnode, ditanode, "width");
			}

			if (ditanode.Name == "xref" || ditanode.Name == "image" || ditanode.Name == "link")
			{
				CopyLinkAttribute(htmlnode, ditanode, "href", "href");
				CopyLinkAttribute(htmlnode, ditanode, "src", "href");
			}

			if (ditanode.Name == "object")
			{
				CopyLinkAttribute(htmlnode, ditanode, "src", "data");
				CopyAttribute(htmlnode, ditanode, "classid");
				CopyAttribute(htmlnode, ditanode, "codebase");
				CopyAttribute(htmlnode, ditanode, "type");
				CopyAttribute(htmlnode, ditanode, "codetype");
				CopyAttribute(htmlnode, ditanode, "standby");
				CopyAttribute(htmlnode, ditanode, "usemap");
				CopyAttribute(htmlnode, ditanode, "archive");
				CopyAttribute(htmlnode, ditanode, "name");
				CopyAttribute(htmlnode, ditanode, "width");
			}

			// height, id and xml:lang are copied for every element.
			CopyAttribute(htmlnode, ditanode, "height");
			CopyAttribute(htmlnode, ditanode, "id");
			CopyAttribute(htmlnode, ditanode, "xml:lang");
		}

		/// <summary>
		/// Resolves the link against the source file's folder. Unsupported targets are dropped with
		/// a warning. Targets found in the URL map are rewritten as a DITA path relative to the
		/// target folder. Anything else is written as the absolute source URL and sets the
		/// unresolved flag.
		/// </summary>
		protected void CopyLinkAttribute(XmlNode htmlnode, XmlNode ditanode, string srcattr, string destattr)
		{
			string val = htmlnode.GetAttributeString(srcattr);
			if (val == null) return;

            Url url = new Url(val, UrlParseOptions.Default, UriKind.RelativeOrAbsolute);

            url = url.ToAbsolute(SourceUrl.ToFolder());
            if (url.HasExtensionIn(smUnsupportedExtensions))
			{
				string file = SourceUrl.ToFileSystemPath();
				LogEntry l = new LogEntry();
				l.ErrorID = 90009;
				l.Subsystem = smSubsystemString;
				l.Message = string.Format(S.Get(11, "Unsupported link found: {0}. This will be removed."), url);
				l.File = file;
				LogWarning(l);
				return;
			}

            IUrl mapped = null;
            if (mSourceUrl2OutputUrlMap.TryGetValue(url, out mapped))
			{
				string newval = this.ToRelativeDitaPath(url, mapped, this.mTargetUrl.ToFolder());

				ditanode.SetAttribute(destattr, newval);
				return;
			}

			mUnresolvedLinks = true;
            ditanode.SetAttribute(destattr, url.ToString());
        }

		/// <summary>
		/// Only anchors with an href get a fixed replacement (xref); every other element returns
		/// null.
		/// </summary>
		protected string GetDitaTagReplacement(XmlNode htmlNode)
		{
			if (htmlNode.Name == "a" && htmlNode.GetAttributeString("href") != null)
			{
				return "xref";

			}
			return null;
		}

        protected bool IsValidParentChildCombo(string parent, string child)
        {
            // Every combination is allowed except a row directly under sthead or prophead.
            bool result = true;
            
            // A stub for handling special cases according to the DITA 1.2 specs.
            if (parent == "sthead" || parent == "prophead")
            {
                if (child == "row")
                    result = false;
            }
            
            return result;
        }

        /// <summary>
        /// Resolution order: first the stylesheet's mc-dita-type for the element name and class;
        /// then, on the html root only, a class of reference, task, topic or concept; then any
        /// class listed in smDitaTags. For example, p class="note" without a stylesheet entry maps
        /// to note.
        /// </summary>
        public string LookupDitaType(XmlNode node)
        {
            string cssClass = node.GetAttributeString("class");
            string type = mStylesheet.LookupString(node.Name, cssClass, "mc-dita-type");
            if (!string.IsNullOrEmpty(type))
            {
                return type;
            }

            if (!string.IsNullOrEmpty(cssClass))
            {
                if (cssClass == "reference" || cssClass == "task" || cssClass == "topic" || cssClass == "concept")
                {
                    if (node.Name == "html")
                    {
                        return cssClass;
                    }
                }
            }

            //  This is the case where the author wants to map to a specific dita tag
            if (smDitaTags.Contains(cssClass))
            {
                return cssClass;
            }

            return null;
        }

		/// <summary>
		/// Finds the appropriate DITA markup equivalent for the given HTML node. It also creates and inserts the node into the dita tree.
		/// </summary>
		/// <param name="htmlNode"></param>
		/// <param name="ditaRoot"></param>
		/// <returns>the newly created dita node</returns>
		protected XmlNode MapToDitaNode(XmlNode htmlNode, XmlNode ditaRoot)
		{
			string type = LookupDitaType(htmlNode);
			if (type == null)
			{
				type = GetDitaTagReplacement(htmlNode);
			}
			//  if we still don't have a valid mapping, check for a bookmark
			if (type == null && htmlNode.Name == "a")
			{
				string anchor = htmlNode.GetAttributeString("name");
				if (anchor != null)
				{
					ConvertBookmark(anchor, ditaRoot);
					return ditaRoot;
				}
			}

			if(type != null && IsValidParentChildCombo(ditaRoot.Name, type))
			{
                return ditaRoot.AddChild(type);
            }

			// Null means no mapping or a disallowed parent-child pair.
			return null;
		}

		/// <summary>
		/// Unmapped elements are unwrapped: their children are converted straight into the current
		/// DITA parent.
		/// </summary>
		protected void ConvertToDitaNode(XmlNode htmlnode, XmlNode ditanode)
		{
			XmlNode mappedDitaNode = MapToDitaNode(htmlnode, ditanode);

			if (mappedDitaNode != null)
			{
				ConvertContent(htmlnode, mappedDitaNode);
			}
			else
			{
				ConvertContent(htmlnode, ditanode);
			}
		}

		/// <summary>
		/// The source xml:lang wins. Otherwise a configured Language is used only when it does not
		/// start with "en", so "fr-FR" is written while "en-US" or null leaves no attribute.
		/// </summary>
		protected void SetTopicLanguage()
		{
			//  Just a check for languages other than English. English is default so no need to write it.
			string mcLang = mXhtmlRoot.GetAttributeString("xml:lang");
			if (mcLang == null && mLanguage != null && !mLanguage.StartsWith("en"))
			{
				mcLang = mLanguage;
			}
			if (mcLang == null)
			{
				return;
			}

			mDitaRoot.SetAttribute("xml:lang", mcLang);
		}

		/// <summary>
		/// Uses the source root id, or CurrentFileTitle when there is none, normalized through
		/// ToAlphaNumericString with "_". The id is recorded so later links to this file can be
		/// rewritten. A leading digit only triggers a warning and the id is kept.
		/// </summary>
		protected void SetTopicId()
		{
			string id = mXhtmlRoot.GetAttributeString("id");

			if (id == null) id = this.CurrentFileTitle;

			id = id.ToAlphaNumericString("_");

			mTopicIdMap[SourceUrl] = id;

			mDitaRoot.SetAttribute("id", id);

			if (char.IsDigit(id[0]))
			{
				LogEntry e = new LogEntry();
				e.ErrorID = 90008;
				e.Message = string.Format(S.Get(10, "{0} - DITA file ID starts with a digit. Consider renaming the topic to begin with a letter to ensure a valid DITA file ID."), id);
				e.File = SourceUrl.ToFileSystemPath();
				e.Subsystem = smSubsystemString;
				LogWarning(e);
			}
		}

        /// <summary>
        /// Returns null when the source file has no recorded topic id. Otherwise it builds
        /// file#topicId relative to relFolder, replacing any fragment on ditaPath, and appends "/"
        /// plus the source fragment without its first character as the element id.
        /// </summary>
        public string ToRelativeDitaPath(IUrl htmlPath, IUrl ditaPath, IUrl relFolder)
		{
			string topicId = null;
			if (!mTopicIdMap.TryGetValue(htmlPath.ToPathOnly(), out topicId))
			{
				return null;
			}

            string oldFragment = null;

            if (!string.IsNullOrEmpty(htmlPath.Fragment))
			{
				oldFragment = htmlPath.Fragment.Substring(1);
			}
            Url ditaUrl = new Url(ditaPath);
            ditaUrl.Fragment = topicId;
			string retVal = ditaUrl.ToRelative(relFolder).ToString();
			if (oldFragment != null)
			{
				retVal = retVal + "/" + oldFragment;
			}
			return retVal;
		}

		/// <summary>
		/// Assigning InnerText replaces all of ditaRoot's children with one text node, so any child
		/// elements it already had are flattened into text.
		/// </summary>
		protected void DiscardNodeAndKeepText(XmlNode htmlNode, XmlNode ditaRoot)
		{
			ditaRoot.InnerText += htmlNode.InnerText;
		}

		/// <summary>
		/// The cache is never cleared, so each kind of content warns once per source file across
		/// the whole run.
		/// </summary>
		protected void LogIncompatibleContentWarning(string content)
		{
			string s = SourceUrl.ToFileSystemPath();
			string key = content + s;
			if (mLogWarningCache.ContainsKey(key))
			{
				return;
			}

			mLogWarningCache.Add(key, key);

			LogEntry l = new LogEntry();
			l.ErrorID = 90013;
			l.File = s;
			l.Message = string.Format(S.Get(4, "{0} found in file: \"{1}\". It will be removed from the output."), content, SourceUrl.ToRelative(mBaseFolder).PlainPath);
			LogWarning(l);
		}

		/// <summary>
		/// Maps the source URL plus anchor to the target URL plus the id of the current DITA node,
		/// or the anchor name when that node has no id. Only links processed after this call can
		/// resolve to the anchor.
		/// </summary>
		protected void ConvertBookmark(string anchor, XmlNode ditaRoot)
		{
			string bookmark = ditaRoot.GetAttributeString("id");
			if (string.IsNullOrEmpty(bookmark))
			{
				bookmark = anchor;
			}

            Url u1 = new Url(SourceUrl);
            u1.Fragment = anchor;

            Url u2 = new Url(TargetUrl);
            u2.Fragment = bookmark;

            mSourceUrl2OutputUrlMap[u1] = u2;

		}

		/// <summary>
		/// Core recursion. Children are converted in order, and afterwards the attributes,
		/// conditions and post-processing are applied to the DITA node that received the content.
		/// That order matters because table fixes need every row already converted.
		/// </summary>
		protected void ConvertContent(XmlNode htmlRoot, XmlNode ditaRoot)
		{
			foreach (XmlNode child in htmlRoot.ChildNodes)
			{
				// Text inside MadCap:xref is dropped. Text directly under body or conbody gets its
				// own new p, one per text node.
				if ((child is XmlText) && htmlRoot.Name != "MadCap:xref")
				{
					XmlNode realParent = ditaRoot;
					if (ditaRoot.Name == "body" || ditaRoot.Name == "conbody")
					{
						realParent = ditaRoot.AddChild("p");
					}

					XmlNode toImport = realParent.OwnerDocument.ImportNode(child, true);

					realParent.AppendChild(toImport);
				}
				else if (child is XmlElement)
				{
					// Maps are consumed by ConvertImages and are not converted on their own.
					if (child.Name == "map")
					{
						continue;
					}

                    if (child.Name == "caption")
                    {
                        ProcessTableCaption(child, ditaRoot);
                    }
					else if (child.Name == "img")
					{
						ConvertImages(child, ditaRoot);
					}
					//  conrefs
                    else if (child.Name == "MadCap:variable")
					{
						ConvertVariable(child, ditaRoot);
					}
                    else if (child.Name == "MadCap:snippetBlock")
                    {
                        ConvertSnippetBlock(child, ditaRoot);
                    }
                    else if (child.Name == "MadCap:snippetText")
                    {
                        ConvertSnippetText(child, ditaRoot);
                    }
					else if (child.Name == "MadCap:popup")
					{
						ConvertTextPopup(child, ditaRoot);
					}
					else if (child.Name == "MadCap:relatedTopics")
					{
						ConvertRelatedTopics(child, ditaRoot);
					}
					else if (child.Name == "MadCap:keyword")
					{
						ConvertIndexKeyword(child, ditaRoot);
					}
					else if (child.Name == "MadCap:dropDownBody")
					{
						// The drop-down body is unwrapped into the current parent.
						ConvertContent(child, ditaRoot);
					}
					//  Content that needs a just a warning
					else if (child.Name == "MadCap:concept")
					{
						LogIncompatibleContentWarning(S.Get(5, "Concept"));
					}
					else if (child.Name == "MadCap:conceptLink")
					{
						LogIncompatibleContentWarning(S.Get(6, "Concept Link"));
					}
					else if (child.Name == "MadCap:keywordLink")
					{
						LogIncompatibleContentWarning(S.Get(7, "Keyword Link"));
					}
					else if (child.Name == "MadCap:shortcut")
					{
						LogIncompatibleContentWarning(S.Get(8, "Shortcut control"));
					}
					//  special case
					else if (child.Name == "MadCap:toggler")
					{
						// Logs a warning but keeps the toggler's text in a span.
						LogIncompatibleContentWarning(child.Name);
						ditaRoot.AddChild("span").InnerText = child.InnerText;
					}
					//  Content we just warn about
					else if (child.Name == "MadCap:bodyProxy"
						|| child.Name == "MadCap:breadcrumbsProxy"
						|| child.Name == "MadCap:miniTocProxy"
						|| child.Name == "MadCap:tocProxy"
						|| child.Name == "MadCap:indexProxy"
						|| child.Name == "MadCap:listOfProxy"
						|| child.Name == "MadCap:conceptsProxy"
						|| child.Name == "MadCap:glossaryProxy"
						|| child.Name == "MadCap:pageHeader"
						|| child.Name == "MadCap:pageFooter"
						|| child.Name == "MadCap:endnotesProxy"
						|| child.Name == "MadCap:relationshipsProxy"
						|| child.Name == "MadCap:topicToolbarProxy"
						|| child.Name == "MadCap:menuProxy"
						|| child.Name == "MadCap:searchResultsProxy"
						|| child.Name == "MadCap:searchBarProxy"
						|| child.Name == "MadCap:model3D")
					{
						LogIncompatibleContentWarning(child.Name);
					}
					else
					{
						// Spans with class boolean or state become attribute-based elements, and
						// their content is not converted further.
						if (child.Name == "span")
						{
							string cssClass = child.GetAttributeString("class");

							if (cssClass == "boolean")
							{
								ConvertBoolean(child, ditaRoot);
								continue;
							}
							else if (cssClass == "state")
							{
								ConvertState(child, ditaRoot);
								continue;
							}
						}

						ConvertToDitaNode(child, ditaRoot);
					}
				}
			}
			CopyAttributes(htmlRoot, ditaRoot);
			CopyConditions(htmlRoot, ditaRoot);
			PostProcessNode(htmlRoot, ditaRoot);
		}

		/// <summary>
		/// Inserts a title from CurrentFileTitle as the root's first child. A direct body child
		/// div.shortdesc with text becomes a shortdesc after the title and is removed from the
		/// body, so ConvertContent does not convert it again.
		/// </summary>
		protected void ConvertPreBodyElements(XmlNode body)
		{
			XmlNode titleNode = mTargetDocument.XmlDocument.CreateElement("title");
			mDitaRoot.InsertChildAt(0, titleNode);
			titleNode.InnerText = CurrentFileTitle;

			XmlNode shortdesc = body.LookupChildWithAttribute("div", "class", "shortdesc");
			if (shortdesc != null && !string.IsNullOrEmpty(shortdesc.InnerText))
			{
				XmlNode newNode = mTargetDocument.XmlDocument.CreateElement("shortdesc");
				newNode.InnerText = shortdesc.InnerText;
                if (titleNode != null)
                {
                    XmlNodeWrapper.InsertAfter(titleNode, newNode.OuterXml);
                }
                else
                {
                    // Add element to root node, no title given.
                    XmlNodeWrapper.InsertChildAt(mDitaRoot, 0, newNode);
                }
                body.RemoveChild(shortdesc);
			}
		}

		public void ConvertTopic(XmlDocument sourceDoc)
		{
            // The file is registered in the URL map before conversion, so links within the same
            // file resolve.
            mSourceUrl2OutputUrlMap[SourceUrl] = TargetUrl;

			mUnresolvedLinks = false;

			//  String which represents the DITA document type
			string ditaType = LookupDitaType(sourceDoc.DocumentElement);

			DitaXmlFile newFile = null;
			// Any unrecognised or null type falls back to a plain topic.
			switch (ditaType)
			{
				case "reference":
					newFile = new ReferenceDitaXmlFile();
					break;
				case "task":
					newFile = new TaskDitaXmlFile();
					break;
				case "topic":
					newFile = new TopicDitaXmlFile();
					break;
				case "concept":
					newFile = new ConceptDitaXmlFile();
					break;
				default:
					newFile = new TopicDitaXmlFile();
					break;
			}
			mTargetDocument = newFile;

			mXhtmlRoot = sourceDoc.DocumentElement.CloneNode(true);
			mDitaRoot = mTargetDocument.XmlDocument.DocumentElement;

            string ditaTagString = mTargetDocument.BodyTag;

			// Task content goes into the context element and reference content into the section
			// element, both looked up in the new document.
			if (ditaType == "task")
			{
				ditaTagString = "context";
			}
			else if (ditaType == "reference")
			{
				ditaTagString = "section";
			}

            XmlNode xhtmlTag = mXhtmlRoot.LookupChild("body");
            XmlNode ditaTag = mDitaRoot.LookupDecendant(ditaTagString);

            // SetTopicId must run after mXhtmlRoot and mDitaRoot are set. ConvertPreBodyElements
            // must run before ConvertContent so the shortdesc is already removed.
            this.SetTopicId();

			CopyAttributes(mXhtmlRoot, mDitaRoot);
			SetTopicLanguage();

			ConvertPreBodyElements(xhtmlTag);

			ConvertContent(xhtmlTag, ditaTag);
		}

		/// <summary>
		/// For example, span class="boolean" with text yes becomes boolean state="yes", unless the
		/// stylesheet maps the span to another element.
		/// </summary>
		protected void ConvertBoolean(XmlNode htmlnode, XmlNode ditanode)
		{
			XmlNode node = MapToDitaNode(htmlnode, ditanode);
			node.SetAttribute("state", htmlnode.InnerText);
		}

		/// <summary>
		/// For example, span class="state" name="color" with text red becomes state name="color"
		/// value="red".
		/// </summary>
		protected void ConvertState(XmlNode htmlnode, XmlNode ditanode)
		{
			XmlNode node = MapToDitaNode(htmlnode, ditanode);
			CopyAttribute(htmlnode, node, "name");
			node.SetAttribute("value", htmlnode.InnerText);
		}

		protected void PostProcessNode(XmlNode htmlnode, XmlNode ditanode)
		{
			if (htmlnode.Name == "table")
			{
				PostProcessTableNode(htmlnode, ditanode);
			}

			if (htmlnode.Name == "ul" || htmlnode.Name == "ol")
			{
				// Loose text directly inside a converted list is wrapped in li. The loop runs
				// backwards so inserting and removing at index i never shifts children that have
				// not been visited yet.
				for (int i = ditanode.ChildNodes.Count - 1; i >= 0; i--)
				{
					XmlNode child = ditanode.ChildNodes[i];

					if (child.NodeType == XmlNodeType.Text)
					{
						XmlNode newNode = ditanode.OwnerDocument.CreateElement("li");

						ditanode.InsertChildAt(child.GetChildIndex(), newNode);

						child.ParentNode.RemoveChild(child);

						// Setting InnerXml from the text's OuterXml re-parses the escaped text
						// into the new li.
						newNode.InnerXml = child.OuterXml;
					}
				}
			}
		}

		protected void ConvertVariable(XmlNode htmlnode, XmlNode ditanode)
		{
			// s looks like "Default Variable Set:simname", "SimName"
			string s = htmlnode.GetAttributeString("name");
			if (s == null) return;

			string name, group;
			// System variables are written inline as their formatted value. Running H/F and
			// Heading variables are dropped with a warning. Every other variable gets one ph in
			// the variables file, and each use becomes a ph conref to it, so the value from its
			// first occurrence is the one kept.
			VariableFormatter.SplitLongVariable(s, out group, out name);

			//  system variables are easy, just convert the variable and output some text
			if (group == "System")
			{
				string val = VariableSource.LookupVariable(s).FormattedValue;
				ditanode.AddChild("ph").InnerText = val;
				return;
			}

			//  We won't support Running H/F variables or references to h/f variables yet.
			else if (name.StartsWith("Running H/F") || group == "Heading")
			{
				LogEntry l = new LogEntry();
				l.ErrorID = 90006;
				l.Message = S.Get(9, "Running H/F variables and Heading variables are not supported in DITA. They will be removed from the output.");
				l.File = SourceUrl.ToFileSystemPath();
				l.Subsystem = smSubsystemString;
				LogWarning(l);
				return;
			}
			string varValue = null;
			VariableDefinition varDef = VariableSource.LookupVariable(s);
			if (varDef != null)
			{
				// The output file and node are set on the definition before its FormattedValue is
				// read.
				varDef.OutputFile = SourceUrl;
				varDef.VariableNode = htmlnode;
				varValue = varDef.FormattedValue;
			}

			string id = null;

			//  we haven't seen this var before, create dita topic from scratch
			if (!mDitaVariableCache.TryGetValue(s, out id))
			{
				DitaXmlFile varFile = this.GetVariableFile();
				XmlNode phnode = varFile.Root.LookupChild(varFile.BodyTag).AddChild("p").AddChild("ph");
				id = string.Format("variableId{0}", mVariableId++);
				phnode.SetAttribute("id", id);
				phnode.InnerText = varValue;
				mDitaVariableCache.Add(s, id);
			}

			//  the id of the <topic:variables
			if (mVariableRootId == null)
			{
				mVariableRootId = mVariableDoc.Root.GetAttributeString("id");
			}

			//  the fragment
			Url href = new Url(mVariableDoc.SourceUrl);
			href.Fragment = mVariableRootId;
			string link = href.ToRelativeFile(this.TargetUrl).ToString() + "/" + id;

            // Create node to host reference
			XmlNode refnode = ditanode.AddChild("ph");

			refnode.SetAttribute("conref", link);
		}

		/// <summary>
		/// Created once as mcvars.dita in the Resources folder, with root id mcvars and the title
		/// "Variables".
		/// </summary>
		protected DitaXmlFile GetVariableFile()
		{
			if (mVariableDoc == null)
			{
				mVariableDoc = new TopicDitaXmlFile();
                mVariableDoc.SourceUrl = new Url(TargetResourceFolder, "mcvars.dita");
				mVariableRootId = "mcvars";
				mVariableDoc.Root.SetAttribute("id", mVariableRootId);
				XmlNode title = mVariableDoc.XmlDocument.CreateElement("title");
				mVariableDoc.Root.InsertChildAt(0, title);
				title.InnerText = "Variables";
			}

			return mVariableDoc;
		}

		public void SaveVariables()
		{
			if (mVariableDoc != null) mVariableDoc.Save();
		}
		#endregion

		#region Properties

		public IUrl BaseFolder
		{
			get { return mBaseFolder; }
			set { mBaseFolder = value; }
		}
		public string CurrentFileTitle
		{
			get { return mCurrentFileTitle; }
			set { mCurrentFileTitle = value; }
		}
		public string Language
		{
			get { return mLanguage; }
			set { mLanguage = value; }
		}
        public IUrl SourceUrl
        {
            get { return mSourceUrl; }
            set { mSourceUrl = value; }
        }
        /// <summary>
        /// Replacing the map changes both where conversions register URLs and what
        /// CopyLinkAttribute can resolve.
        /// </summary>
        public Dictionary<IUrl, IUrl> SourceUrl2OutputUrlMap
		{
			get
			{
				return mSourceUrl2OutputUrlMap;
			}
			set
			{
				mSourceUrl2OutputUrlMap = value;
			}
		}
		public CssComputedStylesheet Stylesheet
		{
			get { return mStylesheet; }
			set { mStylesheet = value; }
		}
		public DitaXmlFile TargetDocument
		{
			get { return mTargetDocument; }
			set { mTargetDocument = value; }
		}
        public IUrl TargetFolder
        {
            get { return mTargetFolder; }
            set { mTargetFolder = value; }
        }
        /// <summary>
        /// Recomputed on each access from TargetFolder, which must be set before any glossary,
        /// popup or variable file is created.
        /// </summary>
        public IUrl TargetResourceFolder
		{
			get { return TargetFolder.AddFolder("Resources");}
		}
        public IUrl TargetUrl
        {
            get { return mTargetUrl; }
            set { mTargetUrl = value; }
        }
		/// <summary>
		/// Reflects only the most recent conversion, since every ConvertTopic and
		/// ConvertSnippetTextFile call resets it.
		/// </summary>
		public bool UnresolvedLinks
		{
			get { return mUnresolvedLinks; }
		}
        public XmlNode IndexLinkRootNode
        {
            get { return mIndexLinkRootNode; }
            set { mIndexLinkRootNode = value; }
        }
		public IVariableSource VariableSource
		{
			get { return mVariableSource; }
			set { mVariableSource = value; }
		}
        /// <summary>
        /// Grows across every converted file, with duplicates skipped.
        /// </summary>
        public UrlList SnippetBlockRefs
        {
            get { return mSnippetBlockRefs; }
        }
        public UrlList SnippetTextRefs
        {
            get { return mSnippetTextRefs; }
        }
        public ILogController Logger
        {
            get { return mLogger; }
            set { mLogger = value; }
        }
		#endregion
	}
}

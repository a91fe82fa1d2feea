using System.Collections.Generic;
using System.Linq;
using System.Xml;
using TELTATRO.CoreKit;
using TELTATRO.XmlKit;

namespace TELTATRO.DitaKit
{
	//--------------------------------------------------------------------------------------------------------
	// Other kind of DITA files
	//--------------------------------------------------------------------------------------------------------

	#region GenericDitaXmlFiles

	/// <summary>
	/// Represents a bookmap file
	/// </summary>
	public class BookmapDitaXmlFile : DitaXmlFile
	{
		#region Properties

		/// <summary>
		/// The body tag within the document where the content of the document is placed
		/// </summary>
		public override string BodyTag
		{
			// A null body tag means this file type has no single content body element.
			get { return null; }
		}

		/// <summary>
		/// The DOCTYPE assigned to this specific document type
		/// </summary>
		public override string DocType
		{
			// The DOCTYPE value holds the root name, public identifier and system file, separated
			// by tabs.
			get { return "bookmap	-//OASIS//DTD DITA BookMap//EN	bookmap.dtd"; }
			//http://docs.oasis-open.org/dita/dita/v1.2/errata02/os/complete/bookmap.html
		}
		#endregion Properties

		#region Construction

		/// <summary>
		/// Default construction for derived classes and also usable by itself
		/// </summary>
		public BookmapDitaXmlFile() : base("<bookmap/>")
		{
			// The type is set after the base constructor has loaded the skeleton XML, replacing
			// the Topic default.
			FileType = DitaFileType.Bookmap;
		}

		#endregion Construction

	}

	/// <summary>
	/// Represents a composite DITA file
	/// </summary>
	public class CompositeDitaXmlFile : DitaXmlFile
	{
		#region Properties

		/// <summary>
		/// The body tag within the document where the content of the document is placed
		/// </summary>
		public override string BodyTag
		{
			get { return null; }
		}

		/// <summary>
		/// The DOCTYPE assigned to this specific document type
		/// </summary>
		public override string DocType
		{
			get { return "topic	-//OASIS//DTD DITA Composite//EN	ditabase.dtd"; }
		}

		#endregion Properties

		#region Construction

		/// <summary>
		/// Default construction for derived classes and also usable by itself
		/// </summary>
		public CompositeDitaXmlFile() : base("<topic></topic>")
		{
			FileType = DitaFileType.Composite;
		}

		#endregion Construction

	}

	/// <summary>
	/// Represents a glossary DITA file
	/// </summary>
	public class GlossaryDitaXmlFile : DitaXmlFile
	{
		#region Properties

		/// <summary>
		/// The body tag within the document where the content of the document is placed
		/// </summary>
		public override string BodyTag
		{
			get { return null; }
		}

		/// <summary>
		/// The DOCTYPE assigned to this specific document type
		/// </summary>
		public override string DocType
		{
			get { return "glossentry	-//OASIS//DTD DITA Glossary//EN	glossary.dtd"; }
		}

		#endregion Properties

		#region Construction

		/// <summary>
		/// Default construction for derived classes and also usable by itself
		/// </summary>
		public GlossaryDitaXmlFile() : base("<glossentry></glossentry>")
		{
			FileType = DitaFileType.Glossary;
		}

		#endregion Construction
	}

	/// <summary>
	/// Represents a task DITA file
	/// </summary>
	public class TaskDitaXmlFile : DitaXmlFile
	{
		#region Properties

		/// <summary>
		/// The body tag within the document where the content of the document is placed
		/// </summary>
		public override string BodyTag
		{
			get { return "taskbody"; }
		}

		/// <summary>
		/// The DOCTYPE assigned to this specific document type
		/// </summary>
		public override string DocType
		{
			get { return "task	-//OASIS//DTD DITA Task//EN	task.dtd"; }
		}
		#endregion Properties

		#region Construction

		/// <summary>
		/// Default construction for derived classes and also usable by itself
		/// </summary>
		public TaskDitaXmlFile() : base("<task><taskbody><context/></taskbody></task>")
		{
			FileType = DitaFileType.Task;
		}

		#endregion Construction

	}

	/// <summary>
	/// Represents a concept DITA file
	/// </summary>
	public class ConceptDitaXmlFile : DitaXmlFile
	{
		#region Properties

		/// <summary>
		/// The body tag within the document where the content of the document is placed
		/// </summary>
		public override string BodyTag
		{
			get { return "conbody"; }
		}

		/// <summary>
		/// The DOCTYPE assigned to this specific document type
		/// </summary>
		public override string DocType
		{
			get { return "concept	-//OASIS//DTD DITA Concept//EN	concept.dtd"; }
		}
		#endregion Properties

		#region Construction

		/// <summary>
		/// Default construction for derived classes and also usable by itself
		/// </summary>
		public ConceptDitaXmlFile()
			: base("<concept><conbody/></concept>")
		{
			FileType = DitaFileType.Concept;
		}

		#endregion Construction

	}

	/// <summary>
	/// Represents a reference DITA file
	/// </summary>
	public class ReferenceDitaXmlFile : DitaXmlFile
	{
		#region Properties

		/// <summary>
		/// The body tag within the document where the content of the document is placed
		/// </summary>
		public override string BodyTag
		{
			get { return "refbody"; }
		}

		/// <summary>
		/// The DOCTYPE assigned to this specific document type
		/// </summary>
		public override string DocType
		{
			get { return "reference	-//OASIS//DTD DITA Reference//EN	reference.dtd"; }
		}
		#endregion Properties

		#region Construction

		/// <summary>
		/// Default construction for derived classes and also usable by itself
		/// </summary>
		public ReferenceDitaXmlFile() : base("<reference><refbody><section/></refbody></reference>")
		{
			FileType = DitaFileType.Reference;
		}

		#endregion Construction

	}

	/// <summary>
	/// Represents a topic DITA file
	/// </summary>
	public class TopicDitaXmlFile : DitaXmlFile
	{
		#region Properties

		/// <summary>
		/// The DOCTYPE assigned to this specific document type
		/// </summary>
		public override string DocType
		{
			get { return "topic	-//OASIS//DTD DITA Topic//EN	topic.dtd"; }
		}

		#endregion Properties

		#region Construction

		/// <summary>
		/// Default construction for derived classes and also usable by itself
		/// </summary>
		public TopicDitaXmlFile() : base("<topic><body/></topic>")
		{
			FileType = DitaFileType.Topic;
		}

		#endregion Construction
	}

	#endregion GenericDitaXmlFiles

	#region DitamapDitaXmlFile

	/// <summary>
	/// Represents a map ditamap file
	/// </summary>
	public class DitamapDitaXmlFile : DitaXmlFile
	{
		private UrlList mReachableFiles = null;

		#region Properties

		/// <summary>
		/// The body tag within the document where the content of the document is placed
		/// </summary>
		public override string BodyTag
		{
			get { return null; }
		}


		/// <summary>
		/// The DOCTYPE assigned to this specific document type
		/// </summary>
		public override string DocType
		{
			get { return "map	-//OASIS//DTD DITA Map//EN	map.dtd"; }
		}


		/// <summary>
		/// Returns all the files that are reachable from this Ditamap
		/// </summary>
		public IEnumerable<Url> ReachableFiles
		{
			get
			{
				// The list is built lazily on first access and then cached until Clear or
				// UpdateLinks resets it. With no loaded root the result is null, and CopyTo would
				// then fail.
				if (mReachableFiles == null)
				{
					// The list is created before parsing because both parse methods add to it
					// directly.
					if (Root == null) return null;
					mReachableFiles = new UrlList();
					//--
					ParseDitaMapLinks(Root, SourceUrl);
					ParseRelTableLinks();
				}
				return mReachableFiles;
			}
		}

		#endregion Properties

		#region Construction

		/// <summary>
		/// Default construction
		/// </summary>
		public DitamapDitaXmlFile() : base("<map/>")
		{
			FileType = DitaFileType.Map;
		}

		/// <summary>
		/// Constructs the file and also loads it from the given URL into memory
		/// </summary>
		/// <param name="u"></param>
		public DitamapDitaXmlFile(IUrl u)
			: this()
		{
			Load(u);
		}

		#endregion Construction

		#region Clear

		/// <summary>
		/// Clears the resource for rebuilding the state
		/// </summary>
		public override void Clear()
		{
			// The cached list is reset so the next access rebuilds it from the newly loaded
			// content.
			mReachableFiles = null;
			//--
			base.Clear();
		}

		#endregion Clear

		#region Parsing

		/// <summary>
		/// Parses the reltable and any other that are inside the document
		/// </summary>
		protected void ParseRelTableLinks()
		{
			// Only a reltable that is a direct child of the root is checked for. When one exists,
			// the wrapper parses the whole source file from disk, not the in-memory Root.
			XmlNode relTable = Root.LookupChild("reltable");
			if (relTable != null)
			{
				DitaRelTableWrapper rtw = new DitaRelTableWrapper(SourceUrl);
				rtw.Parse();
				foreach (var referencedTopic in rtw.ReferencedTopics)
				{
					// AddUnique keeps each topic once, even when it appears both in the TOC and in
					// the relationship table.
					mReachableFiles.AddUnique(referencedTopic.ToUrl());
				}
			}
		}

		/// <summary>
		/// Parses the TOC section of the Ditamap
		/// </summary>
		/// <param name="root"></param>
		/// <param name="mapFile">the map that holds root, whose folder its hrefs resolve against</param>
		protected void ParseDitaMapLinks(XmlNode root, IUrl mapFile)
		{
			//frontmatter - Any material at the beginning of the book, such as a preface or a dedication.
			//backmatter - Any material at the end of the book, such as an appendix, a glossary
			//part - One major section of a book, containing multiple chapters.
			//chapter - A chapter of a book, containing multiple topics.
			//appendix - An appendix of a book, containing multiple topics.
			//booklists - Collections of lists to include in the content, such as a table of contents, a list of figures, a list of tables, an index.
			//bookabstract - An abstract for the content, typically as part of the preface or inserted by itself, in a chapter, or in back matter.
			//notices - Special notices such as warnings or disclaimers for this content.
			//preface - A short preface for the book. Note that a preface is often also included in the bookabstract element.
			//draftintro - A special introductory note that indicates that the content is a draft. Note that a draft introduction is often also included in the bookabstract element.
			//colophon - A colophon for the content, including description of the tools used to create the content item.
			//dedication - A dedication for the content item. For example, a dictionary might include a short introduction, a quite note, or a dedication.
			foreach (XmlNode node in root.ChildNodes)
			{
				string name = node.Name;
				if (name == "frontmatter" ||
					name == "backmatter" ||
					name == "part" ||
					name == "chapter" ||
					name == "appendix" ||
					name == "booklists" ||
					name == "bookabstract" ||
					name == "notices" ||
					name == "preface" ||
					name == "draftintro" ||
					name == "colophon" ||
					name == "dedication" ||
					name == "topichead" ||
					name == "topicgroup" ||
					name == "topicref")
				{
					// These four elements only group entries, so the walk descends into them
					// without reading an href of their own.
					if (name == "frontmatter" || name == "backmatter" || name == "topichead" || name == "topicgroup")
					{
						ParseDitaMapLinks(node, mapFile);
					}
					else
					{
						string href = node.GetAttributeString("href", null, true, null, true);
						// A missing format attribute counts as "dita", so a topicref without one
						// is treated as a DITA file.
						string openAs = node.GetAttributeString("format", "dita", true, null, true);
						if (Url.IsDitaFileExtension(openAs))
						{
							// The href is resolved against the folder of the map that holds it, so
							// entries of a nested map resolve against the nested map's folder.
							Url mapReferencedFile = new Url(mapFile.ToFolder(), href);
							mapReferencedFile.OpenAs = openAs;
							// An entry without an href, or one whose file is missing, adds
							// nothing. Its children are still walked below.
							if (href != null)
							{
								if (mapReferencedFile.DoesFileExist())
								{
									// A nested map is listed, so a copy takes it along, and its
									// entries are walked from its own root; continue skips the
									// children of this node. A map already listed is not walked
									// again, so two maps that reference each other end.
									if (openAs == "ditamap")
									{
										if (mReachableFiles.Contains(mapReferencedFile)) continue;
										mReachableFiles.Add(mapReferencedFile);
										XmlDocument dr = new XmlDocument();
										dr.LoadWithoutDocTypeDita(mapReferencedFile);
										ParseDitaMapLinks(dr.DocumentElement, mapReferencedFile);
										continue;
									}
									else
									{
										mReachableFiles.AddUnique(mapReferencedFile);
									}
								}
							}
							// Children of a topicref or book section can hold further topicrefs,
							// so the walk descends after handling the entry itself. Entries whose
							// format is not a DITA type are skipped together with their children.
							ParseDitaMapLinks(node, mapFile);
						}
					}
				}
			}
		}

		#endregion Parsing

		#region File Operations

		/// <summary>
		/// Copies a top-level Ditamap including any files that it references into the specified URL
		/// </summary>
		/// <param name="outfolder"></param>
		public void CopyTo(IUrl outfolder)
		{	
			CopyTo(outfolder, false);
		}

		/// <summary>
		/// Copies a top-level Ditamap including any files that it references into the specified URL
		/// </summary>
		/// <param name="outfolder"></param>
		public void CopyTo(IUrl outfolder, bool ignoreMissing)
		{
			IUrl sourceBase = SourceUrl.ToFolder();
			Dictionary<IUrl, IUrl> replacedlinks = new Dictionary<IUrl, IUrl>();
			IEnumerable<IUrl> reachable;
			// With ignoreMissing, reachable files that no longer exist are dropped before copying.
			// The map walk already skips missing TOC entries, but reltable topics are not checked
			// there.
			if (ignoreMissing)
				reachable = ReachableFiles.Where(rf => rf.DoesFileExist());
			else
				reachable = ReachableFiles;

			foreach (var rl in reachable)
			{
				// Out-of-tree files go flat into "External" under a hashed name, so the new name
				// is recorded in replacedlinks, keyed by where the copies' unchanged relative links
				// now point; files under the map's folder keep their relative path and need no entry.
				IUrl outTarget;
				// Files that are not referenced from the top-level folder will be saved into an external folder
				if (sourceBase.IsPrefixOf(rl))
					outTarget = rl.ToReplacedPrefix(sourceBase, outfolder);
				else
				{
					outTarget = outfolder.AddFolder("External");
					outTarget = outTarget.AddFile(rl.HashedUrlName);
					replacedlinks[rl.ToRelative(sourceBase).ToAbsolute(outfolder)] = outTarget;
				}
				//--
				FileSystem.Shared.CopyFile(rl, outTarget);
				// The copy is made writable, as copied files may carry a read-only flag that would
				// block the later link rewrite.
				FileSystem.Shared.SetReadOnly(outTarget, false);
			}

			// The map is placed directly in outfolder, so relative links to files that kept their
			// path under the map's folder still resolve.
			FileSystem.Shared.CopyFileToFolder(SourceUrl, outfolder);

			// Update the copies based on their new location in the file system, so the sources stay as they are
			new DitamapDitaXmlFile(SourceUrl.ToReplacedPrefix(sourceBase, outfolder)).UpdateLinks(replacedlinks);
		}
		#endregion File Operations

		#region Links

		/// <summary>
		/// Iterates through all the references and replaces them as specified in the dictionary where
		/// the key is the original link and the value the replacement
		/// </summary>
		/// <param name="newlinks"></param>
		/// <returns></returns>
		public override int UpdateLinks(IDictionary<IUrl, IUrl> newlinks)
		{
			if (newlinks == null || newlinks.Count == 0) return 0;
			int countReplacements = base.UpdateLinks(newlinks);
			//--

			mReachableFiles = null;
			foreach (Url u in ReachableFiles)
			{
				// A missing reltable topic, left out of a copy with ignoreMissing, has nothing to update.
				if (Url.IsDitaFileExtension(u.Extension) && u.DoesFileExist())
				{
					DitaXmlFile dxf = new DitaXmlFile();
					dxf.Load(u);
					// Each reachable file resolves its own href values against its own location,
					// so a link is replaced only where it resolves to the same key as in the
					// dictionary.
					countReplacements += dxf.UpdateLinks(newlinks);
				}
			}

			return countReplacements;
		}
		#endregion Links
	}
	#endregion DitamapDitaXmlFile

	#region DitaXmlFile

	/// <summary>
	/// Represents a DITA document, anyone of the basic types derived from it
	/// </summary>
	public class DitaXmlFile : XmlFile
	{
		/// <summary>
		/// Topic is the default for files built through the plain constructors, for example when a
		/// reachable file is loaded during link updates.
		/// </summary>
		private DitaFileType mFileType = DitaFileType.Topic;

		#region Properties

		/// <summary>
		/// The body tag within the document where the content of the document is placed
		/// </summary>
		public virtual string BodyTag
		{
			// A topic uses "body". Derived types override this, and return null where there is no
			// single body element.
			get { return "body"; }
		}


		/// <summary>
		/// The type of DITA file this is
		/// </summary>
		public DitaFileType FileType
		{
			get { return mFileType; }
			set { mFileType = value; }
		}

		#endregion Properties

		#region Construction

		/// <summary>
		/// Constructs the empty derived DITA file
		/// </summary>
		/// <param name="xml"></param>
		public DitaXmlFile(string xml) : base(xml)
		{

		}

		/// <summary>
		/// Empty
		/// </summary>
		public DitaXmlFile()
		{
		}

		#endregion Construction

		#region Links

		/// <summary>
		/// Iterates through all the references and replaces them as specified in the dictionary where
		/// the key is the original link and the value the replacement
		/// </summary>
		/// <param name="newlinks"></param>
		/// <returns></returns>
		public virtual int UpdateLinks(IDictionary<IUrl, IUrl> newlinks)
		{

			// Every descendant with an href counts, whatever its element name, so map entries and
			// links inside topics are handled alike.
			XmlNodeList links = XmlNodeWrapper.LookupDescendantsWithAttribute(Root, null, "href");
			// An empty result leaves the file unsaved and reports no replacements.
			if (links == null) return 0;
			int countReplacements = 0;
			foreach (XmlNode node in links)
			{
				// The href is resolved against this file's location before the lookup, so the
				// dictionary keys must be resolved URLs. Nodes without a matching key are left
				// untouched.
				IUrl u = node.GetAttributeUrl("href", SourceUrl);
				if (u != null && newlinks.ContainsKey(u))
				{
					var newlink = newlinks[u];
					node.SetAttribute("href", SourceUrl, newlink);
					countReplacements++;
				}
			}
			// The file is written back only when at least one link changed, so unchanged files
			// keep their content on disk.
			if (countReplacements > 0)
			{
				Save();
			}
			return countReplacements;
		}
		#endregion Links
	}

	#endregion DitaXmlFile
}

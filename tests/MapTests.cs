/*
 * Tests for map and topic files: the skeleton each file type generates, walking the topics a map
 * reaches, relationship tables, copying a map with everything it reaches to a new folder, and
 * rewriting links in place. Each test owns a temporary workspace that is disposed after it, writes
 * its inputs as text and reads the results back as XML. The shared topic and relationship-table
 * strings are reused across tests, so paths such as m/a.dita resolve the same way in each.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml;
using TELTATRO.CoreKit;
using Xunit;

namespace TELTATRO.DitaKit.Tests
{
	public class MapTests : IDisposable
	{
		/// <summary>
		/// A minimal concept topic with a doctype, written wherever a test needs a file to exist.
		/// </summary>
		private const string Topic = "<?xml version=\"1.0\"?><!DOCTYPE concept PUBLIC \"-//OASIS//DTD DITA Concept//EN\" \"concept.dtd\"><concept id=\"c\"><title>T</title></concept>";
		/// <summary>
		/// One row with three typed columns: the first holds a and b, the second t1 (with a
		/// navigation title) and c, the third c again. That puts c under two column types.
		/// </summary>
		private const string RelTable = "<reltable><relheader><relcolspec type=\"concept\"/><relcolspec type=\"task\"/><relcolspec type=\"reference\"/></relheader>"
			+ "<relrow><relcell><topicref href=\"a.dita\"/><topicref href=\"b.dita\"/></relcell><relcell><topicref href=\"t1.dita\" navtitle=\"Task one\"/>"
			+ "<topicref href=\"c.dita\"/></relcell><relcell><topicref href=\"c.dita\"/></relcell></relrow></reltable>";

		private Workspace w = new Workspace();

		public void Dispose()
		{
			w.Dispose();
		}

		/// <summary>
		/// Reduces addresses to paths relative to the m folder, so the expected arrays stay short
		/// and do not depend on where the workspace lives.
		/// </summary>
		private string[] Names(IEnumerable<Url> urls)
		{
			return urls.Select(u => u.ToRelative(w.U("m/")).PlainPath).ToArray();
		}

		/// <summary>
		/// Each row pairs a file class with its expected root element, body element (null where the
		/// type has none), file type and system identifier. The default constructor alone must
		/// produce a file that can be saved.
		/// </summary>
		[Theory]
		[InlineData(typeof(BookmapDitaXmlFile), "bookmap", null, DitaFileType.Bookmap, "bookmap.dtd")]
		[InlineData(typeof(CompositeDitaXmlFile), "topic", null, DitaFileType.Composite, "ditabase.dtd")]
		[InlineData(typeof(GlossaryDitaXmlFile), "glossentry", null, DitaFileType.Glossary, "glossary.dtd")]
		[InlineData(typeof(TaskDitaXmlFile), "task", "taskbody", DitaFileType.Task, "task.dtd")]
		[InlineData(typeof(ConceptDitaXmlFile), "concept", "conbody", DitaFileType.Concept, "concept.dtd")]
		[InlineData(typeof(ReferenceDitaXmlFile), "reference", "refbody", DitaFileType.Reference, "reference.dtd")]
		[InlineData(typeof(TopicDitaXmlFile), "topic", "body", DitaFileType.Topic, "topic.dtd")]
		[InlineData(typeof(DitamapDitaXmlFile), "map", null, DitaFileType.Map, "map.dtd")]
		public void FileTypes_HaveRootBodyTypeAndDoctype(Type type, string root, string body, DitaFileType fileType, string dtd)
		{
			DitaXmlFile file = (DitaXmlFile)Activator.CreateInstance(type);
			file.Save(w.U("f.xml"));

			XmlDocument d = w.Read("f.xml");
			Assert.Equal(root, d.DocumentElement.Name);
			Assert.Equal(body, file.BodyTag);
			Assert.Equal(fileType, file.FileType);
			Assert.Equal(root, d.DocumentType.Name);
			// DocType is tab-separated, and its second part must match the public identifier
			// written to the saved doctype.
			Assert.Equal(file.DocType.Split('\t')[1], d.DocumentType.PublicId);
			Assert.Equal(dtd, d.DocumentType.SystemId);
		}

		[Fact]
		public void ReachableFiles_WalkSectionsNestedMapsFromTheirFolderOnceAndRelTable()
		{
			// Every referenced topic exists except missing.dita and x.html, so those two show how
			// the walk treats absent and non-DITA targets.
			foreach (string f in "a b c d e f g h n/i t1".Split(' ')) w.Write("m/" + f + ".dita", Topic);
			w.Write("m/n/sub.ditamap", "<map><topicref href=\"i.dita\"/><topicref href=\"../main.ditamap\" format=\"ditamap\"/></map>");
			// The map mixes every structure the walk must enter: plain topicrefs, a chapter with a
			// child, frontmatter, a heading, a group, an html reference with a child, a missing
			// file with a child, a nested map and the relationship table.
			w.Write("m/main.ditamap", "<map><topicref href=\"a.dita\"/><chapter href=\"b.dita\"><topicref href=\"c.dita\"/></chapter>"
				+ "<frontmatter><topicref href=\"d.dita\"/></frontmatter><topichead><topicref href=\"e.dita\"/></topichead>"
				+ "<topicgroup><topicref href=\"f.dita\"/></topicgroup><topicref href=\"x.html\" format=\"html\"><topicref href=\"g.dita\"/></topicref>"
				+ "<topicref href=\"missing.dita\"><topicref href=\"h.dita\"/></topicref><topicref href=\"n/sub.ditamap\" format=\"ditamap\"/>" + RelTable + "</map>");

			DitamapDitaXmlFile map = new DitamapDitaXmlFile(w.U("m/main.ditamap"));
			// Document order is kept and each file appears once. The html reference and its child
			// g.dita are left out, while the missing file is dropped but its child h.dita stays.
			// i.dita resolves from the nested map's own folder, the nested map's link back to
			// main.ditamap appears once, and the relationship table adds only t1.dita, the one
			// file not already reached.
			Assert.Equal("a.dita b.dita c.dita d.dita e.dita f.dita h.dita n/sub.ditamap n/i.dita main.ditamap t1.dita".Split(' '), Names(map.ReachableFiles));

			w.Write("m/other.ditamap", "<map><topicref href=\"g.dita\"/></map>");
			// Loading another map replaces the earlier results instead of adding to them.
			map.Load(w.U("m/other.ditamap"));
			Assert.Equal(new[] { "g.dita" }, Names(map.ReachableFiles));
		}

		[Fact]
		public void RelTable_GivesRelatedAndColumnLinks()
		{
			w.Write("m/main.ditamap", "<map>" + RelTable + "</map>");
			DitaRelTableWrapper table = new DitaRelTableWrapper(w.U("m/main.ditamap"));
			table.Parse();

			// ReferencedTopics lists each file once in order of first appearance, so the second
			// and third c.dita are not repeated.
			Assert.Equal(new[] { "a.dita", "b.dita", "t1.dita", "c.dita" }, Names(table.ReferencedTopics.Select(u => u.ToUrl())));
			// Related links for b are the files in the other columns of its row, t1 and c, with c
			// listed once. Its own column's neighbour a is not included.
			Assert.Equal(new[] { "t1.dita", "c.dita" }, Names(table.GetRelatedLinks(w.U("m/b.dita"))));
			// Column links take the related files from the column whose type matches, and each
			// carries its navigation title as Tag.
			UrlList tasks = table.GetColumnLinks(w.U("m/a.dita"), "task");
			Assert.Equal(new[] { "t1.dita", "c.dita" }, Names(tasks));
			Assert.Equal("Task one", tasks[0].Tag);
			Assert.Equal(new[] { "c.dita" }, Names(table.GetColumnLinks(w.U("m/a.dita"), "reference")));
			// An unknown column type and a file absent from the table both give null, while
			// GetRelatedLinks for an absent file gives an empty list.
			Assert.Null(table.GetColumnLinks(w.U("m/a.dita"), "x"));
			Assert.Null(table.GetColumnLinks(w.U("m/zz.dita"), "task"));
			Assert.Empty(table.GetRelatedLinks(w.U("m/zz.dita")));
		}

		[Fact]
		public void CopyTo_KeepsPlacesMovesOutsideFilesToExternalRelinksTheCopiesAndSkipsMissing()
		{
			w.Write("m/a.dita", Topic);
			w.Write("m/sub/b.dita", Topic.Replace("<title>T</title>", "<title>T</title><xref href=\"../../ext/e.dita\"/>"));
			w.Write("m/sub/s.ditamap", "<map><topicref href=\"b.dita\"/></map>");
			w.Write("ext/e.dita", Topic);
			File.SetAttributes(Path.Combine(w.Dir, "m/a.dita"), FileAttributes.ReadOnly);
			string main = w.Write("m/main.ditamap", "<map><topicref href=\"a.dita\"/><topicref href=\"sub/s.ditamap\" format=\"ditamap\"/><topicref href=\"../ext/e.dita\"/></map>");
			// A second map reaches a missing topic only through its relationship table.
			w.Write("m/gone.ditamap", "<map><topicref href=\"../ext/e.dita\"/><reltable><relrow><relcell><topicref href=\"gone.dita\"/></relcell></relrow></reltable></map>");

			new DitamapDitaXmlFile(w.U("m/main.ditamap")).CopyTo(w.U("out"));
			DitamapDitaXmlFile gone = new DitamapDitaXmlFile(w.U("m/gone.ditamap"));
			// Without the extra flag the missing file aborts the copy with FileNotFoundException;
			// with it set, the copy completes and still relinks the external topic.
			Assert.Throws<FileNotFoundException>(() => gone.CopyTo(w.U("out2")));
			gone.CopyTo(w.U("out3"), true);
			// A file outside the map's folder is placed under External with its hashed name, a hex
			// string ending in the original extension.
			string hashed = w.U("ext/e.dita").HashedUrlName;
			Assert.Equal("External/" + hashed, w.Read("out3/gone.ditamap").At("/map/topicref/@href"));

			Assert.Matches("^[0-9a-f]+\\.dita$", hashed);
			foreach (string f in new[] { "main.ditamap", "a.dita", "sub/s.ditamap", "sub/b.dita", "External/" + hashed })
			{
				Assert.True(File.Exists(Path.Combine(w.Dir, "out", f)), f);
			}
			// Links to the external file are rewritten relative to each copy: directly from the
			// map's folder, and one level up from sub.
			Assert.Equal("External/" + hashed, w.Read("out/main.ditamap").At("/map/topicref[3]/@href"));
			Assert.Equal("../External/" + hashed, w.Read("out/sub/b.dita").At("//xref/@href"));
			// The source files keep their original links, so the copy leaves its inputs as they
			// were; the read-only attribute is not carried over to the copy.
			Assert.Contains("\"../ext/e.dita\"", File.ReadAllText(main));
			Assert.Contains("\"../../ext/e.dita\"", File.ReadAllText(Path.Combine(w.Dir, "m/sub/b.dita")));
			Assert.False(new FileInfo(Path.Combine(w.Dir, "out/a.dita")).IsReadOnly);
		}

		[Fact]
		public void UpdateLinks_ReplacesResolvedHrefsRelativelyAndSavesOnlyOnChange()
		{
			// The topic holds one link that the table will replace and one that no entry matches.
			string path = w.Write("m/sub/t.dita", Topic.Replace("<title>T</title>", "<title>T</title><xref href=\"../old.dita\"/><xref href=\"keep.dita\"/>"));
			DitaXmlFile file = new DitaXmlFile();
			file.Load(w.U("m/sub/t.dita"));
			Dictionary<IUrl, IUrl> links = new Dictionary<IUrl, IUrl> { { w.U("m/none.dita"), w.U("m/x.dita") } };

			// A table with no matching key returns zero and leaves the file text as it was.
			Assert.Equal(0, file.UpdateLinks(links));
			Assert.Contains("../old.dita", File.ReadAllText(path));
			File.SetLastWriteTimeUtc(path, new DateTime(2000, 1, 1));
			Assert.Equal(new DateTime(2000, 1, 1), File.GetLastWriteTimeUtc(path));

			// Keys are absolute addresses. ../old.dita seen from m/sub resolves to m/old.dita, and
			// the new address is written relative to m/sub as ../new/n.dita; the other link and
			// the doctype survive the rewrite.
			links[w.U("m/old.dita")] = w.U("m/new/n.dita");
			Assert.Equal(1, file.UpdateLinks(links));
			XmlDocument d = w.Read("m/sub/t.dita");
			Assert.Equal("../new/n.dita", d.At("//xref[1]/@href"));
			Assert.Equal("keep.dita", d.At("//xref[2]/@href"));
			Assert.Equal("concept", d.DocumentType.Name);
		}
	}
}

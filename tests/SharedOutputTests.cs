/*
 * Tests for content that the exporter gathers into shared resource files (variables, text popups,
 * the glossary and snippets), plus adding a resource id to a topic that is already saved. Each
 * test converts a small HTML body through the workspace and calls the matching save on the
 * exporter. It then reads back both the converted topic and the shared file.
 */
using System;
using System.IO;
using System.Xml;
using TELTATRO.CoreKit;
using Xunit;

namespace TELTATRO.DitaKit.Tests
{
	public class SharedOutputTests : IDisposable
	{
		private Workspace w = new Workspace();

		public void Dispose()
		{
			w.Dispose();
		}

		[Fact]
		public void Variables_SystemInlineOthersSharedOnceHeadingDropped()
		{
			// Variables in the System group are written inline as text. The others become conrefs
			// into a shared variables file with one id per distinct name, so both Company.Name
			// references point at variableId1.
			w.Variables["System.Title"] = "Guide";
			w.Variables["Company.Name"] = "ACME";
			// Six references yield four ph elements and two warnings with the same id, and the
			// shared file ends up with two entries.
			XmlDocument d = w.Convert("sub/a.htm", "<p><MadCap:variable name=\"System.Title\" /><MadCap:variable name=\"Company.Name\" />"
				+ "<MadCap:variable name=\"Company.Name\" /><MadCap:variable name=\"Heading.Chapter\" /><MadCap:variable name=\"Doc.Running H/F 1\" />"
				+ "<MadCap:variable name=\"Company.Missing\" /></p>");
			w.Exporter.SaveVariables();

			Assert.Equal("Guide", d.At("//p/ph[1]"));
			// The conref path climbs out of sub because the converted topic sits one folder below
			// the output root.
			Assert.Equal("../Resources/mcvars.dita#mcvars/variableId1", d.At("//p/ph[2]/@conref"));
			Assert.Equal("../Resources/mcvars.dita#mcvars/variableId1", d.At("//p/ph[3]/@conref"));
			Assert.Equal("../Resources/mcvars.dita#mcvars/variableId2", d.At("//p/ph[4]/@conref"));
			Assert.Equal(new[] { 90006, 90006 }, w.WarningIds);
			XmlDocument vars = w.Read("out/Resources/mcvars.dita");
			Assert.Equal("topic.dtd", vars.DocumentType.SystemId);
			Assert.Equal("Variables", vars.At("/topic/title"));
			Assert.Equal("ACME", vars.At("/topic/body/p/ph[@id='variableId1']"));
			Assert.Equal(2, vars.SelectNodes("//ph").Count);
		}

		[Fact]
		public void TextPopups_BodyGoesToSharedFileTopicGetsXref()
		{
			// The popup head stays in the topic as link text, and the body moves to the shared
			// popups file. The link is addressed by file, topic id and element id.
			XmlDocument d = w.Convert("a.htm", "<p><MadCap:popup><MadCap:popupHead>Head</MadCap:popupHead><MadCap:popupBody>Body text</MadCap:popupBody></MadCap:popup></p>");
			w.Exporter.SaveTextPopups();

			Assert.Equal("Head", d.At("//p/xref"));
			Assert.Equal("Resources/mcpopups.dita#mcpopups/textPopupId1", d.At("//p/xref/@href"));
			XmlDocument popups = w.Read("out/Resources/mcpopups.dita");
			Assert.Equal("Body text", popups.At("/topic/body/p/ph[@id='textPopupId1']"));
		}

		[Fact]
		public void Glossary_CreatedOnFirstEntryAndSavedOnlyWithEntries()
		{
			// Saving with no entries creates nothing, not even the output folder.
			w.Exporter.SaveGlossaryFile();
			Assert.False(Directory.Exists(Path.Combine(w.Dir, "out")));

			// Entries are numbered from 1 in the order added, and the glossary topic uses the
			// composite doctype.
			w.Exporter.AddGlossEntry("API", "Programming interface");
			w.Exporter.AddGlossEntry("CSS", "Style sheets");
			w.Exporter.SaveGlossaryFile();

			XmlDocument g = w.Read("out/Resources/mcglo1.dita");
			Assert.Equal("ditabase.dtd", g.DocumentType.SystemId);
			Assert.Equal("mcglo1", g.At("/topic/@id"));
			Assert.Equal("API", g.At("/topic/glossentry[@id='1']/glossterm"));
			Assert.Equal("Style sheets", g.At("/topic/glossentry[@id='2']/glossdef"));
		}

		[Fact]
		public void Snippets_ConrefsRecordedOnceAndSnippetTextFileConverted()
		{
			// Two block references to the same snippet record a single entry; the text snippet
			// inside a paragraph becomes a ph conref.
			XmlDocument d = w.Convert("a.htm", "<MadCap:snippetBlock src=\"Snippets/Warn.flsnp\" /><MadCap:snippetBlock src=\"Snippets/Warn.flsnp\" />"
				+ "<p><MadCap:snippetText src=\"Snippets/Name.flsnp\" /></p>");

			// The first block reference becomes a p whose conref names the snippet file, its
			// file-name topic id and the element id snippet.
			Assert.Equal("Snippets/Warn.dita#Warn/snippet", d.At("/concept/conbody/p[1]/@conref"));
			Assert.Equal("Snippets/Name.dita#Name/snippetText", d.At("//p/ph/@conref"));
			Assert.Equal(new[] { w.U("src/Snippets/Warn.flsnp") }, w.Exporter.SnippetBlockRefs);
			Assert.Equal(new[] { w.U("src/Snippets/Name.flsnp") }, w.Exporter.SnippetTextRefs);

			// Source, target and title are set on the exporter before converting the text snippet.
			// The saved result is a topic whose id is the file name, holding a ph with the
			// snippetText id.
			string path = w.Write("src/Snippets/Name.flsnp", "<html><body><p>Product X</p></body></html>");
			XmlDocument snippet = new XmlDocument();
			snippet.Load(path);
			w.Exporter.SourceUrl = w.U("src/Snippets/Name.flsnp");
			w.Exporter.TargetUrl = w.U("out/Snippets/Name.dita");
			w.Exporter.CurrentFileTitle = w.Exporter.SourceUrl.GetFileName();
			w.Exporter.ConvertSnippetTextFile(snippet);
			w.Exporter.Save(w.Exporter.TargetUrl);

			XmlDocument s = w.Read("out/Snippets/Name.dita");
			Assert.Equal("Name", s.At("/topic/@id"));
			Assert.Equal("Product X", s.At("/topic/body/p/ph[@id='snippetText']"));
		}

		[Theory]
		[InlineData("concept", "/concept/prolog/following-sibling::conbody")]
		[InlineData("task", "/task/prolog/following-sibling::taskbody")]
		[InlineData("reference", "/reference/prolog/following-sibling::refbody")]
		[InlineData("topic", "/topic/prolog/following-sibling::body")]
		public void AddTopicId_AddsResourceIdInNewPrologBeforeBody(string type, string body)
		{
			// The topic type comes from the class on the html element. AddTopicId then edits the
			// saved file, inserting a prolog with a resourceid ahead of the type's body element.
			w.Convert("a.htm", "<p>x</p>", "class=\"" + type + "\"");
			w.Exporter.AddTopicId("CSH_1", w.U("out/a.dita"));

			XmlDocument d = w.Read("out/a.dita");
			Assert.Equal(type, d.DocumentType.Name);
			Assert.Equal("CSH_1", d.At("/" + type + "/prolog/resourceid/@id"));
			Assert.NotNull(d.SelectSingleNode(body));
			// The saved file is read back after the edit to check that the doctype name is kept
			// and that the text holds no [].
			Assert.DoesNotContain("[]", File.ReadAllText(Path.Combine(w.Dir, "out/a.dita")));
		}
	}
}

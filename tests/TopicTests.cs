/*
 * Tests for converting single HTML topics to DITA: the doctype and body chosen for each topic
 * type, ids, language, tables, images, links, related topics, index entries, conditions,
 * unsupported elements and where warnings go. Each test converts an inline body with the workspace
 * helper. The helper is called with a source path, the body and optional html attributes. The
 * tests assert on the returned document and on the warning ids raised.
 */
using System;
using System.IO;
using System.Xml;
using TELTATRO.CoreKit;
using Xunit;

namespace TELTATRO.DitaKit.Tests
{
	public class TopicTests : IDisposable
	{
		private Workspace w = new Workspace();

		public void Dispose()
		{
			w.Dispose();
		}

		[Fact]
		public void ConvertTopic_WritesConceptFileWithDoctypeTitleIdAndBody()
		{
			// The title comes from the file name without its extension, and the id replaces the
			// space with an underscore.
			XmlDocument d = w.Convert("My Topic.htm", "<p>Hello world</p>");

			Assert.Equal("concept", d.DocumentType.Name);
			Assert.Equal("-//OASIS//DTD DITA Concept//EN", d.DocumentType.PublicId);
			Assert.Equal("concept.dtd", d.DocumentType.SystemId);
			Assert.Equal("My Topic", d.At("/concept/title"));
			Assert.Equal("My_Topic", d.At("/concept/@id"));
			Assert.Equal("Hello world", d.At("/concept/conbody/p"));
		}

		[Theory]
		[InlineData("class=\"task\"", "/task/taskbody/context/p")]
		[InlineData("class=\"reference\"", "/reference/refbody/section/p")]
		[InlineData("class=\"topic\"", "/topic/body/p")]
		[InlineData("class=\"cssconcept\"", "/concept/conbody/p")]
		[InlineData("", "/topic/body/p")]
		public void TopicType_ComesFromHtmlClassOrStylesheetElseTopic(string html, string path)
		{
			Assert.Equal("x", w.Convert("a.htm", "<p>x</p>", html).At(path));
		}

		[Fact]
		public void Structure_ShortdescLooseTextAndListItems()
		{
			// A div with the shortdesc class moves ahead of the body as the root's second child,
			// after title. Loose text, and text inside ul ahead of li, are wrapped into p and li,
			// and no div remains.
			XmlDocument d = w.Convert("a.htm", "<div class=\"shortdesc\">Short</div>loose<ul>item<li>li</li></ul>");

			Assert.Equal("shortdesc", d.DocumentElement.ChildNodes[1].Name);
			Assert.Equal("Short", d.At("/concept/shortdesc"));
			Assert.Equal("loose", d.At("/concept/conbody/p"));
			Assert.Equal("item", d.At("/concept/conbody/ul/li[1]"));
			Assert.Equal("li", d.At("/concept/conbody/ul/li[2]"));
			Assert.Null(d.SelectSingleNode("//div"));
		}

		[Fact]
		public void TopicId_FromHtmlIdElseTitle_DigitWarns()
		{
			// An id on the html element is used as given, with no warning. Otherwise the id is
			// built from the title; a leading digit is kept but raises one warning.
			Assert.Equal("given", w.Convert("a.htm", "", "class=\"concept\" id=\"given\"").At("/concept/@id"));
			Assert.Empty(w.Warnings);
			Assert.Equal("2_Setup_now", w.Convert("2 Setup (now).htm", "").At("/concept/@id"));
			Assert.Equal(new[] { 90008 }, w.WarningIds);
		}

		[Fact]
		public void Language_FromSourceElseNonEnglishSetting()
		{
			// An English setting adds no language attribute, a language on the source wins, and a
			// non-English setting is written on the root.
			w.Exporter.Language = "en-US";
			Assert.Null(w.Convert("a.htm", "").At("/concept/@*[name()='xml:lang']"));
			Assert.Equal("fr", w.Convert("a.htm", "", "class=\"concept\" xml:lang=\"fr\"").At("/concept/@*[name()='xml:lang']"));
			w.Exporter.Language = "de";
			Assert.Equal("de", w.Convert("a.htm", "").At("/concept/@*[name()='xml:lang']"));
		}

		[Fact]
		public void Table_TitleTgroupColspecsBodyAndSpans()
		{
			// The table has a col with a width, a caption, a header row covering three columns and
			// a body row with rowspan and colspan.
			XmlDocument d = w.Convert("a.htm", "<table><col style=\"width: 2in\" /><caption>Cap</caption><thead><tr><th colspan=\"2\">H1</th><td>H3</td></tr></thead>"
				+ "<tr><td rowspan=\"3\" style=\"text-align: center; vertical-align: top\">A</td><td colspan=\"2\">B</td></tr></table>");
			XmlNode table = d.SelectSingleNode("//table");

			// The caption becomes title ahead of tgroup. cols counts spanned columns, 2 plus 1 in
			// the head, giving three colspecs; the col width lands on the third colspec.
			Assert.Equal("title", table.FirstChild.Name);
			Assert.Equal("Cap", table.FirstChild.InnerText);
			Assert.Equal("tgroup", table.ChildNodes[1].Name);
			Assert.Equal("3", table.At("tgroup/@cols"));
			Assert.Equal(3, table.SelectNodes("tgroup/colspec").Count);
			Assert.Equal("2in", table.At("tgroup/colspec[3]/@colwidth"));
			Assert.Equal("tbody", table.SelectSingleNode("tgroup/thead").NextSibling.Name);
			XmlNode row = table.SelectSingleNode("tgroup/tbody/row");
			// rowspan 3 becomes morerows 2, since morerows counts the extra rows only. colspan 2
			// starting in column 2 becomes namest col2 to nameend col3, with no colspan left.
			// Inline text-align and vertical-align become align and valign.
			Assert.Equal("2", row.At("entry[1]/@morerows"));
			Assert.Equal("center", row.At("entry[1]/@align"));
			Assert.Equal("top", row.At("entry[1]/@valign"));
			Assert.Equal("col2", row.At("entry[2]/@namest"));
			Assert.Equal("col3", row.At("entry[2]/@nameend"));
			Assert.Null(row.At("entry[2]/@colspan"));
		}

		[Fact]
		public void Table_WithoutTheadGetsTbody_NestedTableWarns()
		{
			// Without thead, every row goes into a single tbody and nothing warns; a table nested
			// in a cell is kept but raises one warning.
			XmlDocument d = w.Convert("a.htm", "<table><tr><td>1</td></tr><tr><td>2</td></tr></table>");
			Assert.Equal(2, d.SelectNodes("/concept/conbody/table/tgroup/tbody/row").Count);
			Assert.Empty(w.Warnings);

			d = w.Convert("a.htm", "<table><tr><td><table><tr><td>in</td></tr></table></td></tr></table>");
			Assert.Equal("in", d.At("//entry/table/tgroup/tbody/row/entry"));
			Assert.Equal(new[] { 90007 }, w.WarningIds);
		}

		[Fact]
		public void Images_PlainImageAndImagemap()
		{
			// Image sources become absolute against the source folder, and title becomes alt. A
			// usemap naming no map leaves a plain image. #m1 builds an imagemap with id m1, turns
			// rectangle into rect and polygon into poly, moves href and title into an xref, and
			// removes the html map.
			XmlDocument d = w.Convert("a.htm", "<p><img src=\"pic.png\" title=\"Pic\" /><img src=\"nomap.png\" usemap=\"#none\" />"
				+ "<img src=\"m.png\" alt=\"Map\" usemap=\"#m1\" /></p><map name=\"m1\"><area shape=\"rectangle\" coords=\"0,0,9,9\" href=\"b.htm\" title=\"B\" />"
				+ "<area shape=\"polygon\" coords=\"1,2,3\" href=\"c.htm\" /></map>");

			Assert.EndsWith("/src/pic.png", d.At("//p/image[1]/@href"));
			Assert.Equal("Pic", d.At("//p/image[1]/alt"));
			Assert.EndsWith("/src/nomap.png", d.At("//p/image[2]/@href"));
			XmlNode map = d.SelectSingleNode("//imagemap");
			Assert.Equal("m1", map.At("@id"));
			Assert.Equal("Map", map.At("image/alt"));
			Assert.Equal("rect", map.At("area[1]/shape"));
			Assert.Equal("0,0,9,9", map.At("area[1]/coords"));
			Assert.Equal("b.htm", map.At("area[1]/xref/@href"));
			Assert.Equal("B", map.At("area[1]/xref"));
			Assert.Equal("poly", map.At("area[2]/shape"));
			Assert.Null(d.SelectSingleNode("//map"));
		}

		[Fact]
		public void Links_ResolvedRelativeUnresolvedAbsoluteUnsupportedDropped()
		{
			// b is converted first, so its id and anchor are known when a links to it. Resolved
			// links point at the .dita file with the topic id and, for an anchor, the element id
			// after a slash. The third link loses its href and warns once.
			w.Convert("sub/b.htm", "<p><a name=\"here\"></a>b</p>", "class=\"concept\" id=\"bid\"");
			XmlDocument d = w.Convert("a.htm", "<p><a href=\"sub/b.htm\">B</a><a href=\"sub/b.htm#here\">H</a><a href=\"m.mcmv\">M</a></p>");

			Assert.Equal("sub/b.dita#bid", d.At("//xref[1]/@href"));
			Assert.Equal("B", d.At("//xref[1]"));
			Assert.Equal("sub/b.dita#bid/here", d.At("//xref[2]/@href"));
			Assert.Null(d.At("//xref[3]/@href"));
			Assert.Equal(new[] { 90009 }, w.WarningIds);
			Assert.False(w.Exporter.UnresolvedLinks);

			// A link to a file not yet converted is written as an absolute file address to the
			// source, and sets UnresolvedLinks.
			d = w.Convert("c.htm", "<p><a href=\"later.htm\">L</a></p>");
			Assert.Equal(w.U("src/later.htm").ToString(), d.At("//xref/@href"));
			Assert.StartsWith("file:///", d.At("//xref/@href"));
			Assert.True(w.Exporter.UnresolvedLinks);
		}

		[Fact]
		public void RelatedTopics_BecomeRelatedLinksAtTheEnd()
		{
			// Related topics become a related-links element appended last, with linktext taken
			// from the element text, and raise one warning that names the source file.
			w.Convert("b.htm", "", "class=\"concept\" id=\"bid\"");
			XmlDocument d = w.Convert("a.htm", "<MadCap:relatedTopics><MadCap:relatedTopic src=\"b.htm\">Bee</MadCap:relatedTopic></MadCap:relatedTopics><p>x</p>");

			Assert.Equal("related-links", d.DocumentElement.LastChild.Name);
			Assert.Equal("b.dita#bid", d.At("/concept/related-links/linklist/link/@href"));
			Assert.Equal("Bee", d.At("/concept/related-links/linklist/link/linktext"));
			Assert.Equal(new[] { 90012 }, w.WarningIds);
			Assert.Contains("a.htm", w.Warnings[0].Message);
		}

		[Fact]
		public void Index_TermsLevelsSeeAndIndexLinks()
		{
			// The index links add see and see-also entries: Car gets see-also Vehicle, and Auto
			// gets its own term with see Car.
			w.Exporter.IndexLinkRootNode = Workspace.Xml("<IndexLinks><IndexLink Term=\"Car\" LinkedTerm=\"Vehicle\" LinkType=\"seealso\" />"
				+ "<IndexLink Term=\"Auto\" LinkedTerm=\"Car\" LinkType=\"see\" /></IndexLinks>").DocumentElement;
			// The term attribute holds entries separated by semicolons; a colon nests a level, and
			// braces hold see or seealso. The resulting indexterms go on the paragraph, not inside
			// b.
			XmlDocument d = w.Convert("a.htm", "<p>x<b><MadCap:keyword term=\"Car; Paint:Color{see Colour}; Hue{seealso Tint}\" /></b></p>");

			XmlNode p = d.SelectSingleNode("//conbody/p");
			Assert.Equal("Vehicle", p.At("indexterm[1]/index-see-also"));
			Assert.Equal("Car", p.At("indexterm[2]/index-see"));
			Assert.Equal("Auto", p.SelectSingleNode("indexterm[2]").FirstChild.Value);
			Assert.Equal("Colour", p.At("indexterm[3]/indexterm/index-see"));
			Assert.Equal("Color", p.SelectSingleNode("indexterm[3]/indexterm").FirstChild.Value);
			Assert.Equal("Tint", p.At("indexterm[4]/index-see-also"));
			Assert.Null(d.SelectSingleNode("//b/indexterm"));
		}

		[Fact]
		public void Conditions_BecomeFilterAttributes()
		{
			// Conditions split on commas into group.value pairs. Values of one group join with
			// spaces, and the Default pair adds no attribute, leaving exactly two.
			XmlDocument d = w.Convert("a.htm", "<p MadCap:conditions=\"audience.Expert, platform.Linux, Default.Print, audience.Admin\">x</p>");

			Assert.Equal("Expert Admin", d.At("//p/@audience"));
			Assert.Equal("Linux", d.At("//p/@platform"));
			Assert.Equal(2, d.SelectSingleNode("//p").Attributes.Count);
		}

		[Fact]
		public void UnsupportedContent_WarnsOncePerFileAndKeepsWhatDitaHas()
		{
			// Eight unsupported elements yield six warnings with one id. What DITA can hold
			// survives: the toggler text as a span, the boolean and state spans as elements
			// carrying their values as attributes, and the dropdown's paragraph flattened into the
			// body.
			XmlDocument d = w.Convert("a.htm", "<p><MadCap:concept /><MadCap:conceptLink /><MadCap:keywordLink /><MadCap:shortcut /><MadCap:tocProxy />"
				+ "<MadCap:tocProxy /><MadCap:toggler>Tog</MadCap:toggler><span class=\"boolean\">true</span><span class=\"state\" name=\"n\">on</span></p>"
				+ "<div><MadCap:dropDown><MadCap:dropDownBody><p>flat</p></MadCap:dropDownBody></MadCap:dropDown></div>");

			Assert.Equal(new[] { 90013, 90013, 90013, 90013, 90013, 90013 }, w.WarningIds);
			Assert.Equal("Tog", d.At("//p/span"));
			Assert.Equal("true", d.At("//p/boolean/@state"));
			Assert.Equal("n", d.At("//p/state/@name"));
			Assert.Equal("on", d.At("//p/state/@value"));
			Assert.Equal("flat", d.At("/concept/conbody/p[2]"));
		}

		[Fact]
		public void Warnings_GoToExecContextWithoutLogger()
		{
			// Console.Error is swapped for a string writer and restored in finally, so a failing
			// conversion cannot leave later tests writing into it. With Logger null, the warning's
			// id and file name go there.
			StringWriter error = new StringWriter();
			TextWriter old = Console.Error;
			Console.SetError(error);
			try
			{
				w.Exporter.Logger = null;
				w.Convert("a.htm", "<MadCap:concept />");
			}
			finally
			{
				Console.SetError(old);
			}
			Assert.Contains("90013", error.ToString());
			Assert.Contains("a.htm", error.ToString());
		}
	}
}

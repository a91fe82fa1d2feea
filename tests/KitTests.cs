/*
 * Unit tests pin down the shared helpers: address equality, relative paths and renaming, string
 * lists, stylesheet lookup, index marker parsing and the snapshot lists returned by the XML
 * lookups. Each test builds its inputs inline and asserts exact outputs, so a change in any
 * helper's normalisation shows up as a mismatched string. Only the stylesheet test touches the
 * disk, through a disposable workspace.
 */
using System;
using System.Collections.Generic;
using System.Xml;
using TELTATRO.CoreKit;
using TELTATRO.CssKit;
using TELTATRO.XmlKit;
using Xunit;

namespace TELTATRO.DitaKit.Tests
{
	public class KitTests
	{
		/// <summary>
		/// Parses text that may be absolute, rooted or relative with default options; the tests go
		/// through it so every address shares one set of parse rules.
		/// </summary>
		private static Url U(string text)
		{
			return new Url(text, UrlParseOptions.Default, UriKind.RelativeOrAbsolute);
		}

		[Fact]
		public void Url_EqualityKeepsFragmentsAndJoinsFileForms()
		{
			// The two keys differ only by fragment. The lookups below show that the fragment takes
			// part in equality, while a file: form with a ../ step and a folder joined with a
			// relative name find the same keys as the rooted spellings.
			Dictionary<IUrl, int> map = new Dictionary<IUrl, int> { { U("/d/a.htm"), 1 }, { U("/d/a.htm#sec"), 2 } };

			Assert.Equal(1, map[U("file:///d/x/../a.htm")]);
			Assert.Equal(2, map[new Url(U("/d/"), "a.htm#sec")]);
			Assert.False(map.ContainsKey(U("/d/a.htm#other")));
			// Escaped spaces stay escaped in the string form but are unescaped in PlainPath, and
			// an http address is left unchanged when made absolute against a local folder.
			Assert.Equal("file:///d/My%20File.htm", U("/d/My%20File.htm").ToString());
			Assert.Equal("/d/My File.htm", U("file:///d/My%20File.htm").PlainPath);
			Assert.Equal("http://x.org/a?b#c", U("http://x.org/a?b#c").ToAbsolute(U("/d/")).ToString());
		}

		[Fact]
		public void Url_RelativePathsClimbAndKeepFragments()
		{
			// ToRelative keeps the fragment. ToRelativeFile measures from the file's folder, so
			// from /d/x/y/a.dita two steps up reach /d before descending into r.
			Assert.Equal("sub/b.dita#t1", U("/d/sub/b.dita#t1").ToRelative(U("/d")).ToString());
			Assert.Equal("../../r/c.dita", U("/d/r/c.dita").ToRelativeFile(U("/d/x/y/a.dita")).ToString());
			Assert.Equal("/d/x/b.htm", new Url(U("/d/x/y.htm").ToFolder(), "b.htm").PlainPath);
			// Joining a null name to a folder gives the folder itself with a trailing slash.
			Assert.Equal("/d/", new Url(U("/d"), null).PlainPath);
			Assert.Equal("/d/Resources/m.dita", U("/d").AddFolder("Resources").AddFile("m.dita").PlainPath);
		}

		[Fact]
		public void Url_FragmentExtensionAndFileName()
		{
			// Setting Extension swaps only the extension, and GetFileName gives the bare name
			// without its extension, which becomes the fragment. A leading # given to Fragment is
			// returned as written.
			Url u = U("s/Name.flsnp");
			u.Extension = "dita";
			u.Fragment = u.GetFileName();
			Assert.Equal("s/Name.dita#Name", u.ToString());
			u.Fragment = "#x";
			Assert.Equal("#x", u.Fragment);
			u.Fragment = null;
			Assert.Null(u.Fragment);
			// Extension matching ignores case: MCMV matches mcmv.
			Assert.True(U("/a.MCMV").HasExtensionIn(new StringList("mcmv")));
			Assert.True(Url.IsDitaFileExtension("ditamap"));
			Assert.False(Url.IsDitaFileExtension("html"));
		}

		[Fact]
		public void Url_PrefixReplacementAndStableHashedName()
		{
			// IsPrefixOf compares whole folder steps, so /m is not a prefix of /mx.
			Assert.True(U("/m").IsPrefixOf(U("/m/s/a.dita")));
			Assert.False(U("/m").IsPrefixOf(U("/mx/a.dita")));
			Assert.Equal("/o/s/a.dita", U("/m/s/a.dita").ToReplacedPrefix(U("/m"), U("/o")).PlainPath);
			// The hashed name is fixed for a given address, so this literal breaks if the hashing
			// changes; other folders give other names.
			Assert.Equal("492285763239521e.dita", U("/x/e.dita").HashedUrlName);
			Assert.NotEqual(U("/y/e.dita").HashedUrlName, U("/x/e.dita").HashedUrlName);
		}

		[Fact]
		public void Strings_SplitTrimJoinAndAlphaNumeric()
		{
			// Splitting on commas trims each item and drops the empty item between the two commas.
			StringList list = new StringList(" p, note ,, lq", ',', false);
			Assert.Equal(new[] { "p", "note", "lq" }, list);
			// AddUnique skips the repeated a, and ToString joins the items with the separator
			// given to the constructor.
			StringList joined = new StringList(' ', false);
			joined.AddUnique("a");
			joined.AddUnique("b");
			joined.AddUnique("a");
			Assert.Equal("a b", joined.ToString());
			// In this example the space and the " (" run each become one underscore, and the
			// closing parenthesis leaves nothing.
			Assert.Equal("My_Topic_v2", "My Topic (v2)".ToAlphaNumericString("_"));
			string group, name;
			// Only the first dot splits: the group is System and the rest, dots included, is the
			// name.
			VariableFormatter.SplitLongVariable("System.Title.Long", out group, out name);
			Assert.Equal(new[] { "System", "Title.Long" }, new[] { group, name });
		}

		[Fact]
		public void Css_MostSpecificLaterRuleWinsPrefixedElementsMatch()
		{
			using (Workspace w = new Workspace())
			{
				// The rules cover cascade order and specificity: p.c beats .c and p, a later p
				// overrides an earlier one, and the rule inside the comment is ignored. The
				// namespaced xref selector matches the colon-prefixed name, while the
				// pseudo-class, descendant and media-scoped rules do not register.
				w.Write("s.css", "p { x: el; } .c { x: cls; } p.c { x: both; } p { x: el2; } /* p.c { x: comment; } */ MadCap|xref { x: mc; }"
					+ " a:hover, div p { x: complex; } @media print { p.c { x: media; } }");
				CssComputedStylesheet css = new CssComputedStylesheet(w.U("s.css"));

				// The class argument is a space-separated list, so "d c" carries class c.
				Assert.Equal("both", css.LookupString("p", "d c", "x"));
				Assert.Equal("cls", css.LookupString("div", "c", "x"));
				Assert.Equal("el2", css.LookupString("p", null, "x"));
				Assert.Equal("mc", css.LookupString("MadCap:xref", null, "x"));
				Assert.Null(css.LookupString("a", null, "x"));
				Assert.Null(css.LookupString("p", null, "y"));
			}
			// The inline style is parsed with spaces around the colon and semicolon tolerated; an
			// element without a style still yields a ruleset, and its lookups return null.
			XmlNode node = Workspace.Xml("<td style=\"width: 2in ; text-align:left\"/>").DocumentElement;
			Assert.Equal("left", CssRulesetItem.SafeCreate(node).LookupString("text-align", false));
			Assert.Null(CssRulesetItem.SafeCreate(node.OwnerDocument.CreateElement("td")).LookupString("width", false));
		}

		[Fact]
		public void Xml_IndexMarkersAndSnapshotLookups()
		{
			string reference;
			IndexKeywordReference kind;
			// The braces hold see or seealso and a target. Parse returns the term before them and
			// outputs the target and the kind.
			Assert.Equal("Color", XmlIndexKeywordWrapper.Parse("Color{see Colour}", out reference, out kind));
			Assert.Equal(new object[] { "Colour", IndexKeywordReference.See }, new object[] { reference, kind });
			XmlIndexKeywordWrapper.Parse("Hue{seealso Tint}", out reference, out kind);
			Assert.Equal(new object[] { "Tint", IndexKeywordReference.SeeAlso }, new object[] { reference, kind });

			// Only elements that carry an href count, at any depth, so the bare a inside b is
			// skipped.
			XmlNode root = Workspace.Xml("<r><a href=\"1\"/><b><a/><a href=\"2\"/></b></r>").DocumentElement;
			XmlNodeList links = XmlNodeWrapper.LookupDescendantsWithAttribute(root, null, "href");
			Assert.Equal(2, links.Count);
			// Clearing the root leaves the earlier list intact because it is a snapshot, while a
			// new lookup sees the emptied tree.
			root.RemoveAll();
			Assert.Equal("2", links[1].GetAttributeString("href"));
			Assert.Equal(0, root.LookupDecendants("a").Count);
		}
	}
}

using System;
using System.Collections.Generic;
using System.IO;
using System.Text.RegularExpressions;
using System.Xml;

using TELTATRO.CoreKit;
using TELTATRO.XmlKit;

namespace TELTATRO.CssKit
{
	#region CssRulesetItem

	/// <summary>
	/// The declarations of one rule or one inline style
	/// </summary>
	public class CssRulesetItem
	{
		private Dictionary<string, string> mDeclarations = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

		/// <summary>
		/// Parses "property: value; ..." declarations
		/// </summary>
		internal CssRulesetItem(string declarations)
		{
			foreach (string declaration in declarations.Split(';'))
			{
				int colon = declaration.IndexOf(':');
				if (colon > 0)
				{
					mDeclarations[declaration.Substring(0, colon).Trim()] = declaration.Substring(colon + 1).Trim();
				}
			}
		}

		/// <summary>
		/// The declarations of the node's inline style; an empty set without one
		/// </summary>
		public static CssRulesetItem SafeCreate(XmlNode node)
		{
			return new CssRulesetItem(node.GetAttributeString("style") ?? "");
		}

		/// <summary>
		/// The property's value, or null. The reserved flag has no effect.
		/// </summary>
		public string LookupString(string property, bool reserved)
		{
			string value;
			return mDeclarations.TryGetValue(property, out value) ? value : null;
		}
	}

	#endregion CssRulesetItem

	#region CssComputedStylesheet

	/// <summary>
	/// The rules of a stylesheet with simple selectors (el, .class, el.class; a prefix is written
	/// MadCap|xref), looked up by element and class
	/// </summary>
	public class CssComputedStylesheet
	{
		private static Regex smRule = new Regex(@"([^{}@]*)\{([^{}]*)\}");
		private static Regex smSelector = new Regex(@"^([A-Za-z][\w|-]*)?(?:\.([\w-]+))?$");

		private List<Rule> mRules = new List<Rule>();

		/// <summary>
		/// Reads the rules of the stylesheet file; comments and at-rules are skipped
		/// </summary>
		public CssComputedStylesheet(IUrl file)
		{
			string text = Regex.Replace(File.ReadAllText(file.ToFileSystemPath()), @"/\*.*?\*/", "", RegexOptions.Singleline);
			text = Regex.Replace(text, @"@[^{;]*(;|\{([^{}]*\{[^{}]*\})*[^{}]*\})", "");
			foreach (Match rule in smRule.Matches(text))
			{
				CssRulesetItem declarations = new CssRulesetItem(rule.Groups[2].Value);
				foreach (string selector in rule.Groups[1].Value.Split(','))
				{
					Match simple = smSelector.Match(selector.Trim());
					if (simple.Success && simple.Length > 0)
					{
						mRules.Add(new Rule(simple.Groups[1].Value.Replace('|', ':'), simple.Groups[2].Value, declarations));
					}
				}
			}
		}

		/// <summary>
		/// The property's value from the most specific matching rule (el.class, then .class, then
		/// el; a later rule wins among equals), or null
		/// </summary>
		public string LookupString(string element, string cssClass, string property)
		{
			string[] classes = (cssClass ?? "").Split(' ', StringSplitOptions.RemoveEmptyEntries);
			string found = null;
			int best = 0;
			foreach (Rule rule in mRules)
			{
				bool elementMatches = rule.mElement.Length == 0 || string.Equals(rule.mElement, element, StringComparison.OrdinalIgnoreCase);
				bool classMatches = rule.mClass.Length == 0 || Array.IndexOf(classes, rule.mClass) >= 0;
				string value = rule.mDeclarations.LookupString(property, false);
				int specificity = (rule.mClass.Length > 0 ? 2 : 0) + (rule.mElement.Length > 0 ? 1 : 0);
				if (elementMatches && classMatches && value != null && specificity >= best)
				{
					found = value;
					best = specificity;
				}
			}
			return found;
		}

		private class Rule
		{
			public string mElement;
			public string mClass;
			public CssRulesetItem mDeclarations;

			public Rule(string element, string cssClass, CssRulesetItem declarations)
			{
				mElement = element;
				mClass = cssClass;
				mDeclarations = declarations;
			}
		}
	}

	#endregion CssComputedStylesheet
}

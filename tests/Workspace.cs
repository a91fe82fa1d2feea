/*
 * Test fixture that gives each test its own temporary folder, holding a generated stylesheet, with
 * a DitaTopicExporter wired to use the fixture itself as logger and variable source. Convert wraps
 * a body fragment in an HTML page under src/, runs the exporter on it, saves the result under out/
 * and reads the saved file back. Logged warnings collect in Warnings, and LookupVariable answers
 * from Variables. Dispose deletes the whole folder.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml;
using TELTATRO.CoreKit;
using TELTATRO.CssKit;
using TELTATRO.DitaKit;
using TELTATRO.XmlKit;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace TELTATRO.DitaKit.Tests
{
	/// <summary>
	/// A temporary source and output folder with an exporter set up as a caller does it
	/// </summary>
	public class Workspace : ILogController, IVariableSource, IDisposable
	{
		/// <summary>
		/// Maps HTML elements to DITA types through mc-dita-type, with an extra print-media rule
		/// that maps p to note.
		/// </summary>
		public const string Css = "/* elements */ html.cssconcept { mc-dita-type: concept; } p, ul, ol, li, table, thead, tbody, b { mc-dita-type: p; }"
			+ " ul { mc-dita-type: ul } ol { mc-dita-type: ol } li { mc-dita-type: li } table { mc-dita-type: table } thead { mc-dita-type: thead }"
			+ " tbody { mc-dita-type: tbody } b { mc-dita-type: b } caption { mc-dita-type: title } col { mc-dita-type: colspec }"
			+ " tr { mc-dita-type: row } td, th { mc-dita-type: entry } img { mc-dita-type: image } @media print { p { mc-dita-type: note } }";

		/// <summary>
		/// Created when the fixture is constructed, so every Workspace gets a distinct folder.
		/// </summary>
		public string Dir = Directory.CreateTempSubdirectory("ditakit").FullName;
		public DitaTopicExporter Exporter = new DitaTopicExporter(new ExecContext());
		public List<LogEntry> Warnings = new List<LogEntry>();
		public Dictionary<string, string> Variables = new Dictionary<string, string>();

		public Workspace()
		{
			// Written first so the file exists before the stylesheet is built from its url below.
			Write("Styles.css", Css);
			Exporter.Logger = this;
			Exporter.VariableSource = this;
			Exporter.Stylesheet = new CssComputedStylesheet(U("Styles.css"));
			Exporter.BaseFolder = U("src/");
			Exporter.TargetFolder = U("out/");
			Exporter.IndexLinkRootNode = Xml("<IndexLinks/>").DocumentElement;
		}

		public Url U(string relative)
		{
			// Dir is absolute, so U("src/a.htm") resolves to Dir/src/a.htm.
			return new Url(Path.Combine(Dir, relative), UrlParseOptions.Default, UriKind.RelativeOrAbsolute);
		}

		public string Write(string relative, string text)
		{
			string path = Path.Combine(Dir, relative);
			// Creates parent folders such as src/ so nested relative names can be written.
			Directory.CreateDirectory(Path.GetDirectoryName(path));
			File.WriteAllText(path, text);
			return path;
		}

		public static XmlDocument Xml(string xml)
		{
			XmlDocument doc = new XmlDocument();
			doc.LoadXml(xml);
			return doc;
		}

		/// <summary> Reads a written file, keeping its DOCTYPE without fetching the DTD </summary>
		public XmlDocument Read(string relative)
		{
			XmlDocument doc = new XmlDocument();
			XmlDocumentWrapper.Load(doc, U(relative));
			return doc;
		}

		/// <summary> Writes src/NAME, converts it to out/NAME.dita and returns the written file </summary>
		public XmlDocument Convert(string name, string body, string html = "class=\"concept\"")
		{
			// For example, Convert("a.htm", "<p>x</p>") writes a page whose html element carries
			// class="concept". The MadCap namespace is declared so bodies can use MadCap:
			// prefixes, which XML loading would reject otherwise.
			string path = Write("src/" + name, "<html xmlns:MadCap=\"http://www.madcapsoftware.com/Schemas/MadCap.xsd\" " + html
				+ "><head><title>t</title></head><body>" + body + "</body></html>");
			XmlDocument source = new XmlDocument();
			source.Load(path);
			// For example, a.htm becomes out/a.dita.
			string target = "out/" + Path.ChangeExtension(name, ".dita");
			Exporter.SourceUrl = U("src/" + name);
			Exporter.TargetUrl = U(target);
			Exporter.CurrentFileTitle = Path.GetFileNameWithoutExtension(name);
			Exporter.ConvertTopic(source);
			Exporter.Save(Exporter.TargetUrl);
			// Reads back from disk, so tests check the file as saved rather than the exporter's
			// in-memory state.
			return Read(target);
		}

		public int[] WarningIds
		{
			get { return Warnings.Select(w => w.ErrorID).ToArray(); }
		}

		public void LogWarning(LogEntry e)
		{
			Warnings.Add(e);
		}

		public VariableDefinition LookupVariable(string name)
		{
			string value;
			// Unknown names yield null; known names carry their text as FormattedValue.
			return Variables.TryGetValue(name, out value) ? new VariableDefinition { FormattedValue = value } : null;
		}

		public void Dispose()
		{
			// The recursive delete also removes src/, out/ and the stylesheet.
			Directory.Delete(Dir, true);
		}
	}

	public static class XmlAssert
	{
		/// <summary> The text of the node at the XPath, or null </summary>
		public static string At(this XmlNode node, string xpath)
		{
			XmlNode found = node.SelectSingleNode(xpath);
			// Attribute and text nodes have a Value, while elements fall back to InnerText.
			return found == null ? null : found.Value ?? found.InnerText;
		}
	}
}

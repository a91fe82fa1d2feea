using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml;

using TELTATRO.CoreKit;
using TELTATRO.CssKit;
using TELTATRO.DitaKit;

namespace TELTATRO.DitaKit.Example
{
	/// <summary>
	/// Converts the XHTML topics of a folder into DITA files, as a caller of the kit does
	/// </summary>
	public static class Program
	{
		/// <summary>
		/// dotnet run --project example -- SOURCE_FOLDER OUTPUT_FOLDER
		/// </summary>
		public static int Main(string[] args)
		{
			if (args.Length != 2 || !Directory.Exists(args[0]))
			{
				Console.Error.WriteLine("usage: dotnet run --project example -- SOURCE_FOLDER OUTPUT_FOLDER");
				return 1;
			}
			string source = Path.GetFullPath(args[0]);
			string output = Path.GetFullPath(args[1]);
			DateTime started = DateTime.UtcNow;

			DitaTopicExporter exporter = new DitaTopicExporter(new ExecContext());
			string css = Path.Combine(source, "Styles.css");
			exporter.Stylesheet = new CssComputedStylesheet(ToUrl(File.Exists(css) ? css : Path.Combine(AppContext.BaseDirectory, "Styles.css")));
			exporter.BaseFolder = ToUrl(source + "/");
			exporter.TargetFolder = ToUrl(output + "/");
			string links = Path.Combine(source, "IndexLinks.xml");
			XmlDocument indexLinks = new XmlDocument();
			if (File.Exists(links)) indexLinks.Load(links);
			else indexLinks.LoadXml("<IndexLinks/>");
			exporter.IndexLinkRootNode = indexLinks.DocumentElement;
			exporter.VariableSource = new VariableFile(Path.Combine(source, "Variables.txt"));

			List<string> topics = Directory.EnumerateFiles(source, "*", SearchOption.AllDirectories)
				.Where(f => f.EndsWith(".htm") || f.EndsWith(".html")).OrderBy(f => f, StringComparer.Ordinal).ToList();
			List<string> unresolved = topics.Where(f => Convert(exporter, source, output, f, false)).ToList();
			foreach (string topic in unresolved) Convert(exporter, source, output, topic, false);
			foreach (Url snippet in exporter.SnippetTextRefs.ToList()) Convert(exporter, source, output, snippet.ToFileSystemPath(), true);

			exporter.SaveVariables();
			exporter.SaveTextPopups();
			exporter.SaveGlossaryFile();
			foreach (string shared in new[] { "mcvars.dita", "mcpopups.dita", "mcglo1.dita" })
			{
				string path = Path.Combine(output, "Resources", shared);
				if (File.Exists(path) && File.GetLastWriteTimeUtc(path) >= started) Console.WriteLine(path);
			}
			return 0;
		}

		/// <summary>
		/// Converts one file to the same relative path with .dita under the output folder, and
		/// tells whether links were left unresolved
		/// </summary>
		private static bool Convert(DitaTopicExporter exporter, string source, string output, string file, bool snippet)
		{
			string target = Path.ChangeExtension(Path.Combine(output, Path.GetRelativePath(source, file)), ".dita");
			XmlDocument doc = new XmlDocument();
			doc.Load(file);
			exporter.SourceUrl = ToUrl(file);
			exporter.TargetUrl = ToUrl(target);
			exporter.CurrentFileTitle = Path.GetFileNameWithoutExtension(file);
			if (snippet) exporter.ConvertSnippetTextFile(doc);
			else exporter.ConvertTopic(doc);
			exporter.Save(exporter.TargetUrl);
			Console.WriteLine(target);
			return exporter.UnresolvedLinks;
		}

		private static Url ToUrl(string path)
		{
			return new Url(path, UrlParseOptions.Default, UriKind.Absolute);
		}
	}

	/// <summary>
	/// The variables of a text file, one "Group.Name=Value" a line
	/// </summary>
	public class VariableFile : IVariableSource
	{
		private Dictionary<string, string> mValues = new Dictionary<string, string>();

		/// <summary>
		/// Reads the file when there is one
		/// </summary>
		public VariableFile(string path)
		{
			if (!File.Exists(path)) return;
			foreach (string line in File.ReadAllLines(path))
			{
				int equals = line.IndexOf('=');
				if (equals > 0) mValues[line.Substring(0, equals).Trim()] = line.Substring(equals + 1).Trim();
			}
		}

		/// <summary>
		/// The variable's definition, or null
		/// </summary>
		public VariableDefinition LookupVariable(string name)
		{
			string value;
			if (!mValues.TryGetValue(name, out value)) return null;
			VariableDefinition definition = new VariableDefinition();
			definition.FormattedValue = value;
			return definition;
		}
	}
}

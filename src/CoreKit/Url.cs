using System;
using System.Collections.Generic;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;

namespace TELTATRO.CoreKit
{
	#region UrlParseOptions

	/// <summary>
	/// Options for parsing the text of a Url
	/// </summary>
	public enum UrlParseOptions
	{
		Default
	}

	#endregion UrlParseOptions

	#region IUrl

	/// <summary>
	/// A file, folder or web address with an optional fragment
	/// </summary>
	public interface IUrl
	{
		/// <summary> The fragment with its leading '#', or null </summary>
		string Fragment { get; set; }
		/// <summary> The file's extension without the dot </summary>
		string Extension { get; set; }
		/// <summary> Data the caller attaches to the address </summary>
		object Tag { get; set; }
		/// <summary> The format the address is opened as </summary>
		string OpenAs { get; set; }
		/// <summary> The unescaped path without fragment </summary>
		string PlainPath { get; }
		/// <summary> A stable file name made from a hash of the full address </summary>
		string HashedUrlName { get; }
		/// <summary> The file's name without extension </summary>
		string GetFileName();
		/// <summary> True when the extension is one of the list </summary>
		bool HasExtensionIn(StringList extensions);
		/// <summary> The address resolved against the folder </summary>
		Url ToAbsolute(IUrl folder);
		/// <summary> The address as a Url </summary>
		Url ToUrl();
		/// <summary> The address without fragment </summary>
		Url ToPathOnly();
		/// <summary> The folder of the file; a folder stays itself </summary>
		Url ToFolder();
		/// <summary> The sub folder of the given name </summary>
		Url AddFolder(string name);
		/// <summary> The file of the given name in this folder </summary>
		Url AddFile(string name);
		/// <summary> The address relative to the folder </summary>
		Url ToRelative(IUrl folder);
		/// <summary> The address relative to the folder of the file </summary>
		Url ToRelativeFile(IUrl file);
		/// <summary> The path in the form of the file system </summary>
		string ToFileSystemPath();
		/// <summary> True when the file is on disk </summary>
		bool DoesFileExist();
		/// <summary> True when the other address lies under this folder </summary>
		bool IsPrefixOf(IUrl other);
		/// <summary> The address moved from under the old folder to under the new one </summary>
		Url ToReplacedPrefix(IUrl oldPrefix, IUrl newPrefix);
	}

	#endregion IUrl

	#region Url

	/// <summary>
	/// A file, folder or web address with an optional fragment. A folder ends with '/'. Two Urls
	/// are equal when their full addresses, fragments included, are equal.
	/// </summary>
	public class Url : IUrl
	{
		private static Regex smWebScheme = new Regex("^[A-Za-z][A-Za-z0-9+.-]+:");

		private string mPath = "";
		private string mFragment = null;
		private bool mIsWeb = false;
		private object mTag = null;
		private string mOpenAs = null;

		#region Construction

		/// <summary>
		/// Parses a relative or absolute address, with an optional '#fragment'
		/// </summary>
		public Url(string text, UrlParseOptions options, UriKind kind)
		{
			int hash = text.IndexOf('#');
			string path = hash < 0 ? text : text.Substring(0, hash);
			if (hash >= 0 && hash < text.Length - 1)
			{
				mFragment = text.Substring(hash + 1);
			}

			if (path.StartsWith("file:", StringComparison.OrdinalIgnoreCase))
			{
				mPath = Normalize(new Uri(path).LocalPath.Replace('\\', '/'));
			}
			else if (smWebScheme.IsMatch(path))
			{
				mIsWeb = true;
				mPath = path;
			}
			else
			{
				mPath = Normalize(Uri.UnescapeDataString(path.Replace('\\', '/')));
			}
		}

		/// <summary>
		/// Resolves the relative address against the folder; a null address gives the folder
		/// </summary>
		public Url(IUrl folder, string relative)
		{
			Url baseUrl = folder.ToUrl();
			Url rel = relative == null ? null : new Url(relative, UrlParseOptions.Default, UriKind.RelativeOrAbsolute);
			if (rel != null && (rel.mIsWeb || rel.IsAbsolute))
			{
				mPath = rel.mPath;
				mIsWeb = rel.mIsWeb;
			}
			else
			{
				mPath = Normalize(baseUrl.FolderPath + (rel == null ? "" : rel.mPath));
				mIsWeb = baseUrl.mIsWeb;
			}
			mFragment = rel == null ? null : rel.mFragment;
		}

		/// <summary>
		/// Copies the other address
		/// </summary>
		public Url(IUrl other)
		{
			Url o = other.ToUrl();
			mPath = o.mPath;
			mFragment = o.mFragment;
			mIsWeb = o.mIsWeb;
			mTag = o.mTag;
			mOpenAs = o.mOpenAs;
		}

		private Url(string path, string fragment, bool isWeb)
		{
			mPath = isWeb ? path : Normalize(path);
			mFragment = fragment;
			mIsWeb = isWeb;
		}

		#endregion Construction

		#region Properties

		/// <summary> The fragment with its leading '#', or null; set takes it with or without '#' </summary>
		public string Fragment
		{
			get { return mFragment == null ? null : "#" + mFragment; }
			set { mFragment = string.IsNullOrEmpty(value) ? null : value.TrimStart('#'); }
		}

		/// <summary> The file's extension without the dot, or an empty string </summary>
		public string Extension
		{
			get
			{
				string name = LastSegment;
				int dot = name.LastIndexOf('.');
				return dot < 0 ? "" : name.Substring(dot + 1);
			}
			set
			{
				string ext = Extension;
				string stem = ext.Length > 0 ? mPath.Substring(0, mPath.Length - ext.Length - 1) : mPath;
				mPath = stem + "." + value;
			}
		}

		/// <summary> Data the caller attaches to the address </summary>
		public object Tag
		{
			get { return mTag; }
			set { mTag = value; }
		}

		/// <summary> The format the address is opened as </summary>
		public string OpenAs
		{
			get { return mOpenAs; }
			set { mOpenAs = value; }
		}

		/// <summary> The unescaped path without fragment </summary>
		public string PlainPath
		{
			get { return mPath; }
		}

		/// <summary> A stable file name made from a hash of the full address, with its extension </summary>
		public string HashedUrlName
		{
			get
			{
				byte[] hash = SHA256.HashData(Encoding.UTF8.GetBytes(ToString()));
				string name = Convert.ToHexString(hash, 0, 8).ToLowerInvariant();
				string ext = Extension;
				return ext.Length > 0 ? name + "." + ext : name;
			}
		}

		private bool IsAbsolute
		{
			get { return mIsWeb || Path.IsPathRooted(mPath); }
		}

		private string LastSegment
		{
			get { return mPath.Substring(mPath.LastIndexOf('/') + 1); }
		}

		private string FolderPath
		{
			get { return mPath.Length == 0 || mPath.EndsWith("/") ? mPath : mPath + "/"; }
		}

		#endregion Properties

		#region Methods

		/// <summary> True for the extensions of DITA topics and maps </summary>
		public static bool IsDitaFileExtension(string extension)
		{
			return string.Equals(extension, "dita", StringComparison.OrdinalIgnoreCase)
				|| string.Equals(extension, "ditamap", StringComparison.OrdinalIgnoreCase);
		}

		/// <summary> The file's name without extension </summary>
		public string GetFileName()
		{
			string name = LastSegment;
			int dot = name.LastIndexOf('.');
			return dot < 0 ? name : name.Substring(0, dot);
		}

		/// <summary> True when the extension is one of the list </summary>
		public bool HasExtensionIn(StringList extensions)
		{
			string ext = Extension;
			return extensions.Exists(e => string.Equals(e, ext, StringComparison.OrdinalIgnoreCase));
		}

		/// <summary> A new Url resolved against the folder; an absolute address is copied </summary>
		public Url ToAbsolute(IUrl folder)
		{
			if (IsAbsolute) return new Url(this);
			Url f = folder.ToUrl();
			return new Url(f.FolderPath + mPath, mFragment, f.mIsWeb);
		}

		/// <summary> The address as a Url </summary>
		public Url ToUrl()
		{
			return this;
		}

		/// <summary> The address without fragment </summary>
		public Url ToPathOnly()
		{
			return new Url(mPath, null, mIsWeb);
		}

		/// <summary> The folder of the file; a folder stays itself </summary>
		public Url ToFolder()
		{
			return new Url(mPath.Substring(0, mPath.LastIndexOf('/') + 1), null, mIsWeb);
		}

		/// <summary> The sub folder of the given name </summary>
		public Url AddFolder(string name)
		{
			return new Url(FolderPath + name + "/", null, mIsWeb);
		}

		/// <summary> The file of the given name in this folder </summary>
		public Url AddFile(string name)
		{
			return new Url(FolderPath + name, null, mIsWeb);
		}

		/// <summary>
		/// The address relative to the folder, climbing with "../" where needed, with its fragment
		/// </summary>
		public Url ToRelative(IUrl folder)
		{
			Url f = folder.ToUrl();
			if (mIsWeb || f.mIsWeb || !IsAbsolute || !f.IsAbsolute) return new Url(this);

			string[] from = f.FolderPath.Split('/', StringSplitOptions.RemoveEmptyEntries);
			string[] to = mPath.Split('/', StringSplitOptions.RemoveEmptyEntries);
			int max = mPath.EndsWith("/") ? to.Length : to.Length - 1;
			int common = 0;
			while (common < from.Length && common < max && from[common] == to[common]) common++;

			StringBuilder rel = new StringBuilder();
			for (int i = common; i < from.Length; i++) rel.Append("../");
			rel.Append(string.Join("/", to, common, to.Length - common));
			if (mPath.EndsWith("/") && to.Length > common) rel.Append('/');

			Url result = new Url(this);
			result.mPath = rel.ToString();
			return result;
		}

		/// <summary> The address relative to the folder of the file </summary>
		public Url ToRelativeFile(IUrl file)
		{
			return ToRelative(file.ToFolder());
		}

		/// <summary> The path in the form of the file system </summary>
		public string ToFileSystemPath()
		{
			return mIsWeb ? mPath : mPath.Replace('/', Path.DirectorySeparatorChar);
		}

		/// <summary> True when the file is on disk </summary>
		public bool DoesFileExist()
		{
			return !mIsWeb && File.Exists(ToFileSystemPath());
		}

		/// <summary> True when the other address lies under this folder </summary>
		public bool IsPrefixOf(IUrl other)
		{
			Url o = other.ToUrl();
			return o.mIsWeb == mIsWeb && FolderPath.Length > 0 && o.mPath.StartsWith(FolderPath, StringComparison.Ordinal);
		}

		/// <summary> The address moved from under the old folder to under the new one </summary>
		public Url ToReplacedPrefix(IUrl oldPrefix, IUrl newPrefix)
		{
			Url n = newPrefix.ToUrl();
			string rest = mPath.Substring(oldPrefix.ToUrl().FolderPath.Length);
			return new Url(n.FolderPath + rest, mFragment, n.mIsWeb);
		}

		/// <summary>
		/// The full address: a relative path, a file: address or a web address, escaped, with its
		/// fragment
		/// </summary>
		public override string ToString()
		{
			string path = mPath;
			if (!mIsWeb)
			{
				string[] segments = mPath.Split('/');
				for (int i = 0; i < segments.Length; i++) segments[i] = Uri.EscapeDataString(segments[i]);
				path = string.Join("/", segments);
				if (IsAbsolute) path = "file://" + (path.StartsWith("/") ? "" : "/") + path;
			}
			return mFragment == null ? path : path + "#" + mFragment;
		}

		/// <summary> Compares the full addresses, fragments included </summary>
		public override bool Equals(object obj)
		{
			IUrl other = obj as IUrl;
			return other != null && ToString() == other.ToString();
		}

		/// <summary> The hash of the full address </summary>
		public override int GetHashCode()
		{
			return ToString().GetHashCode();
		}

		/// <summary>
		/// Drops "." and empty segments and folds "name/.." away, keeping the leading and trailing '/'
		/// </summary>
		private static string Normalize(string path)
		{
			List<string> segments = new List<string>();
			foreach (string segment in path.Split('/'))
			{
				if (segment.Length == 0 || segment == ".") continue;
				if (segment == ".." && segments.Count > 0 && segments[segments.Count - 1] != "..")
				{
					segments.RemoveAt(segments.Count - 1);
				}
				else if (segment != ".." || !path.StartsWith("/"))
				{
					segments.Add(segment);
				}
			}
			string result = (path.StartsWith("/") ? "/" : "") + string.Join("/", segments);
			if (segments.Count > 0 && (path.EndsWith("/") || path.EndsWith("/.") || path.EndsWith("/..") || path == "." || path == "..")) result += "/";
			return result;
		}

		#endregion Methods
	}

	#endregion Url

	#region UrlList

	/// <summary>
	/// A list of Urls without repeats
	/// </summary>
	public class UrlList : List<Url>
	{
		/// <summary> Adds the Url unless an equal one is in the list </summary>
		public void AddUnique(Url url)
		{
			if (!Contains(url)) Add(url);
		}
	}

	#endregion UrlList
}

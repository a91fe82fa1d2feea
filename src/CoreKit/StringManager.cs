using System;

namespace TELTATRO.CoreKit
{
	/// <summary>
	/// Gives the text of a string id of a type's namespace. No string resources ship with the
	/// kits, so the text is the default that the caller gives.
	/// </summary>
	public abstract class StringManager
	{
		/// <summary>
		/// The text for the string id of the type's namespace
		/// </summary>
		public static string Get(Type type, int id, string s)
		{
			return s;
		}

		/// <summary>
		/// The text for the string id of the type's namespace for the languages of the list
		/// </summary>
		public static string Get(StringList langs, Type type, int id, string s)
		{
			return Get(type, id, s);
		}

		/// <summary>
		/// The text for the string id of the type's namespace as one line
		/// </summary>
		public static string GetSL(Type type, int id, string s)
		{
			return Get(type, id, s);
		}
	}
}

using System;
using System.Collections.Generic;

namespace TELTATRO.CoreKit
{
	/// <summary>
	/// A list of strings that prints itself joined with its separator
	/// </summary>
	public class StringList : List<string>
	{
		private char mSeparator = ',';

		#region Construction

		/// <summary>
		/// Holds the given strings
		/// </summary>
		public StringList(params string[] items) : base(items)
		{
		}

		/// <summary>
		/// Splits the text on the separator and trims each item; empty items are left out. The
		/// reserved flag has no effect.
		/// </summary>
		public StringList(string text, char separator, bool reserved) : this(separator, reserved)
		{
			AddRange(text.Split(separator, StringSplitOptions.TrimEntries | StringSplitOptions.RemoveEmptyEntries));
		}

		/// <summary>
		/// An empty list that joins with the separator. The reserved flag has no effect.
		/// </summary>
		public StringList(char separator, bool reserved)
		{
			mSeparator = separator;
		}

		#endregion Construction

		/// <summary>
		/// Adds the string unless the list holds it
		/// </summary>
		public void AddUnique(string s)
		{
			if (!Contains(s)) Add(s);
		}

		/// <summary>
		/// The items joined with the separator
		/// </summary>
		public override string ToString()
		{
			return string.Join(mSeparator, this);
		}
	}
}

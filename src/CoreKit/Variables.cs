using System.Xml;

namespace TELTATRO.CoreKit
{
	#region IVariableSource

	/// <summary>
	/// Gives the definitions of variables by their long names
	/// </summary>
	public interface IVariableSource
	{
		/// <summary> The definition of the variable "Group.Name", or null </summary>
		VariableDefinition LookupVariable(string name);
	}

	#endregion IVariableSource

	#region VariableDefinition

	/// <summary>
	/// A variable's value as its source gives it
	/// </summary>
	public class VariableDefinition
	{
		private string mFormattedValue = null;
		private IUrl mOutputFile = null;
		private XmlNode mVariableNode = null;

		/// <summary> The value as it is written out </summary>
		public string FormattedValue
		{
			get { return mFormattedValue; }
			set { mFormattedValue = value; }
		}

		/// <summary> The file that the variable is written in </summary>
		public IUrl OutputFile
		{
			get { return mOutputFile; }
			set { mOutputFile = value; }
		}

		/// <summary> The node that uses the variable </summary>
		public XmlNode VariableNode
		{
			get { return mVariableNode; }
			set { mVariableNode = value; }
		}
	}

	#endregion VariableDefinition

	#region Long names

	/// <summary>
	/// Formats variables
	/// </summary>
	public class VariableFormatter
	{
		/// <summary>
		/// Splits "System.Title" into group "System" and name "Title" at the first '.'
		/// </summary>
		public static void SplitLongVariable(string s, out string group, out string name)
		{
			SplitAtFirstDot(s, out group, out name);
		}

		internal static void SplitAtFirstDot(string s, out string first, out string rest)
		{
			int dot = s.IndexOf('.');
			first = dot < 0 ? "" : s.Substring(0, dot);
			rest = s.Substring(dot + 1);
		}
	}

	/// <summary>
	/// A file of condition tag sets
	/// </summary>
	public class ConditionTagSetFile
	{
		/// <summary>
		/// Splits "audience.Expert" into type "audience" and tag "Expert" at the first '.'
		/// </summary>
		public static void SplitLongConditionTag(string s, out string type, out string tag)
		{
			VariableFormatter.SplitAtFirstDot(s, out type, out tag);
		}
	}

	#endregion Long names
}

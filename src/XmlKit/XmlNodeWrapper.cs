using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Xml;

using TELTATRO.CoreKit;

namespace TELTATRO.XmlKit
{
	#region XmlNodeWrapper

	/// <summary>
	/// Wraps a node and gives the lookups of XmlNodeExtensions as statics
	/// </summary>
	public class XmlNodeWrapper
	{
		/// <summary> The wrapped node </summary>
		protected XmlNode mNode;

		/// <summary>
		/// Wraps the node
		/// </summary>
		public XmlNodeWrapper(XmlNode node)
		{
			mNode = node;
		}

		/// <summary> The first child element of the name, or null </summary>
		public static XmlNode LookupChild(XmlNode node, string name)
		{
			return node.LookupChild(name);
		}

		/// <summary> The first descendant element of the name, or null </summary>
		public static XmlNode LookupDecendant(XmlNode node, string name)
		{
			return node.LookupDecendant(name);
		}

		/// <summary> The attribute's value, or null </summary>
		public static string GetAttributeString(XmlNode node, string name)
		{
			return node.GetAttributeString(name);
		}

		/// <summary> Inserts the child at the index of the node's children </summary>
		public static void InsertChildAt(XmlNode node, int index, XmlNode child)
		{
			node.InsertChildAt(index, child);
		}

		/// <summary> The descendant elements of the name (null: any) with the attribute (value null: any value) </summary>
		public static XmlNodeList LookupDescendantsWithAttribute(XmlNode node, string name, string attr, string value = null)
		{
			return node.LookupDescendantsWithAttribute(name, attr, value);
		}

		/// <summary>
		/// Parses the markup and inserts it after the node
		/// </summary>
		public static void InsertAfter(XmlNode node, string xml)
		{
			XmlDocumentFragment fragment = node.OwnerDocument.CreateDocumentFragment();
			fragment.InnerXml = xml;
			node.ParentNode.InsertAfter(fragment, node);
		}
	}

	#endregion XmlNodeWrapper

	#region XmlNodeExtensions

	/// <summary>
	/// Lookups and attribute access on nodes. Names are qualified names as written; lists are
	/// snapshots taken at the call.
	/// </summary>
	public static class XmlNodeExtensions
	{
		/// <summary> The first child element of the name, or null </summary>
		public static XmlNode LookupChild(this XmlNode node, string name)
		{
			return First(node.LookupChildren(name));
		}

		/// <summary> The child elements of the name </summary>
		public static XmlNodeList LookupChildren(this XmlNode node, string name)
		{
			return Collect(node, false, name, null, null);
		}

		/// <summary> The first child element of the name whose attribute has the value, or null </summary>
		public static XmlNode LookupChildWithAttribute(this XmlNode node, string name, string attr, string value)
		{
			return First(Collect(node, false, name, attr, value));
		}

		/// <summary> The first descendant element of the name, or null </summary>
		public static XmlNode LookupDecendant(this XmlNode node, string name)
		{
			return First(node.LookupDecendants(name));
		}

		/// <summary> The descendant elements of the name, in document order </summary>
		public static XmlNodeList LookupDecendants(this XmlNode node, string name)
		{
			return Collect(node, true, name, null, null);
		}

		/// <summary> The first descendant element of the name (null: any) with the attribute (value null: any value) </summary>
		public static XmlNode LookupDescendantWithAttribute(this XmlNode node, string name, string attr, string value)
		{
			return First(node.LookupDescendantsWithAttribute(name, attr, value));
		}

		/// <summary> The descendant elements of the name (null: any) with the attribute (value null: any value) </summary>
		public static XmlNodeList LookupDescendantsWithAttribute(this XmlNode node, string name, string attr, string value)
		{
			return Collect(node, true, name, attr, value);
		}

		/// <summary> The node's index among its parent's children </summary>
		public static int GetChildIndex(this XmlNode node)
		{
			int index = 0;
			for (XmlNode sibling = node.PreviousSibling; sibling != null; sibling = sibling.PreviousSibling) index++;
			return index;
		}

		/// <summary> Inserts the child at the index; past the end it is appended </summary>
		public static void InsertChildAt(this XmlNode node, int index, XmlNode child)
		{
			if (index < node.ChildNodes.Count)
			{
				node.InsertBefore(child, node.ChildNodes[index]);
			}
			else
			{
				node.AppendChild(child);
			}
		}

		/// <summary> Appends a new element of the name and returns it </summary>
		public static XmlNode AddChild(this XmlNode node, string name)
		{
			return node.AppendChild(node.OwnerDocument.CreateElement(name));
		}

		/// <summary> The first child element of the name, added when there is none </summary>
		public static XmlNode AcquireChild(this XmlNode node, string name)
		{
			return node.LookupChild(name) ?? node.AddChild(name);
		}

		/// <summary> The attribute's value, or null </summary>
		public static string GetAttributeString(this XmlNode node, string name)
		{
			XmlAttribute attribute = node.Attributes == null ? null : node.Attributes[name];
			return attribute == null ? null : attribute.Value;
		}

		/// <summary>
		/// The attribute's value, or the default when it is missing. The reserved arguments have no
		/// effect.
		/// </summary>
		public static string GetAttributeString(this XmlNode node, string name, string defaultValue, bool reserved1, object reserved2, bool reserved3)
		{
			return node.GetAttributeString(name) ?? defaultValue;
		}

		/// <summary> The attribute's value as a number, or the default </summary>
		public static int GetAttributeInt(this XmlNode node, string name, int defaultValue)
		{
			int value;
			return int.TryParse(node.GetAttributeString(name), NumberStyles.Integer, CultureInfo.InvariantCulture, out value) ? value : defaultValue;
		}

		/// <summary> The value of the attribute MadCap:name, or null </summary>
		public static string GetMadCapAttributeString(this XmlNode node, string name)
		{
			return node.GetAttributeString("MadCap:" + name);
		}

		/// <summary> The attribute's address resolved against the file's folder, or null </summary>
		public static IUrl GetAttributeUrl(this XmlNode node, string name, IUrl file)
		{
			string value = node.GetAttributeString(name);
			return value == null ? null : new Url(file.ToFolder(), value);
		}

		/// <summary> Sets the attribute; null removes it </summary>
		public static void SetAttribute(this XmlNode node, string name, string value)
		{
			XmlElement element = (XmlElement)node;
			if (value == null)
			{
				element.RemoveAttribute(name);
			}
			else
			{
				element.SetAttribute(name, value);
			}
		}

		/// <summary> Sets the attribute to the number </summary>
		public static void SetAttribute(this XmlNode node, string name, int value)
		{
			node.SetAttribute(name, value.ToString(CultureInfo.InvariantCulture));
		}

		/// <summary> Sets the attribute to the address written relative to the file's folder </summary>
		public static void SetAttribute(this XmlNode node, string name, IUrl file, IUrl value)
		{
			node.SetAttribute(name, value.ToRelativeFile(file).ToString());
		}

		private static XmlNode First(XmlNodeList list)
		{
			return list.Count > 0 ? list[0] : null;
		}

		private static XmlNodeList Collect(XmlNode node, bool deep, string name, string attr, string value)
		{
			NodeSnapshot found = new NodeSnapshot();
			Collect(found.mNodes, node, deep, name, attr, value);
			return found;
		}

		private static void Collect(List<XmlNode> found, XmlNode node, bool deep, string name, string attr, string value)
		{
			foreach (XmlNode child in node.ChildNodes)
			{
				if (child.NodeType != XmlNodeType.Element) continue;
				string attrValue = attr == null ? null : child.GetAttributeString(attr);
				if ((name == null || child.Name == name) && (attr == null || (attrValue != null && (value == null || attrValue == value))))
				{
					found.Add(child);
				}
				if (deep) Collect(found, child, true, name, attr, value);
			}
		}

		/// <summary>
		/// A list of nodes that does not follow later changes of the document
		/// </summary>
		private class NodeSnapshot : XmlNodeList
		{
			public List<XmlNode> mNodes = new List<XmlNode>();

			public override int Count
			{
				get { return mNodes.Count; }
			}

			public override XmlNode Item(int index)
			{
				return index < mNodes.Count ? mNodes[index] : null;
			}

			public override IEnumerator GetEnumerator()
			{
				return mNodes.GetEnumerator();
			}
		}
	}

	#endregion XmlNodeExtensions
}

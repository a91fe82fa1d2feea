using System.Xml;

using TELTATRO.XmlKit;

namespace TELTATRO.DitaKit
{
  /// <summary> Provides DITA specific functions </summary>
  public class DitaNodeWrapper :
    XmlNodeWrapper
  {

    /// <summary>
    /// Adds no members of its own; it only passes the node to the base wrapper.
    /// </summary>
    public DitaNodeWrapper (
      XmlNode node
    ) :
      base (node)
    {
    }

  }

}

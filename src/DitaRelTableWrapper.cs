/*
 * Builds a lookup of related topics from the first reltable of a DITA map. The constructor loads
 * the map and finds the table, and Parse must run before any query. For each relrow, every cell
 * anchor with an href gets the links from the other cells of that row, grouped by each column's
 * type attribute in relheader. ParseRow sets the current row, cell and column fields that
 * ParseCell and ParseRelatedLinks read, so those helpers only work inside that loop.
 */
using System.Collections.Generic;
using System.Xml;

using TELTATRO.CoreKit;
using TELTATRO.XmlKit;

namespace TELTATRO.DitaKit
{
  public class DitaRelTableWrapper
  {

    /// <summary>
    /// Lazily yields each topic that anchored a cell, so it stays empty until Parse has run.
    /// </summary>
    public IEnumerable<IUrl> ReferencedTopics 
    {
      get 
      {
        foreach (IUrl topic in mRelationshipMap.Keys)
        {
          yield return topic;
        }
      }
    }

    public XmlNode RootNode
    {
      get
      {
        return mRootNode;
      }
    }

    private Dictionary<IUrl, Dictionary<string, UrlList>> mRelationshipMap = new Dictionary<IUrl, Dictionary<string, UrlList>>(); 

    private XmlNode mRootNode;

    private IUrl mSourceUrl;

    // working data for parse

    private XmlNode mCurrentCell;

    private int mCurrentColIndex;

    private XmlNode mCurrentRow;

    public DitaRelTableWrapper (
      IUrl sourceUrl
    )
    {
      mSourceUrl = sourceUrl;
      XmlDocument xmlDoc = new XmlDocument (); //Create an XML document object

      XmlDocumentWrapper.LoadWithoutDocType (xmlDoc, mSourceUrl);

      // Null when the map has no reltable, which makes Parse return without adding anything.
      mRootNode = XmlNodeWrapper.LookupDecendant (xmlDoc.DocumentElement, "reltable");
    }

    protected Url GetAbsoluteLinkPath (string href)
    {
      // Hrefs in the table are resolved against the map's own folder, not the process's working
      // directory.
      IUrl parentFolder = mSourceUrl.ToFolder ();
      return new Url (parentFolder, href);
    }

    protected string GetColumnType (int colIndex)
    {
      XmlNode relheader = XmlNodeWrapper.LookupChild (mRootNode, "relheader");

      if (relheader != null)
      {
        // The row's column index is used directly as the index into relheader's children, so the
        // header and the rows must list their columns in the same order.
        XmlNode colType = relheader.ChildNodes [colIndex];

        return XmlNodeWrapper.GetAttributeString (colType, "type");
      }
      return null;
    }

    public UrlList GetRelatedLinks (IUrl topicUrl)
    {
      UrlList uniqueLinks = new UrlList ();

      Dictionary<string, UrlList> relationshipMap = null;

      // Flattens every column for the topic into one list, so a link found in two columns appears
      // once; an unknown topic gives an empty list rather than null.
      mRelationshipMap.TryGetValue (topicUrl, out relationshipMap);

      if (relationshipMap != null)
      {
        foreach (KeyValuePair<string, UrlList> kvp in relationshipMap)
        {
          foreach (Url relTopicUrl in kvp.Value)
          {
            uniqueLinks.AddUnique (relTopicUrl);
          }
        }
      }

      return uniqueLinks;
    }

    /// <summary> Get the related topics of a certain type </summary>
    public UrlList GetColumnLinks (IUrl topicUrl, string column)
    {
      Dictionary<string, UrlList> relationshipMap = null;

      mRelationshipMap.TryGetValue (topicUrl, out relationshipMap);

      if (relationshipMap != null)
      {
        UrlList colRelatedLinks;

        if (relationshipMap.TryGetValue (column, out colRelatedLinks))
        {
          return colRelatedLinks;
        }
      }

      // Null when either the topic or that column type is unknown, unlike GetRelatedLinks.
      return null;
    }

    public void Parse ()
    {
      if (mRootNode == null)
      {
        return;
      }

      foreach (XmlNode childNode in mRootNode.ChildNodes)
      {
        if (childNode.Name == "relheader")
        {
          // Different kinds of topics are spread apart in this table
          // General tasks, failures, etc.
        }
        else if (childNode.Name == "relrow")
        {
          // One row contains all relationships for a topic
          mCurrentRow = childNode;
          ParseRow ();
        }
      }
    }

    protected void ParseCell ()
    {
      // Process anchors.  There is normally only one anchor per cell, but this
      // loops to support multiple anchors.  One anchor links to topics of the
      // type defined for the column.
      foreach (XmlNode cellTopicRef in mCurrentCell.ChildNodes)
      {

        string href = XmlNodeWrapper.GetAttributeString (cellTopicRef, "href");

        if (!string.IsNullOrEmpty (href))
        {
          Url topicUrl = GetAbsoluteLinkPath (href);

          // Indexer assignment: if an equal topic anchors another cell, the later cell's links
          // replace the earlier ones.
          mRelationshipMap [topicUrl] = ParseRelatedLinks (cellTopicRef);
        }

      }
    }

    /// <summary> Parse the topic's related links </summary>
    protected Dictionary<string, UrlList> ParseRelatedLinks (
      XmlNode topicref
    )
    {
      Dictionary<string, UrlList> relLinksMap = new Dictionary<string, UrlList> ();

      for (int colIndex = 0; colIndex < mCurrentRow.ChildNodes.Count; ++colIndex)
      {
        // Skipping the anchor's own column keeps other anchors in the same cell out of its links.
        if (colIndex != mCurrentColIndex)
        {
          UrlList innerRefTopics = new UrlList ();

          XmlNode colCell = mCurrentRow.ChildNodes [colIndex];

          foreach (XmlNode innerTopicRef in colCell.ChildNodes)
          {
            string href = XmlNodeWrapper.GetAttributeString (innerTopicRef, "href");

            if (!string.IsNullOrEmpty (href))
            {
              Url relTopicUrl = GetAbsoluteLinkPath (href);

              string linkText = XmlNodeWrapper.GetAttributeString (innerTopicRef, "navtitle");

              if (!string.IsNullOrEmpty (linkText))
              {
                relTopicUrl.Tag = linkText;
              }

              innerRefTopics.AddUnique (relTopicUrl);
            }

          }

          string linkType = GetColumnType (colIndex);

          if (!string.IsNullOrEmpty (linkType))
          {
            // Columns without a type are dropped, and when two columns share a type only the later
            // one is kept. For a row of concept, task and reference cells, an anchor in the
            // concept cell yields task and reference entries.
            relLinksMap [linkType] = innerRefTopics;
          }

        }
      }

      return relLinksMap;
    }

    // Every relrow is a row in the table.
    // We're interested in anchor element at row:col == current row:col
    protected void ParseRow ()
    {
      for (int i = 0; i < mCurrentRow.ChildNodes.Count; ++i)
      {
        // Both fields must be set before ParseCell runs, because it reads them and
        // ParseRelatedLinks uses the column index to skip the anchor's own cell.
        mCurrentCell = mCurrentRow.ChildNodes [i]; 
        mCurrentColIndex = i;

        ParseCell ();
      }
    }

  }

}

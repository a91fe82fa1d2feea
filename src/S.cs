/*
 * Binds the inherited StringManager lookups to the S type, so callers in this namespace pass only
 * an id, a string and, optionally, a language list.
 */
using TELTATRO.CoreKit;

namespace TELTATRO.DitaKit
{
  /// <summary> Strings resource for this namespace </summary>
  internal abstract class S : StringManager
  {

    public static new string Get (
      int id,
      string s
    )
    {
      return Get (typeof (S), id, s);
    }
    public static new string Get (
      StringList langs,
      int id,
      string s
    )
    {
      return Get (langs, typeof (S), id, s);
    }

    public static new string GetSL (
      int id,
      string s
    )
    {
      return GetSL (typeof (S), id, s);
    }

  }

}

/*
 * Names the kinds of DITA file the kit distinguishes.
 */
namespace TELTATRO.DitaKit
{
  public enum DitaFileType
  {
    Concept,
    Task,
    Reference,
    Glossary,
    Topic,
    Composite,
    Map,
    Bookmap
  }
}

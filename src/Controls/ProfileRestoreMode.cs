/*
 * Lists three outcomes; Cancel comes first, so it is the default value.
 */
namespace TalleTec.Controls
{
    internal enum ProfileRestoreMode { Cancel, Merge, Replace }
}

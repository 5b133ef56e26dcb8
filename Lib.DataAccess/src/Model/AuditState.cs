/*
 * Enumerates the three change kinds: added, deleted or modified.
 */
namespace Lib.Model
{
    public enum AuditState
    {
        Added,
        Deleted,
        Modified
    }
}

/*
 * Contract for snapshot-based undo and redo of pending context changes.
 */
namespace Lib.DataAccess.Interfaces
{
    public interface ISnapshotManager
    {
        void TakeSnapshot();

        void UnDo();

        void Redo();

        bool CanUndo();

        bool CanRedo();
    }
}

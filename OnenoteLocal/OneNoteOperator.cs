/*
 * Names two operations, create and open, as an internal enum.
 */
namespace OneNoteWR
{
    enum OneNoteOperator {
        Create,
        Open
    }
}

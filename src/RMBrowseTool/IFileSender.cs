/*
 * Starts a file send and reports whether it is finished, updating, in error, sending or skipped.
 */
namespace RMBrowseTool
{
    interface IFileSender
    {
        bool SendStart();

        bool IsFinished();

        bool IsUpdating();

        bool HasError();

        bool IsSending();

        bool IsSkipped();
    }
}

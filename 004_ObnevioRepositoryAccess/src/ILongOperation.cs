/*
 * Read-only view of a long operation's id, timing, progress and completion, with Refresh as its
 * only method.
 */
using System;

namespace Obnevio.RepositoryAccess
{
    public interface ILongOperation
    {
        Guid Id { get; }

        DateTime OperationBegan { get; }

        TimeSpan ElapsedTime { get; }

        int PercentComplete { get; }

        bool IsCompleted { get; }

        void Refresh();
    }
}

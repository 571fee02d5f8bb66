/*
 * Contract for writing a new batch from its creation context.
 */
namespace Hangfire.Batches.Client
{
    public interface IBatchFactory
    {
        void Create(BatchCreateContext context);
    }
}

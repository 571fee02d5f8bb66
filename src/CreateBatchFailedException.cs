/*
 * Exception that BatchJobClient throws when creating or attaching batch work fails, wrapping the
 * underlying error; the protected constructor supports runtime serialization.
 */
using System;
using System.Runtime.Serialization;
using Hangfire.Annotations;

namespace Hangfire
{
    [Serializable]
    public class CreateBatchFailedException : Exception
    {
        public CreateBatchFailedException(
            [NotNull] string message, 
            [NotNull] Exception inner)
            : base(message, inner)
        {
        }

        protected CreateBatchFailedException(SerializationInfo info, StreamingContext context) 
            : base(info, context)
        {
        }
    }
}

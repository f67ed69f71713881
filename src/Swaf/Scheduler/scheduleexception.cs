/*
 * Defines the scheduler's base exception on BaseException, forwarding each constructor, the
 * serialization one included, to its matching base constructor.
 */
using System;
using System.Runtime.Serialization;

namespace Swaf.Scheduler
{
    public class ScheduleException : BaseException
    {
        public ScheduleException()
        {
        }
        public ScheduleException(SerializationInfo info, StreamingContext context) : base(info, context) { }
        public ScheduleException(string msg) : base(msg) { }
        public ScheduleException(string msg, Exception innerException) : base(msg, innerException) { }
    }
}

/*
 * A ScheduleException subtype whose constructors, the serialization one included, forward
 * unchanged to the base, so ScheduleException handlers catch it too.
 */
using System;
using System.Runtime.Serialization;

namespace Swaf.Scheduler
{
    public class TaskNotFoundException : ScheduleException
    {
        public TaskNotFoundException()
        {
        }
        public TaskNotFoundException(SerializationInfo info, StreamingContext context) : base(info, context) { }
        public TaskNotFoundException(string msg) : base(msg) { }
        public TaskNotFoundException(string msg, Exception innerException) : base(msg, innerException) { }
    }
}

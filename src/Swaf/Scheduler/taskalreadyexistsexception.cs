/*
 * Derives from ScheduleException, so catching ScheduleException or BaseException also catches it;
 * each constructor passes its arguments straight to the matching base constructor.
 */
using System;
using System.Runtime.Serialization;

namespace Swaf.Scheduler
{
    public class TaskAlreadyExistsException : ScheduleException
    {
        public TaskAlreadyExistsException()
        {
        }
        public TaskAlreadyExistsException(SerializationInfo info, StreamingContext context) : base(info, context) { }
        public TaskAlreadyExistsException(string msg) : base(msg) { }
        public TaskAlreadyExistsException(string msg, Exception innerException) : base(msg, innerException) { }
    }
}

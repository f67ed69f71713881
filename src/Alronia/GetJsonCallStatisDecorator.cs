/*
 * Reports, as a JSON string, how long it has been since this decorator was constructed, but only
 * when its level enables it.
 */
using System;
using LitJson;

namespace Alronia
{
    public class GetJsonCallStatisDecorator : IJsonWebServiceDecorator
    {
        protected enum StatsLevel
        {
            none,
            all
        }

        protected DateTime m_startTime;
        protected string m_name;
        protected StatsLevel m_level = StatsLevel.none;
        
        
        public GetJsonCallStatisDecorator(string name, string decoValue)
        {
            m_name = name;
            // The timer starts here and is never reset, because preProcessResponse does nothing,
            // so the elapsed time counts from construction rather than from each request.
            m_startTime = DateTime.UtcNow;
            // Name matching is case-sensitive, so "All" throws, and a null decoValue throws too.
            m_level = (StatsLevel)Enum.Parse(typeof(StatsLevel), decoValue);
        }

        public string Name
        {
            get { return m_name; }
        }

        public void preProcessResponse(JsonWebServiceRequest req)
        {
        }

        public string processResponse(JsonWebServiceRequest req, JsonWebServiceResponse rsp)
        {
            DateTime utc = DateTime.UtcNow;
            if (m_level != StatsLevel.none)
            {
                JsonWriter writer = new JsonWriter();
                writer.WriteObjectStart();
                writer.WritePropertyName("elapsedTime");
                // TimeSpan.ToString uses the constant format, so 1.5 seconds is written as
                // "00:00:01.5000000".
                writer.Write((utc - m_startTime).ToString());
                writer.WriteObjectEnd();
                return writer.ToString();
            }
            // At level none the result is an empty object rather than null.
            return "{}";
        }
    }
}

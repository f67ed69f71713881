/*
 * Wraps a string read from a message as a data response. formatResults without arguments asks the
 * StringDataFormatters factory for a formatter matching the stored default pattern, passing this
 * response to it, and throws DataResponseFormatException when none results. getText and ToString
 * return the raw string.
 */
using Swaf.DataAccess;
using Swaf.Logging;
using Swaf.Logging;

namespace Swaf.DataAccess.Messaging
{
/// <summary>
/// Provides access to the data stored in a message.
/// </summary>
public class MessagingDataResponse : IDataResponse
{
    //*** variables ***
    protected string m_data;
    protected string m_defaultFormatter;

    //*** constructors/init ***
    public IClassFactory FormatterFactory
    {
        get
        {
            // Looked up through Application.globalApp on each access rather than cached.
            return Application.globalApp.factories["StringDataFormatters"];
        }
    }

    public MessagingDataResponse(string newData, string defaultFormatter)
    {
        m_data = newData;
        m_defaultFormatter = defaultFormatter;
    }

    //*** implements IDataResponse:
    public object formatResults(IDataFormatter format)
    {
        object retval = null;
        return retval;
    }

    public object formatResults()
    {
        IDataFormatter formatter =
            (IDataFormatter)FormatterFactory.createFromPattern(m_defaultFormatter, this);

        if (formatter == null)
        {
            throw new DataResponseFormatException(m_defaultFormatter);
        }

        return formatter.format();
    }

    public string getText()
    {return m_data;}

    public override string ToString()
    {
        return getText();
    }

}}

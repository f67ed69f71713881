/*
 * Holds a response body as Binary together with its MIME type.
 */
using System;
using Swaf;
using Swaf.BGuid;

namespace Alronia
{
    public class ResponseContent
    {
        public String MimeType;
        public Binary Content;

        public ResponseContent(string mimeType, Binary content) {
            Content = content;
            MimeType = mimeType;
        }
    }
}

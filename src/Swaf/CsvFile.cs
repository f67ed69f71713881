/*
 * Reads a comma-separated text file one row at a time. The constructor opens the file and at once
 * reads the first row as the column names. Later getNextCsvRow calls then return data rows, which
 * CsvRow matches to those names by position. Dispose releases the reader.
 */
using System;
using System.IO;
using System.Text;
using Swaf.BizObj;

namespace Swaf
{
    public class CsvFile : IDisposable
    {
        protected StreamReader m_streamRead;
        protected CsvRow m_colNames;
        private bool m_ownReader = true;
        public CsvFile(String fileName)
        {
            m_streamRead = File.OpenText(fileName);
            m_colNames = getNextCsvRow();
        }

        public void Dispose()
        {
            if (m_ownReader)
                m_streamRead.Dispose();
        }

        public CsvRow ColumnNames
        {
            get { return m_colNames; }
        }


        /// <summary>
        /// Parses one record character by character. A comma or line break outside quotes ends a
        /// field, a double quote toggles quoted mode, and inside quotes a doubled quote adds one
        /// literal quote. E.g. a,"b,""c"""\r\n gives the fields a and b,"c". It returns null only
        /// when the stream is already at its end; a blank line gives a row with one empty field.
        /// </summary>
        public CsvRow getNextCsvRow()
        {
            CsvRow thisRow = new CsvRow(this);
            int i = 0;
            int iRead = 0;
            bool fStartedWithQuote = false;
            StringBuilder sb = new StringBuilder();

            while ((iRead = m_streamRead.Read()) != -1)
            {
                char c = (char)iRead;
                if (c == ',' && !fStartedWithQuote)
                {
                    thisRow.Add(sb.ToString());
                    i++;
                    sb.Length = 0;
                }
                else if (c == '"' && !fStartedWithQuote)
                {
                    fStartedWithQuote = true;
                }
                else if (c == '"' && fStartedWithQuote)
                {
                    if ((ushort)m_streamRead.Peek() == '"')
                    {
                        m_streamRead.Read();
                        sb.Append(c);
                    }
                    else
                    {
                        fStartedWithQuote = false;
                    }
                }
                else if ((c == '\n' || c == '\r') && !fStartedWithQuote)
                {
                    thisRow.Add(sb.ToString());
                    i++;
                    // A second line-break character straight after the first is consumed too, so
                    // \r\n ends one row instead of leaving an empty one. Peek gives -1 at end of
                    // stream, which is not a line break.
                    c = (char)m_streamRead.Peek();
                    if (c == '\n' || c == '\r')
                        m_streamRead.Read();
                    break;
                }
                else
                {
                    sb.Append(c);
                }
            }
            // A last line without a trailing newline still yields its final field, while an empty
            // end of file yields no row.
            if (iRead == -1 && (i > 0 || sb.Length > 0))
            {
                thisRow.Add(sb.ToString());
                i++;
            }
            return (i > 0 ? thisRow : null);
        }

    }
}

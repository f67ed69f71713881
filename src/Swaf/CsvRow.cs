/*
 * Holds one parsed CSV record as a list of field strings, read by position against the owning
 * CsvFile's column names. getColumnValue finds a field by column name, and pushValuesIntoBizObj
 * copies matching fields into an IBizObj.
 */
using System;
using System.Collections.Generic;
using Swaf.BizObj;

namespace Swaf
{
    public class CsvRow : List<string>
    {
        public CsvRow(CsvFile owner)
            : base()
        {
            m_owner = owner;
        }

        protected CsvFile m_owner;

        /// <summary>
        /// True when no field passes the Cmn.IsEmpty check, which includes a row with no fields at
        /// all.
        /// </summary>
        public bool IsEmptyRow
        {
            get
            {
                bool ret = true;
                foreach (string s in this)
                {
                    if (!Cmn.IsEmpty(s))
                    {
                        ret = false;
                        break;
                    }
                }
                return ret;

            }
        }

        /// <summary>
        /// Returns the field at the index of the first column whose name compares equal,
        /// case-sensitively, or null when no column matches. A row shorter than the header throws
        /// on this[i].
        /// </summary>
        public string getColumnValue(string colName)
        {
            for (int i = 0; i < m_owner.ColumnNames.Count; i++)
                if (m_owner.ColumnNames[i].CompareTo(colName) == 0)
                    return this[i];

            return null;
        }

        /// <summary>
        /// Loops over the column count, so the row needs at least as many fields as there are
        /// columns. The "#Not-Specified#" check reads the raw field text, not the processor's
        /// result, and ignores case.
        /// </summary>
        public void pushValuesIntoBizObj(IBizObj bizObj, CsvFieldProcessor fieldProcessor)
        {
            CsvRow colNames = m_owner.ColumnNames;
            for (int i = 0; i < colNames.Count; i++)
            {
                object theValue = (fieldProcessor == null ? this[i] : fieldProcessor(colNames[i], this[i]));
                //Ignore null fields, and system fields (like _Path)
                if ( (theValue != null) &&  
                    (!Cmn.IsEmpty (colNames[i])) && (colNames[i][0] != '_') &&
                        (bizObj.containsField (colNames[i])) && (String.Compare(this[i], "#Not-Specified#", true) != 0)
                    )
                    bizObj.putValidated(colNames[i], theValue);
            }
        }



    }



}

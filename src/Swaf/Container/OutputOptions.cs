/*
 * Holds flags that choose which properties are output, plus an optional index range. The flags
 * cover dirty or new only, basic, object, list and system properties, and setOnly. The string
 * constructor sets each flag from whether its keyword appears anywhere in the text. Then the
 * presets "public" and "all" replace every flag when the text starts with them.
 */
using System;

namespace Swaf.Container
{
    public class OutputOptions
    {
        public bool DirtyOnly = false;
        public bool NewOnly = false;
        public bool GetBasic = false;
        public bool GetObjs = false;
        public bool GetLists = false;
        public bool GetSysVals = false;
        /// <summary>
        /// The field default is true, but the string constructor sets it to false unless "setOnly"
        /// appears in the text.
        /// </summary>
        public bool SetOnly = true;


        public OutputOptions(
            bool dirtyOnly,
            bool newOnly,
            bool getBasic,
            bool getObjs,
            bool getLists,
            bool getSysVals,
            bool setOnly)
        {
            this.DirtyOnly = dirtyOnly;
            this.NewOnly = newOnly;
            this.GetBasic = getBasic;
            this.GetObjs = getObjs;
            this.GetLists = getLists;
            this.GetSysVals = getSysVals;
            this.SetOnly = setOnly;
        }

        public OutputOptions(string options)
        {
            // Keywords match as case-sensitive substrings in any order. E.g.
            // "dirtyOnly,basicProperties" sets DirtyOnly and GetBasic and clears the rest. A null
            // options string throws NullReferenceException.
            DirtyOnly = ((options.IndexOf("dirtyOnly") == -1) ? false : true);
            NewOnly = ((options.IndexOf("newOnly") == -1) ? false : true);
            GetBasic = ((options.IndexOf("basicProperties") == -1) ? false : true);
            GetObjs = ((options.IndexOf("objProperties") == -1) ? false : true);
            GetLists = ((options.IndexOf("listProperties") == -1) ? false : true);
            GetSysVals = ((options.IndexOf("sysProperties") == -1) ? false : true);
            SetOnly = ((options.IndexOf("setOnly") == -1) ? false : true);

            // A preset counts only at index 0. "public" is tested first, so text starting with it
            // never reaches the "all" branch, and "all" matches any text beginning with those
            // three letters.
            if (options.IndexOf("public") == 0)
            {
                DirtyOnly = false;
                NewOnly = false;
                GetBasic = true;
                GetObjs = true;
                GetLists = true;
                GetSysVals = false;
                SetOnly = true;
            }
            else if (options.IndexOf("all") == 0)
            {
                DirtyOnly = false;
                NewOnly = false;
                GetBasic = true;
                GetObjs = true;
                GetLists = true;
                GetSysVals = true;
                SetOnly = false;
            }

        }


        /// <summary>
        /// -1 marks the start as unset, and StartIndex reports it as 0.
        /// </summary>
        protected int startIndex = -1;
        public int StartIndex
        {
            get { return ((startIndex == -1) ? 0 : startIndex); }
            set { startIndex = value; }
        }

        /// <summary>
        /// Unlike the start, EndIndex returns -1 unchanged.
        /// </summary>
        protected int endIndex = -1;
        public int EndIndex
        {
            get { return endIndex; }
            set { endIndex = value; }
        }



    }
}

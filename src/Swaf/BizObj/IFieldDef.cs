/*
 * A field of a business object type, holding its decorators and a settable processed flag.
 */
using System.Collections;
using System.Collections.Generic;
using Swaf.BizRule;
using Swaf.Container;
using Swaf.Call;

namespace Swaf.BizObj
{
    public interface IFieldDef
    {
        string bizObjType { get; }
        string name { get; }
        IList decorators { get; }
        bool processed { get; set; }

        void addDecorator(string name, string value);
    }
}

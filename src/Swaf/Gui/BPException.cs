using System;


namespace Swaf.Gui
{
    /// <summary>
    /// Defined the common exception hanlder method for business processes.  This allows the
    /// wrapping of exceptions occuring within a BP without requiring an exception handler 
    /// within the method.  
    /// 
    /// Pairs with the Bp_Exception annotation.
    /// </summary>
    public delegate void BPException(object BaseBizProcess, string origMethodName, Exception e);
}

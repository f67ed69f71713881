namespace Swaf
{
    /// <summary>
    /// A function that takes two strings.  The highest fields names and values read out of the
    /// database that represents the object being read ( the left most field name and fld value ).
    /// The function returns an object that is of the type that goes into the object for its 
    /// value.  For primitive types, the return could the boxed value or it could just be the 
    /// string that was passed in.
    /// </summary>
    public delegate object CsvFieldProcessor(string fldName, string fldValue);
}

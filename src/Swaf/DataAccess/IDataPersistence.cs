namespace Swaf.DataAccess
{
    //general purpose interface to persist and object within a given database technology
    public interface IDataPersistence
    {
        //generic save method for whatever is out there
        void save( object val, string filePath, string templ, bool overwrite);
    }
}

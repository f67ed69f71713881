namespace Articles.Gui
{
    /// <summary>
    /// A details display that can show the data a user entered in an article form.
    /// </summary>
    public interface IUserFormDisplay
    {
        void showArtFormData(object xml);
    }
}

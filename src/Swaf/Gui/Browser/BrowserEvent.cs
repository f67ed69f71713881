namespace Swaf.Gui.Browser
{
    /// <summary>Wrapper around COM object event.</summary>
    public delegate void BrowserEvent( object sender, BrowserEventArgs e );
}

/*
 * Event delegate whose only argument is the source object.
 */
namespace Swaf.Gui
{
    public delegate void BizProcEvent( object source );
}

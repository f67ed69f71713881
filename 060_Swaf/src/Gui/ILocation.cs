/*
 * Names a place in the GUI by an address string and a parent element.
 */
namespace Swaf.Gui
{
	public interface ILocation 
	{
		string locationAddress{ get;}
		object ParentElement{ get;}
	}

}

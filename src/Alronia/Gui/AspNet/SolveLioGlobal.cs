/*
 * Application class that adds nothing to AspNetGlobal.
 */
using Swaf;
using Swaf.Gui.AspNet2;

namespace Alronia.Gui.AspNet
{
public class SolveLioGlobal : AspNetGlobal
{
	public SolveLioGlobal()
	{}
}
}

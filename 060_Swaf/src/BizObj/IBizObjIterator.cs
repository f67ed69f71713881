/*
 * Hooks run before, for each element of, and after an IBizObjList in a rule context; the before
 * and after hooks receive the list by ref.
 */
using Swaf.BizRule;

namespace Swaf.BizObj
{
	/// <summary>
	/// Summary description for IBizObjIterator.
	/// </summary>
	public interface IBizObjIterator
	{
		void preIteration(IRuleContext context, ref IBizObjList baseList);
		void iterate(IRuleContext context, IBizObjList baseList, IBizObj current);
		void postIteration(IRuleContext context, ref IBizObjList baseList);
	}
}

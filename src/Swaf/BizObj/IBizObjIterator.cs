/*
 * Callbacks around a pass over a list; preIteration and postIteration may replace the list by ref.
 */
using Swaf.BizRule;

namespace Swaf.BizObj
{
    public interface IBizObjIterator
    {
        void preIteration(IRuleContext context, ref IBizObjList baseList);
        void iterate(IRuleContext context, IBizObjList baseList, IBizObj current);
        void postIteration(IRuleContext context, ref IBizObjList baseList);
    }
}

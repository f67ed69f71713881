using System.Collections.Generic;
using Swaf.BizRule;

namespace Swaf.BizObj
{
    /// <summary>
    /// An IBizObjIterator that runs each of its iterators in turn, in the order they were added.
    /// With none added it does nothing.
    /// </summary>
    public class IteratorSet : IBizObjIterator
    {
        protected List<IBizObjIterator> m_iterators = new List<IBizObjIterator>();

        public void addIterator(IBizObjIterator iterator)
        {
            m_iterators.Add(iterator);
        }

        public void preIteration(IRuleContext context, ref IBizObjList baseList)
        {
            foreach (IBizObjIterator it in m_iterators)
                it.preIteration(context, ref baseList);
        }

        public void iterate(IRuleContext context, IBizObjList baseList, IBizObj current)
        {
            foreach (IBizObjIterator it in m_iterators)
                it.iterate(context, baseList, current);
        }

        public void postIteration(IRuleContext context, ref IBizObjList baseList)
        {
            foreach (IBizObjIterator it in m_iterators)
                it.postIteration(context, ref baseList);
        }
    }
}

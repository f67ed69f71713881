/*
 * Walks the objects of a list one position at a time, giving the current object and position, the
 * bof and eof bounds, and the source list.
 */
using System;

namespace Swaf.BizObj
{
    public interface IBizObjCursor : ICloneable
    {
        bool eof { get; }
        bool bof { get; }
        int numElements { get; }
        IBizObjList Source { get; }

        IBizObj currentElement { get; }
        int currentPosition { get; }
        void moveFirst();
        void moveNext();
        void movePrevious();
        void moveLast();
        void moveTo(int pos);
    }
}

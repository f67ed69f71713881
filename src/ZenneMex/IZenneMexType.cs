using Swaf.BizObj;
using Guid = Swaf.BGuid.Guid;

namespace ZenneMex
{
    /// <summary>
    /// A kind of flow (form), created by nickname from the "ZenneMexTypes" factory.
    /// </summary>
    public interface IZenneMexType
    {
        string OptionsBizObjType { get; }
        string OptionsDisplayTemplate { get; }
        string SpecializedEditorView { get; }
        string SpecializedTakeReviewView { get; }
        Guid getNextStep(IBizObj flowTake, IBizObjList flowItems, Guid currentId, int currentIndex);
    }

    /// <summary>
    /// A kind of flow item, created by nickname from the "ZenneMexItemTypes" factory.
    /// </summary>
    public interface IZenneMexItemType
    {
        string DisplayTemplate { get; }
    }

    /// <summary>
    /// Flow type that uses the general options display and no specialized views, and steps
    /// through the flow items in list order.
    /// </summary>
    public abstract class BaseZenneMex : IZenneMexType
    {
        public abstract string OptionsBizObjType { get; }

        public virtual string OptionsDisplayTemplate
        {
            get { return "ZenneMex.Gui.AspNet.ZenneMexOptionsRWDisplay"; }
        }

        public virtual string SpecializedEditorView { get { return null; } }

        public virtual string SpecializedTakeReviewView { get { return null; } }

        /// <summary>
        /// The item after currentIndex in the list; at the last item the current id is kept.
        /// </summary>
        public virtual Guid getNextStep(IBizObj flowTake, IBizObjList flowItems, Guid currentId, int currentIndex)
        {
            int next = currentIndex + 1;
            return next < flowItems.numElements ? flowItems[next].get("id") as Guid : currentId;
        }
    }
}

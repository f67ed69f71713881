/*
 * Plain image slide type that only names its editor template and business object type, leaving all
 * body parsing and HTML building to the base class.
 */
using Swaf.BizObj;
using Swaf.Container;

namespace SlideShow
{
  public class ImageSlideType : BaseSlideType
  {
    public override string EditorDisplayTemplate
    {
      get
      {
        return "SlideShow.Gui.AspNet.ImageSlideShowSlideDetailsRWDisplay";
      }
    }

    public override string BizObjType
    {
      get
      {
        return "SimpleImageSlideShowSlide";
      }
    }

    protected override void advancedGetProperties(IBizObj slide, ref string body)
    {
    }

    protected override void advancedSetProperties(IBizObj slide, ref string body)
    {
    }  
  }
}

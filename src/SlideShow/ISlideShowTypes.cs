using System;
using Swaf.BizObj;

namespace SlideShow
{
  /// <summary>A slide type, created by nickname from the "SlideShowSlideTypes" factory.</summary>
  public interface ISlideShowSlideType
  {
    IBizObj createBizObj();
  }

  /// <summary>
  /// A slide layer type, created by nickname from the "SlideShowLayerTypes" factory: reads a layer
  /// from the slide html and writes it back.
  /// </summary>
  public interface ISlideShowLayerType
  {
    IBizObj createLayer(IBizObj slide, string layerId, string layerTitle, String otherClasses, String infoParams, String layerBody);
    String createHtml(IBizObj slide, IBizObj layer, int layerPosition);
  }
}

/*
 * Defines a slide type whose trailing body is a generated player script, built from the slide's
 * id, movie URL and dimensions each time properties are set. New objects of this type get a
 * generic file-type image as their preview picture.
 */
using System;
using Swaf.BizObj;
using Swaf.Container;

namespace SlideShow
{
  public class FlashMovieSlideType : BaseSlideType
  {
    /// <summary>
    /// Placeholders: {0} is the dashless slide id, {1} the movie URL, {2} the width, {3} the
    /// height; doubled braces produce the script's literal braces.
    /// </summary>
    protected static string s_bodyTemplate = "<div id='fl{0}' class='ksg-flashslide-player-background'></div><script language='javascript'>\r\n" +
                "                try{{AC_FL_AjaxRunContent($ntb('fl{0}'),'codebase', 'http://download.macromedia.com/pub/shockwave/cabs/flash/swflash.cab#version=9,0,0,0',\r\n" +
                "                    'width','{2}','height', '{3}','movie', '{1}','quality','high',\r\n" +
                "                    'pluginspage', 'http://www.macromedia.com/go/getflashplayer',\r\n" +
                "                    'align', 'middle','play', 'true','loop', 'true','scale', 'showall','wmode', 'transparent','devicefont', 'false',\r\n" +
                "                    'menu', 'true','allowFullScreen', 'false',\r\n" +
                "                    'allowScriptAccess','sameDomain','salign', '');}}catch(e){{}}</script>";

    public override string EditorDisplayTemplate
    {
      get
      {
        return "SlideShow.Gui.AspNet.FlashMovieSlideShowSlideDetailsRWDisplay";
      }
    }

    public override string BizObjType
    {
      get
      {
        return "FlashMovieSlideShowSlide";
      }
    }

    /// <summary>
    /// Nothing extra is read back, because the script is regenerated from fields on every set.
    /// </summary>
    protected override void advancedGetProperties(IBizObj slide, ref string body)
    {
    }

    protected override void advancedSetProperties(IBizObj slide, ref string body)
    {
      // Dashes are removed so the id forms one token; for example id "ab-cd" gives element id
      // "flabcd".
      string slideId = slide["id"].ToString();
      slideId = slideId.Replace("-", "");
      // Overwrites the remaining body, so the text after the layer end marker is always just this
      // script.
      body = string.Format(s_bodyTemplate, slideId, slide["flashUrl"], slide["flWidth"], slide["flHeight"]);
    }

    public override Swaf.BizObj.IBizObj createBizObj()
    {
      Swaf.BizObj.IBizObj obj = base.createBizObj();
      // it uses the flash file type image as the preview picture
      obj.put("primaryPicture.name", "/FileTypeImages/fla.png");
      return obj;
    }
  }
}

using System;
using System.Web;
using System.Web.UI;
using System.Web.UI.HtmlControls;
using System.Collections.Generic;

namespace Alronia.Gui.AspNet {
  public class RatingControl : UserControl {
    #region Member Variables
    /// <summary>
    /// This is the range of ratings that this rating supports.  By default it
    /// is simply "1-5".
    /// </summary>
    protected string m_ratingRange = "1-5";

    /// <summary>
    /// Holds the currently selected rating, or 0 if no rating is selected.
    /// </summary>
    protected int m_rating = 0;
    #endregion
		#region Properties
		public string RatingRange {
			get { return m_ratingRange; }
			set { m_ratingRange = value; }
		}

		public int SelectedValue {
			get { return m_rating; }
			set { m_rating = value; }
		}
		#endregion

    protected class Rating {
      public int Value;
      public string Label;

      public Rating(int val, string label) {
        Value = val;
        Label = label;
      }
    }

    protected override void Render(HtmlTextWriter writer) {
      System.Collections.Generic.List<Rating> ratingList = parseRatingRange();
      writer.Write("<div class='RatingArea'>");
      foreach (Rating rat in ratingList) {
        writer.Write("<input type='radio' name='");
        writer.Write(ClientID);
        writer.Write("' value='");
        writer.Write(rat.Value);
        writer.Write("' title='");
        // Apostrophes are encoded because the title attribute is single-quoted.
        writer.Write(rat.Label.Replace("'", "&#39;"));
        writer.Write("'");
        if (rat.Value == m_rating)
          writer.Write(" checked='checked'");
        writer.Write(" />");
      }
      writer.Write("</div>");
    }

    /// <summary>
    /// The RatingRanges string is somewhat complex.  We attempt to parse it out and turn
    /// it into a List of Rating objects.  The string is normally a range ("1-4") and as
    /// such we must parse out the start and stop values.  If the string contains commas,
    /// then we parse it into a set of values, where supplying a "=" character after
    /// the value allows us to provide a label for the value.
    /// For example:
    ///   "1=Great, 2=Good, 3=Fair, 4=Poor, 5=Terrible", which uses commas to separate
    ///   each one.  Labels are trimmed when parsing.
    /// </summary>
    /// <returns></returns>
    protected List<Rating> parseRatingRange() {
      List<Rating> ret = new List<Rating>();
      // A comma list takes precedence over a dash range, even when the labels contain dashes.
      int commaIdx = RatingRange.IndexOf(',');
      int dashIdx;

      // First try commas
      if(commaIdx != -1) {
        string[] ratings = RatingRange.Split(',');
        foreach (string ratVal in ratings) {
          string[] splits = ratVal.Split('=');
          int val = 0;
          string label = "";
          // A failed parse leaves val at 0. "1=Great, 2=Good" gives (1,"Great") and (2,"Good"); an
          // entry without "=" gets an empty label.
          if (splits.Length > 0)
            int.TryParse(splits[0], out val);
          if (splits.Length > 1)
            label = splits[1].Trim();
          ret.Add(new Rating(val, label));
        }
      }
      // Then dashes, otherwise we just return nothing
      else if ((dashIdx = RatingRange.IndexOf('-')) != -1) {
        string[] delims = RatingRange.Split('-');
        // These defaults survive only when a part is missing; a part that fails to parse sets it
        // to 0, so "x-5" yields 0 through 5.
        int start = 1, stop = 5;
        if (delims.Length > 0)
          int.TryParse(delims[0], out start);
        if (delims.Length > 1)
          int.TryParse(delims[1], out stop);
        // This is potentially start == stop, which will result in one
        // rating.
        for (int i = start; i <= stop; ++i)
          ret.Add(new Rating(i, ""));
      }
      return ret;
    }
  }
}

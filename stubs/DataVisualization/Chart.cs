// Stand-in for System.Web.DataVisualization (System.Web.UI.DataVisualization.Charting, the ASP.NET chart control),
// which Mono lacks: the types and members EvvoTo's MsChartBizObjListDisplay calls. The chart renders as an image tag
// whose PNG (a data: url) is drawn plainly with System.Drawing: each series as columns (Column), horizontal bars
// (Bar), a line (Line) or a pie (Pie) of its points, on one value scale from 0 to the largest value, and the series
// names beside it when a legend is enabled. 3D styles and custom properties (LabelStyle) are kept, not drawn.
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.Web.UI.WebControls;

namespace System.Web.UI.DataVisualization.Charting
{
	public enum RenderType { ImageTag }

	public enum SeriesChartType { Line, Bar, Column, Pie }

	public class ChartArea3DStyle
	{
		public bool Enable3D { get; set; }
		public int Inclination { get; set; }
	}

	public class ChartArea
	{
		public string Name { get; set; }
		public ChartArea3DStyle Area3DStyle { get; } = new ChartArea3DStyle();
	}

	public class ChartAreaCollection : List<ChartArea>
	{
		public ChartArea Add(string name) { var a = new ChartArea { Name = name }; Add(a); return a; }
		public ChartArea this[string name] { get { return Find(a => a.Name == name); } }
	}

	public class Legend
	{
		public string Name { get; set; }
		public bool Enabled { get; set; } = true;
	}

	public class LegendCollection : List<Legend>
	{
		public Legend Add(string name) { var l = new Legend { Name = name }; Add(l); return l; }
	}

	public class DataPoint
	{
		internal double YValue;
		public Color Color { get; set; }
	}

	public class DataPointCollection : List<DataPoint>
	{
		/// <summary>Points are drawn in the order added; the x value (a label) is not drawn.</summary>
		public void AddXY(object xValue, object yValue)
		{
			Add(new DataPoint { YValue = yValue == null ? 0 : Convert.ToDouble(yValue) });
		}
	}

	public class Series
	{
		readonly Dictionary<string, string> m_properties = new Dictionary<string, string>();

		public string Name { get; set; }
		public SeriesChartType ChartType { get; set; } = SeriesChartType.Column;
		public DataPointCollection Points { get; } = new DataPointCollection();

		/// <summary>A custom property ("LabelStyle"...).</summary>
		public string this[string name]
		{
			get { string v; m_properties.TryGetValue(name, out v); return v; }
			set { m_properties[name] = value; }
		}
	}

	public class SeriesCollection : List<Series>
	{
		public Series Add(string name) { var s = new Series { Name = name }; Add(s); return s; }
	}

	public class Chart : WebControl
	{
		static readonly Color[] s_palette = { Color.SteelBlue, Color.DarkOrange, Color.ForestGreen, Color.Firebrick, Color.MediumPurple, Color.Goldenrod };

		public RenderType RenderType { get; set; }
		public ChartAreaCollection ChartAreas { get; } = new ChartAreaCollection();
		public SeriesCollection Series { get; } = new SeriesCollection();
		public LegendCollection Legends { get; } = new LegendCollection();

		/// <summary>Gives each point without a colour its series' palette colour (a pie's points one each).</summary>
		public void ApplyPaletteColors()
		{
			for (int s = 0; s < Series.Count; s++)
				for (int p = 0; p < Series[s].Points.Count; p++)
					if (Series[s].Points[p].Color.IsEmpty)
						Series[s].Points[p].Color = s_palette[(Series[s].ChartType == SeriesChartType.Pie ? p : s) % s_palette.Length];
		}

		/// <summary>An img tag of Width x Height pixels (300 x 300 when not set).</summary>
		protected override void Render(HtmlTextWriter writer)
		{
			int width = Width.IsEmpty ? 300 : (int)Width.Value, height = Height.IsEmpty ? 300 : (int)Height.Value;
			ApplyPaletteColors();
			var png = new MemoryStream();
			using (var bmp = new Bitmap(width, height))
			using (Graphics g = Graphics.FromImage(bmp))
			{
				g.Clear(Color.White);
				draw(g, new Rectangle(10, 10, width - 20, height - 20));
				bmp.Save(png, ImageFormat.Png);
			}
			writer.AddAttribute(HtmlTextWriterAttribute.Src, "data:image/png;base64," + Convert.ToBase64String(png.ToArray()));
			writer.AddAttribute(HtmlTextWriterAttribute.Width, width.ToString());
			writer.AddAttribute(HtmlTextWriterAttribute.Height, height.ToString());
			writer.AddAttribute(HtmlTextWriterAttribute.Alt, "");
			writer.RenderBeginTag(HtmlTextWriterTag.Img);
			writer.RenderEndTag();
		}

		void draw(Graphics g, Rectangle area)
		{
			if (Legends.Exists(l => l.Enabled))
			{
				int legendWidth = area.Width / 4;
				area.Width -= legendWidth;
				using (var font = new Font(FontFamily.GenericSansSerif, 8))
					for (int s = 0; s < Series.Count; s++)
					{
						using (var b = new SolidBrush(s_palette[s % s_palette.Length]))
							g.FillRectangle(b, area.Right + 5, area.Top + s * 15, 10, 10);
						g.DrawString(Series[s].Name, font, Brushes.Black, area.Right + 18, area.Top + s * 15 - 2);
					}
			}

			List<Series> bars = Series.FindAll(s => s.ChartType == SeriesChartType.Column || s.ChartType == SeriesChartType.Bar);
			double max = Series.Where(s => s.ChartType != SeriesChartType.Pie).SelectMany(s => s.Points).Select(p => p.YValue).DefaultIfEmpty(0).Max();
			int slots = Series.Select(s => s.Points.Count).DefaultIfEmpty(0).Max();
			// The share of the value scale a value takes, 0 for negative values.
			Func<double, float> share = v => max > 0 ? (float)(Math.Max(v, 0) / max) : 0;
			foreach (Series s in Series)
			{
				if (s.ChartType == SeriesChartType.Pie)
				{
					double sum = s.Points.Sum(p => Math.Max(p.YValue, 0));
					float start = -90;
					foreach (DataPoint p in s.Points)
					{
						float sweep = sum > 0 ? (float)(Math.Max(p.YValue, 0) / sum * 360) : 0;
						using (var b = new SolidBrush(p.Color))
							g.FillPie(b, area.Left, area.Top, Math.Min(area.Width, area.Height), Math.Min(area.Width, area.Height), start, sweep);
						start += sweep;
					}
				}
				else if (s.ChartType == SeriesChartType.Line)
				{
					float slot = (float)area.Width / slots;
					for (int i = 1; i < s.Points.Count; i++)
						using (var pen = new Pen(s.Points[i].Color, 2))
							g.DrawLine(pen, area.Left + (i - 0.5f) * slot, area.Bottom - share(s.Points[i - 1].YValue) * area.Height,
								area.Left + (i + 0.5f) * slot, area.Bottom - share(s.Points[i].YValue) * area.Height);
				}
				else
				{
					// Each point's slot along the category axis holds one bar of every bar series, side by side.
					bool column = s.ChartType == SeriesChartType.Column;
					float slot = (float)(column ? area.Width : area.Height) / slots, thick = slot / bars.Count, offset = bars.IndexOf(s) * thick;
					for (int i = 0; i < s.Points.Count; i++)
						using (var b = new SolidBrush(s.Points[i].Color))
							if (column)
							{
								float length = share(s.Points[i].YValue) * area.Height;
								g.FillRectangle(b, area.Left + i * slot + offset, area.Bottom - length, thick * 0.8f, length);
							}
							else
								g.FillRectangle(b, area.Left, area.Top + i * slot + offset, share(s.Points[i].YValue) * area.Width, thick * 0.8f);
				}
			}
		}
	}
}

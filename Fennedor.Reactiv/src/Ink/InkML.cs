using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using System.Windows.Input;
using System.Windows.Ink;
using System.Windows.Media;
using DocumentFormat.OpenXml;
using DocumentFormat.OpenXml.InkML;
using Brush = DocumentFormat.OpenXml.InkML.Brush;

namespace Fennedor.Reactiv.Ink
{
    /// <summary>
    /// Helper static class with extensions for Stroke object for InkML exporting in Office formats
    /// For every InkML element, one helper method is defined
    /// </summary>
    static class InkML
    {
        /// <summary>
        /// Returns the RGB value of a media color as used in InkML and other XML, stripping away the alpha channel.
        /// </summary>
        /// <param name="c"></param>
        /// <returns></returns>
        private static string ToInkMLRGB(this Color c)
        {
            // X2 pads each channel to two uppercase hex digits and drops alpha: (255, 128, 0)
            // becomes "#FF8000".
            string r = c.R.ToString("X2");
            string g = c.G.ToString("X2");
            string b = c.B.ToString("X2");
            return '#' + r + g + b;
        }

        /// <summary>
        /// 96 pixels per inch on normal desktop rendering
        /// </summary>
        /// <param name="x"></param>
        /// <returns></returns>
        private static double PxToInches(double x) => x / 96.0;

        /// <summary>
        /// 2.54 cm per inch
        /// </summary>
        /// <param name="x"></param>
        /// <returns></returns>
        private static double PxToCm(double x) => x * (2.54 / 96.0);

        /// <summary>
        /// 2540 himetric units per inch, 96 pixels per inch
        /// </summary>
        /// <param name="x"></param>
        /// <returns></returns>
        private static double HimetricToPx(double x)
            => x * (96.0 / 2540.0);

        /// <summary>
        /// Converts DrawingAttributes into an InkML brush. The brush is one of the MS Semantic
        /// Specifications 1.0 Reference Brushes, which are defined as follows:
        /// 
        /// LineBrush: A "slice" through the center of a nib.
        /// HighlightBrush: A "slice" through the center of a nib with highlighting effects.
        /// MaskBrush: A filled in opaque stroke object in the shape of the pen with the PenTip
        ///     set to Rectangle.
        /// </summary>
        /// <param name="da"></param>
        /// <param name="id"></param>
        /// <param name="xScalingFactor"></param>
        /// <param name="yScalingFactor"></param>
        /// <returns></returns>
        private static Brush ToInkMLBrush(this DrawingAttributes da, string id, double xScalingFactor, double yScalingFactor)
        {
            // Tip size in DIPs, scaled by the tip transform's diagonal and the caller's factor,
            // then converted at 96 px per 2.54 cm. Width 4 with M11 = 1 and factor 1 gives about
            // 0.106 cm.
            double x = PxToCm(da.Width * da.StylusTipTransform.M11 * xScalingFactor);
            double y = PxToCm(da.Height * da.StylusTipTransform.M22 * yScalingFactor);

            // Highlighter strokes are marked maskPen and all other strokes copyPen.
            string rasterOp = da.IsHighlighter ? "maskPen" : "copyPen";

            string tip;
            if (da.StylusTip == StylusTip.Rectangle)
                tip = "rectangle";
            else
            {
                double large; // The larger of the two tip dimensions
                double small; // The smaller of the two tip dimensions
                if (x < y)
                {
                    large = y;
                    small = x;
                }
                else
                {
                    large = x;
                    small = y;
                }
                // An ellipse tip is exported as "ellipse" only when it is within 1% of circular. A
                // 2.0 by 1.99 tip stays an ellipse (1.98 <= 1.99), while 2.0 by 1.9 becomes
                // "rectangle".
                tip = large * 0.99 <= small ? "ellipse" : "rectangle";
            }

            string fitToCurve = da.FitToCurve ? "true" : "false";
            string ignorePressure = da.IgnorePressure ? "true" : "false";

            return new Brush(
                new BrushProperty
                {
                    Name = "width",
                    Value = x.ToString(CultureInfo.InvariantCulture),
                    Units = "cm"
                },
                new BrushProperty
                {
                    Name = "height",
                    Value = y.ToString(CultureInfo.InvariantCulture),
                    Units = "cm"
                },
                new BrushProperty { Name = "rasterOp", Value = rasterOp },
                new BrushProperty { Name = "tip", Value = tip },
                new BrushProperty { Name = "color", Value = da.Color.ToInkMLRGB() },
                new BrushProperty { Name = "fitToCurve", Value = fitToCurve },
                new BrushProperty { Name = StandardBrushPropertyNameValues.IgnorePressure.ToString(), Value = ignorePressure })
            { Id = id };
        }

        #region Trace
        /// <summary>
        /// Yields one item fewer than it receives, and nothing for 0 or 1 inputs. For example,
        /// (0,0,0), (5,2,1), (7,2,1) yields (5,2,1), (2,0,0).
        /// </summary>
        private static IEnumerable<(int X, int Y, int F)> ForwardDifference(this IEnumerable<(int X, int Y, int F)> points)
        {
            using IEnumerator<(int X, int Y, int F)> ptEnum = points.GetEnumerator();
            if (!ptEnum.MoveNext())
                yield break;

            var prev = ptEnum.Current;

            while (ptEnum.MoveNext())
            {
                var curr = ptEnum.Current;

                yield return (curr.X - prev.X,
                             curr.Y - prev.Y,
                             curr.F - prev.F);

                prev = curr;
            }
        }

        /// <summary>
        /// Reads the flat array as X, Y, F triples. This requires each stylus point to contribute
        /// exactly three values.
        /// </summary>
        private static IEnumerable<(int X, int Y, int F)> ExtractXYF(this int[] pts)
        {
            for (int i = 0; i < pts.Length; i += 3)
                yield return (pts[i], pts[i + 1], pts[i + 2]);
        }

        // See: https://www.w3.org/TR/2011/REC-InkML-20110920/#:~:text=in%20Ink%20Serialization
        private static string ToTraceString(this StylusPointCollection points, double xScalingFactor, double yScalingFactor, double fScalingFactor)
        {
            int pointsCount = points.Count;
            if (pointsCount == 0)
                return string.Empty;
            // The capacity is only a size estimate. The builder grows if the text is longer.
            var sb = new StringBuilder(pointsCount * 6);
            // Floor(v + 0.5) rounds halves upward: 2.5 becomes 3 and -2.5 becomes -2.
            var hm = points.ToHiMetricArray().ExtractXYF().Select(x => ((int)Math.Floor((x.X * xScalingFactor) + 0.5), (int)Math.Floor((x.Y * yScalingFactor) + 0.5), (int)Math.Floor((x.F * fScalingFactor) + 0.5))).ToList();

            // p1 space = p1
            sb.AppendFormat("{0} {1} {2}", hm[0].Item1, hm[0].Item2, hm[0].Item3);
            // The early returns are required. fd1 holds count - 1 items and fd2 holds count - 2,
            // so indexing [0] on short strokes would throw.
            if (pointsCount == 1)
                return sb.ToString();

            // p2 ' = p2 - p1
            var fd1 = hm.ForwardDifference().ToList();
            sb.AppendFormat(",'{0}'{1}'{2}", fd1[0].X, fd1[0].Y, fd1[0].F);
            if (pointsCount == 2)
                return sb.ToString();

            // p3 " = p3 - p2
            var fd2 = fd1.ForwardDifference().ToList();
            sb.AppendFormat(",\"{0}\"{1}\"{2}", fd2[0].X, fd2[0].Y, fd2[0].F);
            // Under InkML's trace rules, values with no prefix stay in the " (second-difference)
            // mode. For X values 0, 5, 7, 8 the output is 0, '5, "-3, -1.
            if (pointsCount == 3)
                return sb.ToString();

            // p4 space = pn - p(n-1) for n:=4
            foreach ((var X, var Y, var F) in fd2.Skip(1))
                sb.AppendFormat(",{0} {1} {2}", X, Y, F);

            return sb.ToString();
        }

        /// <summary>
        /// Converts a stroke to an InkML Trace element, including formatting and whitespaces
        /// </summary>
        /// <param name="stroke">Self</param>
        /// <param name="contextId">Context of resource model</param>
        /// <param name="brushId">Model BrushDef properties</param>
        /// <returns></returns>
        private static Trace ToInkMLTrace(this Stroke stroke, string contextId, string brushId, double xScalingFactor, double yScalingFactor, double fScalingFactor)
            => new Trace(stroke.StylusPoints.ToTraceString(xScalingFactor, yScalingFactor, fScalingFactor))
            {
                ContextRef = "#" + contextId,
                BrushRef = "#" + brushId
            };
        #endregion

        /// <summary>
        /// 1023 is used as the fallback maximum when the points carry no pressure, so later scaling
        /// needs no special case.
        /// </summary>
        public static int GetMaximumNormalPressure(this Stroke stroke)
        {
            var stylusPointDescription = stroke.StylusPoints.Description;
            // If there is no pressure defined, we can assume that the StylusPressure property is not used
            // so we can just use the default maximum. Using the default max here simplifies the code later
            // because we don't have to have special cases when pressure is not defined.
            return stylusPointDescription.HasProperty(StylusPointProperties.NormalPressure) ? stylusPointDescription.GetPropertyInfo(StylusPointProperties.NormalPressure).Maximum : 1023;
        }

        /// <summary>
        /// Returns a concrete reference element of a resource model. Channel properties should better go into the
        /// definition of a brush, and not be instantiated as separate channel elements, yet
        /// </summary>
        /// <param name="id"></param>
        /// <param name="maxNormalPressure"></param>
        private static InkSource GetInkSource(string id, int maxNormalPressure)
            => new InkSource(
                new TraceFormat(
                    new Channel() { Name = "X", Type = ChannelDataTypeValues.Integer, Units = "cm", Min = -2147480000, Max = 2147480000 },
                    new Channel() { Name = "Y", Type = ChannelDataTypeValues.Integer, Units = "cm", Min = -2147480000, Max = 2147480000 },
                    new Channel() { Name = "F", Type = ChannelDataTypeValues.Integer, Max = maxNormalPressure }
                ),
                new ChannelProperties(
                    new ChannelProperty { Channel = "X", Name = "resolution", Value = 1000, Units = "1/cm" },
                    new ChannelProperty { Channel = "Y", Name = "resolution", Value = 1000, Units = "1/cm" },
                    new ChannelProperty { Channel = "F", Name = "resolution", Value = 0, Units = "1/dev" })
            )
            { Id = id };

        /// <summary>
        /// A single stroke always gets the ids ctx0, inkSrc0 and br0. The timestamp is the time of
        /// export.
        /// </summary>
        public static DocumentFormat.OpenXml.InkML.Ink ToInkML(this Stroke stroke, double xScalingFactor, double yScalingFactor)
        {
            int maxNormalPressure = stroke.GetMaximumNormalPressure();

            var context = new Context
            {
                Id = "ctx0",
                InkSource = GetInkSource("inkSrc0", maxNormalPressure),
                Timestamp = new Timestamp { Id = "ts0", TimeString = DateTime.UtcNow }
            };
            var brush = stroke.DrawingAttributes.ToInkMLBrush("br0", xScalingFactor, yScalingFactor);
            // A pressure factor of 1.0 writes the raw values, which matches this stroke's own
            // maximum in its ink source.
            var trace = stroke.ToInkMLTrace(context.Id, brush.Id, xScalingFactor, yScalingFactor, 1.0);

            return new DocumentFormat.OpenXml.InkML.Ink(new Definitions(context, brush), trace);
        }

        public static DocumentFormat.OpenXml.InkML.Ink ToInkML(this StrokeCollection strokes)
        {
            // Enumerable.Max throws on an empty sequence, so at least one stroke is required.
            int maximumForce = strokes.Max(x => x.GetMaximumNormalPressure());

            var context = new Context
            {
                Id = "ctx0",
                InkSource = GetInkSource("inkSrc0", maximumForce),
                Timestamp = new Timestamp { Id = "ts0", TimeString = DateTime.UtcNow }
            };
            // Each stroke gets its own brush "br" + index. The traces below find their brush
            // through the same index.
            var brushes = strokes.Select((x, index) => x.DrawingAttributes.ToInkMLBrush("br" + index, 1.0, 1.0)).ToArray();
            // Pressure is scaled by the shared maximum over this stroke's maximum. With 4095 over
            // 1023, a pressure of 1023 is written as 4095.
            var traces = strokes.Select((x, index) => x.ToInkMLTrace(context.Id, brushes[index].Id, 1.0, 1.0, (double)maximumForce / x.GetMaximumNormalPressure()));

            var definitions = new Definitions(context);
            definitions.Append(brushes);

            var ink = new DocumentFormat.OpenXml.InkML.Ink(definitions);
            ink.Append(traces);
            return ink;
        }
    }
}

/*
 * Turns a DXF file into a frozen vector image for report previews. Render reads the file as pairs
 * of lines, a group code and then its value, and keeps note of when it is inside the ENTITIES
 * section. It gathers each entity's numeric fields into an Entity until the next code 0 line ends
 * it. Finished entities go to DrawEntity, or a POLYLINE, VERTEX and SEQEND run is gathered and
 * handed to DrawPolyline; all of them add figures to one StreamGeometry. The bounds of that
 * geometry then size a white background and a pen whose width scales with the drawing.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Windows;
using System.Windows.Media;

namespace SwDxfExport.UI
{
    /// <summary>
    ///     Draws a DXF file's ENTITIES section into a vector image for the previews.
    /// </summary>
    /// <remarks>
    ///     Only the geometry is read and drawn with a single pen; colours, line types and text
    ///     are ignored.
    /// </remarks>
    internal static class DxfThumbnail
    {
        /// <summary>
        /// Holds one entity's numeric group codes in file order; values that are not numbers, NaN
        /// or infinite are dropped, so every lookup sees only finite numbers.
        /// </summary>
        private sealed class Entity
        {
            /// <summary>
            /// Duplicate codes are kept in order, which polyline vertices, spline control points,
            /// knots and weights depend on.
            /// </summary>
            private readonly List<(int Code, double Value)> fields = new List<(int, double)>();

            internal Entity(string kind) => Kind = kind;

            internal string Kind { get; }

            internal void Add(int code, string value)
            {
                // The invariant culture keeps parsing independent of the user's locale settings.
                if (!double.TryParse(value, NumberStyles.Float, CultureInfo.InvariantCulture, out double number) ||
                   double.IsNaN(number) || double.IsInfinity(number))
                {
                    return;
                }

                fields.Add((code, number));
            }

            /// <summary>
            /// Returns the first value with this code; a missing code yields 0.0 because Find
            /// returns the default tuple, so for example a LINE without code 11 ends at the origin.
            /// </summary>
            internal double Number(
                int code) => fields.Find(field => field.Code == code).Value;

            /// <summary>
            /// Collects every value with the code in file order, as the spline's knots (40) and
            /// weights (41) need.
            /// </summary>
            internal List<double> Numbers(int code)
            {
                var values = new List<double>();
                foreach ((int field, double value) in fields)
                {
                    if (field == code)
                    {
                        values.Add(value);
                    }
                }
                return values;
            }

            /// <summary>
            /// Code 230 is the Z of the extrusion direction; a negative value mirrors the entity,
            /// which is shown by negating X, and a missing 230 reads as 0 and gives 1.
            /// </summary>
            internal int Direction => Number(230) < 0 ? -1 : 1;
            internal Point Point(int code) => PlanarPoint(code, 1);
            /// <summary>
            /// X comes from the code and Y from the code plus 10, such as 10 and 20, with X
            /// multiplied by direction (1 or -1).
            /// </summary>
            internal Point PlanarPoint(int code, int direction) =>
                 new Point(direction * Number(code), Number(code + 10));

            /// <summary>
            /// Splits the flat field list into one pseudo-entity per vertex: each code 10 starts a
            /// new one, and the 20 and 42 (bulge) fields that follow join it. Fields before the
            /// first 10 have no vertex to join and are dropped.
            /// </summary>
            internal List<Entity> Vertices()
            {
                var vertices = new List<Entity>();
                Entity current = null;
                foreach ((int code, double value) in fields)
                {
                    if (code == 10)
                    {
                        current = new Entity("VERTEX");
                        vertices.Add(current);
                    }
                    if (code == 10 || code == 20 || code == 42)
                    {
                        current?.fields.Add((code, value));
                    }
                }
                return vertices;
            }
        }

        private const double FullTurn = 2 * Math.PI;

        /// <summary>
        /// Returns null when the file is missing or malformed, when it holds an entity kind that is
        /// refused, or when there is no measurable geometry. Freezing the result is what lets an
        /// image built on a worker thread be shown by the user interface.
        /// </summary>
        internal static ImageSource Render(string path)
        {
            if (!File.Exists(path))
            {
                // The success carries its file path; nothing to preview when it is gone.
                return null;
            }

            var drawing = new StreamGeometry
            {
                
                // DXF's y axis points up, output coordinates point down.
                Transform = new ScaleTransform(1, -1)
            };
            // Both the reader and the geometry context are disposed on every return path, the
            // early nulls included.
            using (var reader = new StreamReader(path))
            using (StreamGeometryContext context = drawing.Open())
            {
                // True only between the SECTION whose code 2 name is ENTITIES and the ENDSEC that
                // closes it.
                bool inEntities = false;
                // The entity being collected; it is finished and drawn when the next code 0 line
                // arrives.
                Entity entity = null;
                // The POLYLINE header followed by its VERTEX entities; it is non-null only between
                // POLYLINE and SEQEND.
                List<Entity> polyline = null;
                string code;
                // Each pass reads a code line and then a value line; a missing value or a code
                // that is not an integer ends the preview.
                while ((code = reader.ReadLine()) != null)
                {
                    string value = reader.ReadLine();
                    if (value == null || !int.TryParse(code, NumberStyles.Integer,
                       CultureInfo.InvariantCulture, out int field))
                    {
                        // A corrupted file yields no preview; the report already says what happened.
                        return null;
                    }
                    value = value.Trim();
                    // A section name arrives as code 2 right after the 0/SECTION pair, so the
                    // entity here is that SECTION marker.
                    if (field == 2 && entity?.Kind == "SECTION")
                    {
                        inEntities = value == "ENTITIES";
                    }
                    // A code 0 ends the current entity, so that entity is handled now, before the
                    // new kind in value replaces it.
                    if (field == 0)
                    {
                        if (inEntities && entity != null)
                        {
                            switch (entity.Kind)
                            {
                                case "POLYLINE":
                                    polyline = new List<Entity> { entity };
                                    break;
                                // A VERTEX outside a POLYLINE run falls through to default, where
                                // DrawEntity draws nothing for it.
                                case "VERTEX" when polyline != null:
                                    polyline.Add(entity);
                                    break;
                                case "SEQEND" when polyline != null:
                                    // Index 0 is the POLYLINE header, which carries the closed
                                    // flag and the direction; the rest are its vertices.
                                    DrawPolyline(context, polyline.GetRange(1, polyline.Count - 1),
                                    polyline[0]);
                                    polyline = null;
                                    break;
                                // For block references, regions, 3D faces and bodies, the whole
                                // preview is abandoned rather than showing partial geometry.
                                case "INSERT":
                                case "REGION":
                                case "3DFACE":
                                case "BODY":
                                    return null;
                                default:
                                    DrawEntity(context, entity);
                                    break;
                            }
                        }
                        // Reading stops at the ENDSEC of ENTITIES, so later sections are never
                        // parsed.
                        if (value == "ENDSEC" && inEntities)
                        {
                            break;
                        }
                        // Section markers and entities outside ENTITIES also become the current
                        // entity, but their fields are never added because inEntities is false.
                        entity = new Entity(value);
                    }
                    else if (inEntities)
                    {
                        entity?.Add(field, value);
                    }
                }
            }

            // Bounds already account for the y-flip transform.
            Rect bounds = drawing.Bounds;
            double span = Math.Max(bounds.Width, bounds.Height);
            // The negated comparison also rejects a NaN span.
            if (bounds.IsEmpty || !(span > 0) || double.IsInfinity(span))
            {
                return null;
            }
            var image = new DrawingGroup();
            // The pen is 1/65 of the longer side, so thumbnails look alike at any scale; a
            // 130-unit part gets a 2-unit pen and a margin of 4 units on each side.
            double width = span / 65;
            bounds.Inflate(2 * width, 2 * width);
            using (DrawingContext drawn = image.Open())
            {
                // The white rectangle sets the image bounds, so the margin stays visible around
                // the geometry.
                drawn.DrawRectangle(Brushes.White, null, bounds);
                drawn.DrawGeometry(null, new Pen(Brushes.DarkSlateGray, width), drawing);
            }
            var source = new DrawingImage(image);
            source.Freeze();
            return source;
        }

        /// <summary>
        /// Codes that are missing read as 0, and kinds not listed draw nothing.
        /// </summary>
        private static void DrawEntity(StreamGeometryContext drawing, Entity entity)
        {
            switch (entity.Kind)
            {
                case "LINE":
                    // Each LINE is its own open, unfilled figure from 10/20 to 11/21.
                    drawing.BeginFigure(entity.Point(10), false, false);
                    drawing.LineTo(entity.Point(11), true, false);
                    break;
                case "CIRCLE":
                case "ARC":
                    // DXF arc angles are in degrees and are converted to radians here.
                    double radius = entity.Number(40);
                    double angle = entity.Number(50) * Math.PI / 180;
                    // An ARC from 350° to 10° gives −340°, and PositiveSweep adds a full turn to
                    // leave a 20° sweep.
                    double sweep = entity.Kind == "CIRCLE" ? FullTurn :
                        PositiveSweep(entity.Number(51) * Math.PI / 180 - angle);
                    int direction = entity.Direction;
                    // When mirrored, both the centre's X and the axis vector are negated, so the
                    // arc flips with the rest of the entity.
                    DrawEllipse(drawing, entity.PlanarPoint(10, direction),
                        new Vector(radius * direction, 0), new Vector(0, radius),
                        angle, sweep, direction);
                    break;
                case "ELLIPSE":
                    // Code 11/21 is the major axis end relative to the centre. The minor axis is
                    // that vector turned 90° and scaled by the ratio in code 40, negated when
                    // mirrored. Codes 41 and 42 are already in radians.
                    var axis = (Vector)entity.Point(11);
                    var minorAxis = new Vector(-axis.Y, axis.X) * (entity.Number(40) * entity.Direction);
                    DrawEllipse(drawing, entity.Point(10), axis, minorAxis,
                        entity.Number(41), PositiveSweep(entity.Number(42) - entity.Number(41)),
                        entity.Direction);
                    break;
                case "LWPOLYLINE":
                    DrawPolyline(drawing, entity.Vertices(), entity);
                    break;
                case "SPLINE":
                    DrawSpline(drawing, entity);
                    break;
            }
        }

        /// <summary>
        /// Bit 1 of code 70 marks a closed polyline; a missing code reads as open.
        /// </summary>
        private static bool Closed(Entity entity) => ((int)entity.Number(70) & 1) != 0;

        /// <summary>
        /// Adds one turn to a zero or negative sweep, so an arc whose start equals its end becomes
        /// a full circle.
        /// </summary>
        private static double PositiveSweep(double angle) => angle > 0 ? angle : angle + FullTurn;

        /// <summary>
        /// Points are center + axis·cos t + minorAxis·sin t. Zero-length axes, a sweep that is not
        /// positive, or a sweep past one turn (beyond a 1e-6 slack) draw nothing.
        /// </summary>
        private static void DrawEllipse(StreamGeometryContext drawing, Point center, Vector axis,
        Vector minorAxis, double start, double sweep, int direction)
        {
            Point At(double angle) => center + (axis * Math.Cos(angle) + minorAxis * Math.Sin(angle));
            if (axis.Length == 0 || minorAxis.Length == 0 || !(sweep > 0) || sweep > FullTurn + 1e-6)
            {
                return;
            }

            // An arc intermediate on each half avoids degenerating when swept just under a turn.
            var size = new Size(axis.Length, minorAxis.Length);
            // ArcTo expects its rotation in degrees.
            double rotation = Math.Atan2(axis.Y, axis.X) * 180 / Math.PI;
            // The points are still in DXF's y-up space, where WPF's Clockwise traces DXF's
            // counter-clockwise direction; a mirrored entity reverses it.
            SweepDirection visibleDirection = direction > 0 ? SweepDirection.Clockwise
                    : SweepDirection.Counterclockwise;
            drawing.BeginFigure(At(start), false, false);
            // Each half spans at most half a turn, so the small-arc flag is always correct for it.
            drawing.ArcTo(At(start + sweep / 2), size, rotation, false, visibleDirection, true,
                false);
            drawing.ArcTo(At(start + sweep), size, rotation, false, visibleDirection, true, false);
        }

        /// <summary>
        /// Takes the vertices and the entity that carries flag 70 and the direction; fewer than two
        /// vertices draw nothing.
        /// </summary>
        private static void DrawPolyline(StreamGeometryContext drawing, List<Entity> vertices,
        Entity polyline)
        {
            if (vertices.Count < 2)
            {
                return;
            }
            bool closed = Closed(polyline);
            int direction = polyline.Direction;
            drawing.BeginFigure(vertices[0].PlanarPoint(10, direction), false, closed);
            // A closed polyline adds one more segment, from the last vertex back to the first,
            // through the modulo index.
            for (int index = 0; index < (closed ? vertices.Count : vertices.Count - 1);index++)
            {
                Point start = vertices[index].PlanarPoint(10, direction);
                Point end = vertices[(index + 1) % vertices.Count].PlanarPoint(10, direction);
                // The bulge is the tangent of a quarter of the arc's angle, and its sign flips for
                // a mirrored entity.
                double bulge = vertices[index].Number(42) * direction;
                if (bulge == 0 || start == end)
                {
                    drawing.LineTo(end, true, false);
                    continue;
                }
                double absolute = Math.Abs(bulge);
                // radius = chord·(b + 1/b)/4, so a bulge of 1 (a semicircle) over a chord of 2
                // gives 2·2/4 = 1.
                double radius = (end - start).Length * (absolute + 1 / absolute) / 4;
                // When 1/bulge overflows, no segment is added for this vertex, and the next
                // segment starts from the previous end.
                if (double.IsInfinity(radius))
                {
                    continue;
                }
                // A bulge above 1 means more than half a circle, hence the large-arc flag.
                drawing.ArcTo(end, new Size(radius, radius), 0, absolute > 1,
                bulge > 0 ? SweepDirection.Clockwise : SweepDirection.Counterclockwise, true, false);
            }
        }

        /// <summary>
        /// Evaluates a rational B-spline with de Boor's algorithm at 13 samples per non-empty knot
        /// span, joined by lines. Control points come from 10/20, knots from 40, weights from 41
        /// and the degree from 71.
        /// </summary>
        private static void DrawSpline(StreamGeometryContext drawing, Entity entity)
        {
            List<Entity> controls = entity.Vertices();
            List<double> knots = entity.Numbers(40);
            List<double> weights = entity.Numbers(41);
            int degree = (int)entity.Number(71);
            // The knot count must equal controls + degree + 1, and weights are either absent or
            // one per control; degree 3 with 4 controls needs 8 knots.
            if (degree < 1 || degree > 25 || degree >= controls.Count ||
               knots.Count != controls.Count + degree + 1 || (weights.Count != 0 && weights.Count != controls.Count))
            {
                return;
            }

            // Holds the degree + 1 working points in homogeneous form (x·w, y·w, w).
            var hull = new (double X, double Y, double Weight)[degree + 1];
            bool hasStarted = false;
            // The spans from index degree to controls − 1 cover the valid parameter range.
            for (int span = degree; span < controls.Count; span++)
            {
                if (knots[span] >= knots[span + 1])
                {
                    // Repeated knots leave an empty span.
                    continue;
                }
                // The 13 samples include both ends of each span.
                for (int step = 0; step <= 12; step++)
                {
                    double parameter = knots[span] + (knots[span + 1] - knots[span]) * step / 12.0;
                    // Loads the controls span − degree through span for this sample.
                    for (int index = 0; index <= degree;index++)
                    {
                        int control = span - degree + index;
                        Point controlPoint = controls[control].Point(10);
                        double weight = weights.Count == 0 ? 1 : weights[control];
                        hull[index] = (controlPoint.X * weight, controlPoint.Y * weight, weight);
                    }
                    // Each level blends neighbours by the knot ratio alpha, and after degree
                    // levels hull[degree] is the point. With degree 1, knots 0,0,1,1 and t = 0.5,
                    // alpha is 0.5 and the point is the midpoint of the two controls.
                    for (int level = 1; level <= degree;level++)
                    {
                        for (int index = degree;index >= level;index--)
                        {
                            int control = span - degree + index;
                            double left = knots[control + degree - level + 1] - knots[control];
                            // A zero knot interval gives alpha 0 instead of dividing by zero.
                            double alpha = left == 0 ? 0 : (parameter - knots[control]) / left;
                            (double X, double Y, double Weight) previous = hull[index - 1];
                            (double X, double Y, double Weight) current = hull[index];
                            hull[index] = (previous.X + alpha * (current.X - previous.X),
                                previous.Y + alpha * (current.Y - previous.Y),
                                previous.Weight + alpha * (current.Weight - previous.Weight));
                        }
                    }

                    (double projectedX, double projectedY, double projectedWeight) = hull[degree];
                    // A point with zero weight cannot be projected back, so that sample is
                    // skipped.
                    if (projectedWeight == 0)
                    {
                        continue;
                    }
                    var point = new Point(projectedX / projectedWeight, projectedY / projectedWeight);
                    // Each span's step 0 begins a new figure, and the later samples are joined to
                    // it by lines.
                    if (hasStarted && step > 0)
                    {
                        drawing.LineTo(point, true, false);
                    }
                    else
                    {
                        drawing.BeginFigure(point, false, false);
                        hasStarted = true;
                    }
                }
            }
        }
    }
}

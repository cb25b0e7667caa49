// Stand-in for SOLIDWORKS' DXF writer: a plain ASCII DXF of a body's flat blank.
/*
 * Writes an ENTITIES section with the rectangular outline of the flat blank as four LINE entities
 * on layer 0 and, when asked, each bend line as a LINE on the bend layer. Coordinates are the
 * blank's millimetres times the given scale.
 */
using System.Globalization;
using System.IO;
using System.Text;

namespace SolidWorks.Interop.StandIn
{
    internal static class StandInDxf
    {
        internal static void Write(string path, StandInBody body, bool geometry, bool bends, string bendLayer, double scale)
        {
            var text = new StringBuilder("0\nSECTION\n2\nENTITIES\n");
            void Line(string layer, double x1, double y1, double x2, double y2) => text.Append(string.Format(
                CultureInfo.InvariantCulture, "0\nLINE\n8\n{0}\n10\n{1}\n20\n{2}\n11\n{3}\n21\n{4}\n",
                layer, x1 * scale, y1 * scale, x2 * scale, y2 * scale));
            if (geometry)
            {
                Line("0", 0, 0, body.WidthMm, 0);
                Line("0", body.WidthMm, 0, body.WidthMm, body.HeightMm);
                Line("0", body.WidthMm, body.HeightMm, 0, body.HeightMm);
                Line("0", 0, body.HeightMm, 0, 0);
            }
            if (bends)
            {
                foreach (var bend in body.BendLines) Line(bendLayer, bend.X1, bend.Y1, bend.X2, bend.Y2);
            }
            File.WriteAllText(path, text.Append("0\nENDSEC\n0\nEOF\n").ToString(), Encoding.ASCII);
        }
    }
}

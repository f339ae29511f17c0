using System;
using System.Drawing;

namespace GDVideoUtilities
{
    public static class Helpers
    {
        private const double EarthRadius = 6371000.0;

        /// <summary>
        /// Maps value linearly from inMin..inMax onto outMin..outMax, for example
        /// map(25, -50, 50, 180, 540) = 450.
        /// </summary>
        public static float map(float value, float inMin, float inMax, float outMin, float outMax)
        {
            return (value - inMin) * (outMax - outMin) / (inMax - inMin) + outMin;
        }

        /// <summary>
        /// Rotates point about pivot by angle degrees; on screen, where y grows downward, a
        /// positive angle turns clockwise.
        /// </summary>
        public static Point RotatePoint(Point point, Point pivot, double angle)
        {
            double radians = angle * Math.PI / 180.0;
            double cos = Math.Cos(radians);
            double sin = Math.Sin(radians);
            int dx = point.X - pivot.X;
            int dy = point.Y - pivot.Y;
            return new Point(
                (int)Math.Round(cos * dx - sin * dy + pivot.X),
                (int)Math.Round(sin * dx + cos * dy + pivot.Y));
        }

        /// <summary>
        /// Great-circle (haversine) distance in metres between two latitude/longitude points;
        /// altitude is not used.
        /// </summary>
        public static double GetDistance(PLLA from, PLLA to)
        {
            double lat1 = from.Lat * Math.PI / 180.0;
            double lat2 = to.Lat * Math.PI / 180.0;
            double dLat = lat2 - lat1;
            double dLng = (to.Lng - from.Lng) * Math.PI / 180.0;
            double a = Math.Sin(dLat / 2) * Math.Sin(dLat / 2) +
                       Math.Cos(lat1) * Math.Cos(lat2) * Math.Sin(dLng / 2) * Math.Sin(dLng / 2);
            return 2 * EarthRadius * Math.Atan2(Math.Sqrt(a), Math.Sqrt(1 - a));
        }
    }
}

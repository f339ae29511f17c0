namespace GDVideoUtilities
{
    /// <summary>
    /// A position: latitude and longitude in degrees, altitude in metres.
    /// </summary>
    public struct PLLA
    {
        public float Lat;
        public float Lng;
        public float Alt;
    }
}

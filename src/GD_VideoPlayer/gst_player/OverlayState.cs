namespace GD_VideoPlayer.gst_player
{
    /// <summary>
    /// The telemetry shown on the OSD. VideoControl's setters write it field by field and
    /// VideoOverlay draws it.
    /// </summary>
    public struct OverlayState
    {
        public short trackerX;
        public short trackerY;
        public bool recording;
        public float uavRoll;
        public float uavPitch;
        public float uavYaw;
        public float uavLat;
        public float uavLon;
        public float uavAlt;
        public float uavAirspeed;
        public float uavBatVoltage;
        public float uavBatRemaining;
        public int uavDistanceToHome;
        public float targetLat;
        public float targetLon;
        public float targetAlt;
        public float roll;
        public float pitch;
        public float fov;
        public string cameraMode;
    }
}

// Stand-in for UnityEngine.Input (location), LocationService with a settable position, TouchScreenKeyboard and GUIUtility's clipboard.
namespace UnityEngine
{
    public enum LocationServiceStatus { Stopped, Initializing, Running, Failed }
    public enum TouchScreenKeyboardType { Default, ASCIICapable, NumbersAndPunctuation, URL, NumberPad, PhonePad, NamePhonePad, EmailAddress, Social = 9, Search = 10, DecimalPad = 11, OneTimeCode = 12 }

    public struct LocationInfo
    {
        public float latitude { get; internal set; }
        public float longitude { get; internal set; }
        public float altitude { get; internal set; }
        public float horizontalAccuracy { get; internal set; }
        public float verticalAccuracy { get; internal set; }
        public double timestamp { get; internal set; }
    }

    public class LocationService
    {
        float? lat, lon;
        float startedAt;

        // The device's position may also be set before start: FENVEREL_LOCATION="latitude,longitude" (degrees).
        public LocationService()
        {
            var set = System.Environment.GetEnvironmentVariable("FENVEREL_LOCATION")?.Split(',');
            if (set != null && set.Length == 2
                && float.TryParse(set[0], System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out var la)
                && float.TryParse(set[1], System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out var lo))
                SetPosition(la, lo);
        }
        bool started;

        /// <summary>Gives the device a position fix (the player sets it; none by default).</summary>
        public void SetPosition(float latitude, float longitude) { lat = latitude; lon = longitude; }
        public void ClearPosition() { lat = lon = null; }

        /// <summary>
        /// Settable here, and status never reads it, so a disabled service still runs; in Unity
        /// this property is read-only.
        /// </summary>
        public bool isEnabledByUser { get; set; } = true;

        // Starting takes a moment, as a real fix does; without a set position the service fails.
        public LocationServiceStatus status
        {
            get
            {
                if (!started) return LocationServiceStatus.Stopped;
                if (Time.unscaledTime - startedAt < 0.5f) return LocationServiceStatus.Initializing;
                return lat.HasValue ? LocationServiceStatus.Running : LocationServiceStatus.Failed;
            }
        }

        public LocationInfo lastData => status == LocationServiceStatus.Running
            ? new LocationInfo { latitude = lat.Value, longitude = lon.Value, horizontalAccuracy = 10f, verticalAccuracy = 10f, timestamp = System.DateTimeOffset.UtcNow.ToUnixTimeMilliseconds() / 1000.0 }
            : default;

        public void Start() => Start(10f, 10f);
        public void Start(float desiredAccuracyInMeters) => Start(desiredAccuracyInMeters, 10f);
        /// <summary>
        /// Both distance arguments are ignored, and a running fix always reports 10 m accuracy and
        /// altitude 0.
        /// </summary>
        public void Start(float desiredAccuracyInMeters, float updateDistanceInMeters) { started = true; startedAt = Time.unscaledTime; }
        public void Stop() => started = false;
    }

    public static class Input
    {
        public static LocationService location { get; } = new LocationService();
    }

    public class TouchScreenKeyboard
    {
        public static bool visible => false;
        public static Rect area => Rect.zero;
        public static bool isSupported => false;
        public static bool hideInput { get; set; }
    }

    public class GUIUtility
    {
        /// <summary>
        /// An in-memory string that starts empty, not the system clipboard that Unity reads and
        /// writes.
        /// </summary>
        public static string systemCopyBuffer { get; set; } = "";
    }
}

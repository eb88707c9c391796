/*
 * Holds a timestamp accuracy's seconds, milliseconds and microseconds parts as strings.
 */
namespace MiroDor.Timestamping {
    public class TimestampAccuracy {
        public string Seconds { get; internal set; }
        public string Milliseconds { get; internal set; }
        public string Microseconds { get; internal set; }
    }
}

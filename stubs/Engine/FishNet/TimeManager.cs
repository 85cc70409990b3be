// Stand-in for FishNet's TimeManager: the host's own client has no round trip.
namespace FishNet.Managing.Timing
{
    public sealed class TimeManager
    {
        public long RoundTripTime { get; }
    }
}

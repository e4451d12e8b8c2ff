// Stand-in for Unity's Unity.Profiling.ProfilerMarker (Unity is not on this machine). It keeps its name; nothing is profiled.
namespace Unity.Profiling
{
    public readonly struct ProfilerMarker
    {
        private readonly string _name;

        public ProfilerMarker(string name) => _name = name;
    }
}

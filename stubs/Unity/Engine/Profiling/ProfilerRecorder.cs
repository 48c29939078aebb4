// Stand-in for Unity.Profiling recorders: the stand-in has no profiler markers, so none are available and recorders read 0.
using System;
using System.Collections.Generic;

namespace Unity.Profiling
{
    public enum ProfilerMarkerDataUnit : byte { Undefined = 0, TimeNanoseconds = 1, Bytes = 2, Count = 3, Percent = 4, FrequencyHz = 5 }

    [Flags]
    public enum ProfilerRecorderOptions { None = 0, StartImmediately = 1, KeepAliveDuringDomainReload = 2, CollectOnlyOnCurrentThread = 4, WrapAroundWhenCapacityExceeded = 8, SumAllSamplesInFrame = 16, GpuRecorder = 64, Default = 24 }

    public readonly struct ProfilerCategory
    {
        public ProfilerCategory(string name) { Name = name; }
        public string Name { get; }
        public override string ToString() => Name;
        public static ProfilerCategory Render => new ProfilerCategory("Render");
        public static ProfilerCategory Scripts => new ProfilerCategory("Scripts");
        public static ProfilerCategory Internal => new ProfilerCategory("Internal");
    }

    public struct ProfilerRecorder : IDisposable
    {
        public string Name { get; private set; }
        /// <summary>
        /// Always 0 in this stub, whereas Unity returns the value the recorder last collected for
        /// its marker.
        /// </summary>
        public long LastValue => 0;
        public long CurrentValue => 0;
        public bool Valid => Name != null;
        public bool IsRunning { get; private set; }
        public static ProfilerRecorder StartNew(ProfilerCategory category, string statName, int capacity = 1, ProfilerRecorderOptions options = ProfilerRecorderOptions.Default)
            => new ProfilerRecorder { Name = statName, IsRunning = true };
        public void Start() => IsRunning = true;
        public void Stop() => IsRunning = false;
        public void Dispose() => IsRunning = false;
    }
}

namespace Unity.Profiling.LowLevel.Unsafe
{
    public readonly struct ProfilerRecorderDescription
    {
        public ProfilerRecorderDescription(ProfilerCategory category, string name, ProfilerMarkerDataUnit unitType) { Category = category; Name = name; UnitType = unitType; }
        public ProfilerCategory Category { get; }
        public string Name { get; }
        public ProfilerMarkerDataUnit UnitType { get; }
    }

    public readonly struct ProfilerRecorderHandle
    {
        /// <summary>
        /// This stub only clears the list, whereas Unity fills it with a handle for each recorder
        /// that is available.
        /// </summary>
        public static void GetAvailable(List<ProfilerRecorderHandle> outRecorderHandleList) => outRecorderHandleList.Clear();
        public static ProfilerRecorderDescription GetDescription(ProfilerRecorderHandle handle) => default;
    }
}

/*
 * Logs a timing breakdown whenever more than 30 ms pass between two consecutive Update calls. The
 * breakdown covers the previous frame's Update→LateUpdate gap, the gap to the render pipeline's
 * context begin, the rendering span, and the time since rendering ended, plus up to eight profiler
 * markers over 2 ms. OnEnable subscribes to the Scriptable Render Pipeline render events and
 * starts one recorder for each matching marker; OnDisable unsubscribes and disposes them.
 */
using System.Collections.Generic;
using System.Text;
using Unity.Profiling;
using Unity.Profiling.LowLevel.Unsafe;
using UnityEngine;
using UnityEngine.Rendering;

namespace Fenverel.Table
{
    public sealed class FrameProbe : MonoBehaviour
    {
        /// <summary>
        /// Each recorder holds one sample, so LastValue is the most recent frame's time.
        /// </summary>
        private readonly List<(string, ProfilerRecorder)> _recs = new();
        /// <summary>
        /// All values are realtimeSinceStartup seconds, so the gaps are wall-clock time.
        /// </summary>
        private float _update, _late, _beginRender, _endRender, _prevUpdate;
        private void OnEnable()
        {
            RenderPipelineManager.beginContextRendering += Begin;
            RenderPipelineManager.endContextRendering += End;
            var all = new List<ProfilerRecorderHandle>();
            ProfilerRecorderHandle.GetAvailable(all);
            foreach (var h in all)
            {
                var d = ProfilerRecorderHandle.GetDescription(h);
                string n = d.Name;
                // Only nanosecond-timed markers are kept, so LastValue can be converted to
                // milliseconds below.
                if (d.UnitType != ProfilerMarkerDataUnit.TimeNanoseconds)
                    continue;
                // A marker is recorded only when its name contains one of these substrings.
                if (n.Contains("UI") || n.Contains("Layout") || n.Contains("Text") ||
                    n.Contains("Panel") || n.Contains("Particle") || n.Contains("Tween") ||
                    n.Contains("PostLateUpdate") || n.Contains("Gfx") || n.Contains("Present") ||
                    n.Contains("Canvas"))
                    _recs.Add((n, ProfilerRecorder.StartNew(d.Category, n, 1,
                        ProfilerRecorderOptions.Default)));
            }
        }
        private void OnDisable()
        {
            RenderPipelineManager.beginContextRendering -= Begin;
            RenderPipelineManager.endContextRendering -= End;
            foreach (var r in _recs) r.Item2.Dispose();
            _recs.Clear();
        }
        private void Begin(ScriptableRenderContext c, List<Camera> cams) => _beginRender = Time.realtimeSinceStartup;
        private void End(ScriptableRenderContext c, List<Camera> cams) => _endRender = Time.realtimeSinceStartup;
        private void Update()
        {
            float now = Time.realtimeSinceStartup;
            float prev = _prevUpdate;       // last frame start to this frame start
            // Skips the very first frame, since _prevUpdate starts at zero.
            if (prev > 0f)
            {
                float frame = now - prev;
                if (frame > 0.03f)            // report any frame >30ms (~33fps)
                {
                    var rec = new List<(string, double)>();
                    foreach (var (n, rr) in _recs)
                    {
                        // Converts nanoseconds to milliseconds.
                        double ms = rr.LastValue / 1_000_000.0;
                        if (ms > 2) rec.Add((n, ms));
                    }
                    rec.Sort((a, b) => b.Item2.CompareTo(a.Item2));
                    var sb = new StringBuilder();
                    for (int i = 0; i < rec.Count && i < 8; i++)
                        sb.Append(rec[i].Item1).Append('=').Append(rec[i].Item2.ToString("0.0")).Append(' ');
                    // _update, _late and the render timestamps were all taken during the frame
                    // that just ended, so the segments add up to its total.
                    Debug.Log($"[FrameProbe] frame {frame*1000:0.0} ms: update→late {(_late-_update)*1000:0.0} " +
                              $"late→render {(_beginRender-_late)*1000:0.0} render {(_endRender-_beginRender)*1000:0.0} " +
                              $"render→next {(now-_endRender)*1000:0.0} | {sb}");
                }
            }
            _prevUpdate = now;
            _update = now;
        }
        private void LateUpdate() => _late = Time.realtimeSinceStartup;
    }
}

using System.Collections.Generic;
using KydlCore.Common;
using UnityEngine;

namespace SteveTheTroll.Testing.TestHooks
{
    // <summary>
    // Frame rate measurement for the performance qualification of the mod.
    // </summary>
    // <remarks>
    // The meter logs vsync, target frame rate and the display facts so a
    // capped reading can be told apart from a real slowdown. It uses
    // Time.unscaledDeltaTime so time scaling does not count as performance.
    // </remarks>
    internal static class PerfTestHooks
    {
        private static PerfMeter _meter;
        private static float _baselineFps;

        // <summary>
        // Start a fresh measurement: a per-frame meter armed from now, logging
        // the vsync and target frame rate that set the cap.
        // </summary>
        // <remarks>
        // An existing meter is reused and reset, so frames are never billed
        // to two meters at once.
        // </remarks>
        // <returns>
        // The frame count collected so far, 0.
        // </returns>
        [TestHook("stt.perfStart")]
        static int Start()
        {
            if (_meter == null)
            {
                var host = new GameObject("STT_PerfMeter");
                // Keeps the meter alive across scene loads, which would otherwise destroy it
                // mid-measurement.
                Object.DontDestroyOnLoad(host);
                _meter = host.AddComponent<PerfMeter>();
            }
            // Clear keeps the list's capacity, so the fixed frame ceiling applies again after a
            // restart.
            _meter.Frames.Clear();
            _meter.Elapsed = 0f;
            _meter.Worst = 0f;
            ModLog.Info("PerfTestHooks: frame meter started"
                + " - vsync count "
                + QualitySettings.vSyncCount
                + ", target frame rate "
                + Application.targetFrameRate
                + ", display "
                + Screen.currentResolution.width
                + "x"
                + Screen.currentResolution.height
                + " at "
                + Screen.currentResolution.refreshRateRatio.value.ToString("F0")
                + " Hz"
                + ", window "
                + Screen.width
                + "x"
                + Screen.height
                + ", quality level "
                + QualitySettings.GetQualityLevel()
                + " ("
                + QualitySettings.names[QualitySettings.GetQualityLevel()]
                + ")"
                + ", debug log "
                + (ModLog.DebugOn ? "ON (its lines cost frames)" : "off"));
            // Always 0: the list was just cleared and no Update has run since.
            return _meter.Frames.Count;
        }

        // <summary>
        // Average frames per second over the meter's armed span, 0 without a
        // meter.
        // </summary>
        private static float AverageFps()
        {
            // Elapsed sums only the recorded frames, so count and time cover the same span, for
            // example 600 frames in 10 s gives 60 fps.
            return _meter != null && _meter.Elapsed > 0f
                ? _meter.Frames.Count / _meter.Elapsed : 0f;
        }

        private static float OnePercentLowFps()
        {
            if (_meter == null || _meter.Frames.Count == 0)
                return 0f;
            // A copy, so sorting never reorders the meter's list while it keeps recording.
            var sorted = new List<float>(_meter.Frames);
            sorted.Sort();
            // Frame times are sorted in ascending order, so this is the 99th percentile. With 1000
            // frames the index is 990, the 10th-longest frame. Min keeps the index inside the
            // list.
            int index = Mathf.Min(
                sorted.Count - 1,
                Mathf.FloorToInt(sorted.Count * 0.99f));
            float worst = sorted[index];
            // Guards against dividing by zero when the recorded frame times are zero.
            return worst > 0f ? 1f / worst : 0f;
        }

        // <summary>
        // Log and answer the average frames per second since stt.perfStart, as
        // a rounded integer the runner's console output can carry back.
        // </summary>
        // <remarks>
        // The optional label names what was running while the rate was
        // measured; without it the log reads "measurement".
        // </remarks>
        // <returns>
        // The rounded average frames per second, 0 without a running meter.
        // </returns>
        [TestHook("stt.perfFps")]
        static int Fps(string what = "")
        {
            float fps = AverageFps();
            ModLog.Info("PerfTestHooks: "
                + (what.Length > 0 ? what : "measurement")
                + " - average " + fps.ToString("F1") + " fps"
                + ", 1 % low " + OnePercentLowFps().ToString("F1") + " fps"
                + ", worst frame "
                + (_meter != null ? (_meter.Worst * 1000f) : 0f).ToString("F0")
                + " ms"
                + ", " + (_meter != null ? _meter.Frames.Count : 0) + " frames in "
                + (_meter != null ? _meter.Elapsed : 0f).ToString("F1") + " s"
                + ", baseline " + (_baselineFps > 0f
                    ? _baselineFps.ToString("F1") + " fps" : "not set")
                + ", debug log " + (ModLog.DebugOn ? "ON" : "off")
                + ", vsync count " + QualitySettings.vSyncCount);
            return Mathf.RoundToInt(fps);
        }

        // <summary>
        // Store the baseline for the percentage report: the frame rate with
        // every troll torture off.
        // </summary>
        [TestHook("stt.perfBaseline")]
        static int Baseline()
        {
            // Without a meter this stores 0, which later reads as "not set" and makes the
            // percentage -1.
            _baselineFps = AverageFps();
            ModLog.Info("PerfTestHooks: baseline stored - "
                + _baselineFps.ToString("F1") + " fps");
            return Mathf.RoundToInt(_baselineFps);
        }

        // <summary>
        // Log and answer the loaded frame rate as a percentage of the stored
        // baseline.
        // </summary>
        // <returns>
        // The rounded percentage, -1 when no baseline was taken.
        // </returns>
        [TestHook("stt.perfPercentOfBaseline")]
        static int PercentOfBaseline(string what = "")
        {
            float fps = AverageFps();
            // For example 45 fps against a 60 fps baseline gives 75.
            int percent = _baselineFps > 0f
                ? Mathf.RoundToInt(fps / _baselineFps * 100f) : -1;
            ModLog.Info("PerfTestHooks: "
                + (what.Length > 0 ? what : "measurement")
                + " - " + fps.ToString("F1") + " fps = "
                + percent + " % of the baseline " + _baselineFps.ToString("F1")
                + " fps (1 % low " + OnePercentLowFps().ToString("F1") + " fps"
                + ", worst frame "
                + (_meter != null ? (_meter.Worst * 1000f) : 0f).ToString("F0")
                + " ms)");
            return percent;
        }

        // <summary>
        // Stop the meter. The stored baseline survives a stop.
        // </summary>
        [TestHook("stt.perfStop")]
        static bool Stop()
        {
            if (_meter != null)
            {
                Object.Destroy(_meter.gameObject);
                _meter = null;
            }
            // Always true once the block has run; a second stop is harmless.
            return _meter == null;
        }

        private sealed class PerfMeter : MonoBehaviour
        {
            internal float Elapsed;
            internal float Worst;

            private void Update()
            {
                float delta = Time.unscaledDeltaTime;
                // Worst keeps updating after the list is full, so it can cover a longer span than
                // the average and the 1 % low.
                Worst = Mathf.Max(Worst, delta);
                // The capacity check stops the list from growing. After 16384 frames, about 4.5
                // minutes at 60 fps, both the average and the 1 % low stop moving.
                if (Frames.Count < Frames.Capacity)
                {
                    Elapsed += delta;
                    Frames.Add(delta);
                }
            }

            internal readonly List<float> Frames
                = new List<float>(16384);
        }
    }
}

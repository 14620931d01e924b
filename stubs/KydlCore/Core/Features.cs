// Small working replacement of KydlCore's feature registry, not the real library.
using System;
using System.Collections.Generic;
using System.Linq;

namespace KydlCore.Core
{
    public partial interface IFeature
    {
        string Id { get; }
        bool IsEnabled();
        bool Start();
        bool Stop();
    }

    public partial class FeatureRegistry
    {
        readonly Action<string> _log;
        readonly List<IFeature> _features = new();
        readonly HashSet<string> _running = new();

        public FeatureRegistry(Action<string> log) { _log = log; }

        public bool IsRunning(string id) => id != null && _running.Contains(id);

        public OperationResponse<int> Add(IFeature feature)
        {
            if (feature == null || string.IsNullOrEmpty(feature.Id)) return OperationResponse<int>.Rejected("a feature without an id");
            if (_features.Any(f => f.Id == feature.Id)) return OperationResponse<int>.Rejected("feature '" + feature.Id + "' is already added");
            _features.Add(feature);
            _log?.Invoke("FeatureRegistry: added '" + feature.Id + "' (" + _features.Count + " feature(s))");
            return OperationResponse<int>.Success(_features.Count);
        }

        public OperationResponse<int> Refresh()
        {
            int changed = 0;
            var failed = new List<string>();
            foreach (IFeature f in _features.ToList())
            {
                bool want;
                try { want = f.IsEnabled(); }
                catch (Exception e) { failed.Add(f.Id + " (IsEnabled threw " + e.Message + ")"); continue; }
                if (want == IsRunning(f.Id)) continue;
                if (Switch(f, want, failed)) changed++;
            }
            return Result("refresh", changed, failed);
        }

        public OperationResponse<int> StopAll()
        {
            int stopped = 0;
            var failed = new List<string>();
            foreach (IFeature f in Enumerable.Reverse(_features).ToList())
                if (IsRunning(f.Id) && Switch(f, false, failed)) stopped++;
            return Result("stop all", stopped, failed);
        }

        bool Switch(IFeature f, bool start, List<string> failed)
        {
            bool ok;
            string error = "";
            try { ok = start ? f.Start() : f.Stop(); }
            catch (Exception e) { ok = false; error = " threw " + e.GetType().Name + ": " + e.Message; }
            // A stop takes the feature out of the running set even when it reports trouble.
            if (start && ok) _running.Add(f.Id);
            if (!start) _running.Remove(f.Id);
            _log?.Invoke("FeatureRegistry: " + (start ? "start" : "stop") + " '" + f.Id + "' -> " + (ok ? "ok" : "FAILED" + error));
            if (!ok) failed.Add(f.Id + (start ? " did not start" : " did not stop") + error);
            return ok;
        }

        OperationResponse<int> Result(string what, int count, List<string> failed)
        {
            string text = what + ": " + count + " feature(s) switched, running: " + (_running.Count == 0 ? "none" : string.Join(", ", _features.Where(f => IsRunning(f.Id)).Select(f => f.Id)));
            _log?.Invoke("FeatureRegistry: " + text + (failed.Count > 0 ? "; failed: " + string.Join("; ", failed) : ""));
            return failed.Count == 0 ? OperationResponse<int>.Success(count, text) : OperationResponse<int>.Failed(string.Join("; ", failed));
        }
    }
}

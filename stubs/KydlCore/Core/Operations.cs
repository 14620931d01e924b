// Small working replacement of KydlCore's operation results and pipelines, not the real library.
using System;
using System.Collections.Generic;

namespace KydlCore.Core
{
    public enum ResponseStatus { Success, Ignored, Rejected, Failure, Error }

    public partial class OperationResponse<T>
    {
        OperationResponse(ResponseStatus status, T value, string reason)
        {
            Status = status;
            Value = value;
            Reason = reason ?? "";
        }

        public ResponseStatus Status { get; }
        public T Value { get; }
        public string Reason { get; }
        public bool IsSuccess => Status == ResponseStatus.Success;

        public static OperationResponse<T> Success(T value, string reason = "") => new(ResponseStatus.Success, value, reason);
        public static OperationResponse<T> Ignored(string reason) => new(ResponseStatus.Ignored, default, reason);
        public static OperationResponse<T> Rejected(string reason) => new(ResponseStatus.Rejected, default, reason);
        public static OperationResponse<T> Failed(string reason) => new(ResponseStatus.Failure, default, reason);
        internal static OperationResponse<T> Of(ResponseStatus status, string reason) => new(status, default, reason);

        public override string ToString() =>
            Status + (IsSuccess ? " (" + (Value == null ? "null" : Value.ToString()) + ")" : "") + (Reason.Length > 0 ? ": " + Reason : "");
    }

    public partial class ValidationResult
    {
        ValidationResult(ResponseStatus status, string reason)
        {
            Status = status;
            Reason = reason ?? "";
        }

        static readonly ValidationResult Pass = new(ResponseStatus.Success, "");

        public ResponseStatus Status { get; }
        public string Reason { get; }
        public bool Passed => Status == ResponseStatus.Success;

        public static ValidationResult IgnoreUnless(bool ok, string reason) => ok ? Pass : new(ResponseStatus.Ignored, reason);
        public static ValidationResult RejectUnless(bool ok, string reason) => ok ? Pass : new(ResponseStatus.Rejected, reason);
    }

    public partial class OperationPipeline<TIn, TOut>
    {
        readonly string _name;
        readonly Func<TIn, OperationResponse<TOut>> _final;
        readonly List<KeyValuePair<string, Func<TIn, ValidationResult>>> _steps = new();

        public OperationPipeline(string name, Func<TIn, OperationResponse<TOut>> final)
        {
            _name = name;
            _final = final ?? throw new ArgumentNullException(nameof(final));
        }

        public Action<string> Trace { get; set; }

        public OperationPipeline<TIn, TOut> Validate(string step, Func<TIn, ValidationResult> check)
        {
            _steps.Add(new KeyValuePair<string, Func<TIn, ValidationResult>>(step, check ?? throw new ArgumentNullException(nameof(check))));
            return this;
        }

        public OperationResponse<TOut> Run(TIn input)
        {
            string step = "final";
            try
            {
                foreach (var s in _steps)
                {
                    step = s.Key;
                    ValidationResult v = s.Value(input);
                    if (v == null || v.Passed) continue;
                    Trace?.Invoke(_name + ": step '" + s.Key + "' -> " + v.Status + ": " + v.Reason);
                    return OperationResponse<TOut>.Of(v.Status, v.Reason);
                }
                step = "final";
                OperationResponse<TOut> r = _final(input) ?? OperationResponse<TOut>.Failed(_name + ": no answer");
                Trace?.Invoke(_name + ": " + _steps.Count + " step(s) passed -> " + r);
                return r;
            }
            catch (Exception e)
            {
                var r = OperationResponse<TOut>.Of(ResponseStatus.Error, _name + ": step '" + step + "' threw " + e.GetType().Name + ": " + e.Message);
                Trace?.Invoke(r.Reason);
                return r;
            }
        }
    }
}

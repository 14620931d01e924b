// Small working replacement of KydlCore's Tunable (a value baked in the source, changeable while running), not the real library.
using System.Collections.Generic;

namespace KydlCore.Common
{
    public partial class Tunable<T>
    {
        readonly T _default, _min, _max;
        readonly bool _ranged;
        T _value;

        public Tunable(string section, string key, T defaultValue, T min, T max, string description)
        {
            _default = defaultValue;
            _min = min;
            _max = max;
            _ranged = true;
            _value = Clamp(defaultValue);
        }

        public Tunable(string section, string key, T defaultValue, string description)
        {
            _default = _value = defaultValue;
        }

        public T Value
        {
            get => _value;
            set => _value = Clamp(value);
        }

        public void Reset() => _value = Clamp(_default);

        T Clamp(T v)
        {
            if (!_ranged) return v;
            var c = Comparer<T>.Default;
            return c.Compare(v, _min) < 0 ? _min : c.Compare(v, _max) > 0 ? _max : v;
        }
    }
}

/*
 * Accumulates entries of a symmetric n × n matrix, storing only the lower triangle in a dictionary
 * keyed by row·n + column with row ≥ column, and exposes those entries for later assembly.
 */
using System;
using System.Collections.Generic;

namespace ToolCore.Blank
{
    internal sealed class SymmetricBuilder
    {
        private readonly int _n;
        private readonly Dictionary<long, double> _lower;

        public SymmetricBuilder(int n)
        {
            if (n < 1)
            {
                throw new ArgumentOutOfRangeException("n");
            }
            _n = n;
            _lower = new Dictionary<long, double>(n * 8);
        }

        public int Size
        {
            get { return _n; }
        }

        /// <summary>
        /// Adding to (i, j) or (j, i) reaches the same entry, repeated adds sum, and a zero value
        /// creates no entry; for n = 10, Add(2, 5, v) stores under key 5·10 + 2 = 52.
        /// </summary>
        public void Add(int i, int j, double value)
        {
            if (value == 0.0)
            {
                return;
            }
            if (i < j)
            {
                int swap = i;
                i = j;
                j = swap;
            }
            long key = (long)i * _n + j;
            double existing;
            _lower.TryGetValue(key, out existing);
            _lower[key] = existing + value;
        }

        internal IEnumerable<KeyValuePair<long, double>> Entries
        {
            get { return _lower; }
        }

        internal int EntryCount
        {
            get { return _lower.Count; }
        }
    }
}

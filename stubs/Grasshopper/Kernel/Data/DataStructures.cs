// Stand-in for the Grasshopper SDK: data structures (GH_Path, IGH_Structure, GH_Structure<T>, IGH_DataTree, DataTree<T>).
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Grasshopper.Kernel.Types;

namespace Grasshopper.Kernel.Data
{
    /// <summary>A branch address such as {0;2;1}; paths compare element by element, shorter first on a tie.</summary>
    public sealed class GH_Path : IComparable<GH_Path>, IEquatable<GH_Path>
    {
        private readonly int[] _indices;

        public GH_Path(int index) { _indices = new[] { index }; }

        public GH_Path(params int[] indices) { _indices = indices == null ? Array.Empty<int>() : (int[])indices.Clone(); }

        public GH_Path(GH_Path other) { _indices = (int[])other._indices.Clone(); }

        public int[] Indices => (int[])_indices.Clone();
        public int Length => _indices.Length;
        public int this[int index] => _indices[index];
        public bool Valid => _indices.Length > 0 && _indices.All(i => i >= 0);

        public GH_Path AppendElement(int element) => new GH_Path(_indices.Append(element).ToArray());

        public int CompareTo(GH_Path other)
        {
            if (other is null) return 1;
            for (int i = 0; i < Math.Min(_indices.Length, other._indices.Length); i++)
            {
                int c = _indices[i].CompareTo(other._indices[i]);
                if (c != 0) return c;
            }
            return _indices.Length.CompareTo(other._indices.Length);
        }

        public bool Equals(GH_Path other) => other is not null && _indices.SequenceEqual(other._indices);
        public override bool Equals(object obj) => obj is GH_Path p && Equals(p);

        public override int GetHashCode()
        {
            var hash = new HashCode();
            foreach (var i in _indices) hash.Add(i);
            return hash.ToHashCode();
        }

        public static bool operator ==(GH_Path a, GH_Path b) => a is null ? b is null : a.Equals(b);
        public static bool operator !=(GH_Path a, GH_Path b) => !(a == b);

        public override string ToString() => "{" + string.Join(";", _indices.Select(i => i.ToString(CultureInfo.InvariantCulture))) + "}";
    }

    public interface IGH_Structure
    {
        int PathCount { get; }
        int DataCount { get; }
        bool IsEmpty { get; }
        IList<GH_Path> Paths { get; }
        IList get_Branch(GH_Path path);
        IList get_Branch(int index);
        IEnumerable<IGH_Goo> AllData(bool skipNulls);
        void Clear();
    }

    /// <summary>A tree of goo kept sorted by path.</summary>
    public class GH_Structure<T> : IGH_Structure where T : IGH_Goo
    {
        private readonly SortedList<GH_Path, List<T>> _branches = new();

        public int PathCount => _branches.Count;
        public int DataCount => _branches.Values.Sum(b => b.Count);
        public bool IsEmpty => DataCount == 0;
        public IList<GH_Path> Paths => _branches.Keys;
        public IList<List<T>> Branches => _branches.Values;

        public List<T> this[GH_Path path] => get_Branch(path);

        public List<T> get_Branch(GH_Path path) => _branches.TryGetValue(path, out var b) ? b : null;
        public List<T> get_Branch(int index) => _branches.Values[index];
        IList IGH_Structure.get_Branch(GH_Path path) => get_Branch(path);
        IList IGH_Structure.get_Branch(int index) => get_Branch(index);

        public List<T> EnsurePath(GH_Path path)
        {
            if (!_branches.TryGetValue(path, out var b))
            {
                b = new List<T>();
                _branches.Add(path, b);
            }
            return b;
        }

        public List<T> EnsurePath(params int[] path) => EnsurePath(new GH_Path(path));

        /// <summary>Appends to the last branch, or to {0} when the structure has none.</summary>
        public void Append(T data) => Append(data, _branches.Count == 0 ? new GH_Path(0) : _branches.Keys[_branches.Count - 1]);

        public void Append(T data, GH_Path path) => EnsurePath(path).Add(data);

        public void AppendRange(IEnumerable<T> data) => AppendRange(data, _branches.Count == 0 ? new GH_Path(0) : _branches.Keys[_branches.Count - 1]);

        public void AppendRange(IEnumerable<T> data, GH_Path path) => EnsurePath(path).AddRange(data);

        /// <summary>Sets the item at index, padding the branch with nulls when it is shorter.</summary>
        public void Insert(T data, GH_Path path, int index)
        {
            var branch = EnsurePath(path);
            if (index < branch.Count)
            {
                branch[index] = data;
                return;
            }
            while (branch.Count < index) branch.Add(default);
            branch.Add(data);
        }

        public IEnumerable<T> AllData(bool skipNulls) => _branches.Values.SelectMany(b => b).Where(v => !skipNulls || v != null);
        IEnumerable<IGH_Goo> IGH_Structure.AllData(bool skipNulls) => AllData(skipNulls).Cast<IGH_Goo>();

        public void Clear() => _branches.Clear();

        public override string ToString() => PathCount + " branches, " + DataCount + " items";
    }
}

namespace Grasshopper
{
    using Grasshopper.Kernel.Data;

    public interface IGH_DataTree
    {
        int BranchCount { get; }
        int DataCount { get; }
        IList<GH_Path> Paths { get; }
        IList get_Branch(GH_Path path);
    }

    /// <summary>A tree of plain values kept sorted by path.</summary>
    public class DataTree<T> : IGH_DataTree
    {
        private readonly SortedList<GH_Path, List<T>> _branches = new();

        public int BranchCount => _branches.Count;
        public int DataCount => _branches.Values.Sum(b => b.Count);
        public IList<GH_Path> Paths => _branches.Keys;
        public IList<List<T>> Branches => _branches.Values;

        public List<T> Branch(GH_Path path) => _branches.TryGetValue(path, out var b) ? b : null;
        public List<T> Branch(int index) => _branches.Values[index];
        IList IGH_DataTree.get_Branch(GH_Path path) => Branch(path);

        public List<T> EnsurePath(GH_Path path)
        {
            if (!_branches.TryGetValue(path, out var b))
            {
                b = new List<T>();
                _branches.Add(path, b);
            }
            return b;
        }

        public List<T> EnsurePath(params int[] path) => EnsurePath(new GH_Path(path));

        public void Add(T data) => Add(data, _branches.Count == 0 ? new GH_Path(0) : _branches.Keys[_branches.Count - 1]);
        public void Add(T data, GH_Path path) => EnsurePath(path).Add(data);
        public void AddRange(IEnumerable<T> data) => AddRange(data, _branches.Count == 0 ? new GH_Path(0) : _branches.Keys[_branches.Count - 1]);
        public void AddRange(IEnumerable<T> data, GH_Path path) => EnsurePath(path).AddRange(data);

        public List<T> AllData() => _branches.Values.SelectMany(b => b).ToList();

        public void Clear() => _branches.Clear();

        public override string ToString() => BranchCount + " branches, " + DataCount + " items";
    }
}

/*
 * Holds a part number, dimensions, quantity and index, and compares rows by sortkey alone, so
 * sorting ignores the other fields.
 */
using System;
using System.Collections.Concurrent;
using System.Net.NetworkInformation;


namespace RalveLio.ClassUseful
{
    internal class SortWL : IComparable<SortWL>
    {
        public double sortkey { get; set; }
        public int index { get; set; }
        public string partNumber { get; set; }
        public double with { get; set; }
        public double height { get; set; }
        public double qty { get; set; }
        public int CompareTo(SortWL other)
        {
            // Equal sortkeys compare as 0, and List.Sort is unstable, so tied rows may change
            // their relative order.
            return sortkey.CompareTo(other.sortkey);
        }
    }
}

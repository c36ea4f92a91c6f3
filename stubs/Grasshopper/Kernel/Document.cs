// Stand-in for the Grasshopper SDK: the document (GH_Document, GH_DocumentContext), GH_AssemblyInfo and Instances.
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Threading;
using Grasshopper.GUI.Canvas;
using Grasshopper.Kernel;

namespace Grasshopper.Kernel
{
    public enum GH_DocumentContext
    {
        None,
        Loaded,
        Unloaded,
        Open,
        Close,
        Lock,
        Unlock
    }

    public delegate void GH_ScheduleDelegate(GH_Document doc);

    /// <summary>
    /// A document holding objects in the order they were added. NewSolution computes them in that order; a scheduled
    /// solution runs its callback after the delay on a timer thread, then a new solution of the expired objects.
    /// </summary>
    public class GH_Document
    {
        private readonly List<IGH_DocumentObject> _objects = new();
        private readonly List<Timer> _timers = new();

        internal readonly object SolutionLock = new();

        public IList<IGH_DocumentObject> Objects => _objects;
        public int ObjectCount => _objects.Count;
        public bool Enabled { get; set; } = true;

        /// <summary>True while Escape is held in Grasshopper's window; there is no window here, so never.</summary>
        public static bool IsEscapeKeyDown() => false;

        public bool AddObject(IGH_DocumentObject docObject, bool update) => AddObject(docObject, update, _objects.Count);

        public bool AddObject(IGH_DocumentObject docObject, bool update, int index)
        {
            if (docObject == null || _objects.Contains(docObject)) return false;
            _objects.Insert(Math.Min(index, _objects.Count), docObject);
            if (docObject is GH_DocumentObject o) o.Document = this;
            docObject.AddedToDocument(this);
            if (update) NewSolution(false);
            return true;
        }

        public bool RemoveObject(IGH_DocumentObject docObject, bool update)
        {
            if (!_objects.Remove(docObject)) return false;
            docObject.RemovedFromDocument(this);
            if (docObject is GH_DocumentObject o) o.Document = null;
            if (update) NewSolution(false);
            return true;
        }

        /// <summary>Computes every active object that is expired (or all of them), in document order.</summary>
        public void NewSolution(bool expireAllObjects)
        {
            if (!Enabled) return;
            lock (SolutionLock)
            {
                foreach (var obj in _objects.OfType<IGH_ActiveObject>().ToList())
                {
                    if (expireAllObjects) obj.ExpireSolution(false);
                    if (obj.Phase == GH_SolutionPhase.Blank) obj.ComputeData();
                }
            }
        }

        /// <summary>Runs the callback after <paramref name="delay"/> ms, followed by a new solution.</summary>
        public void ScheduleSolution(int delay, GH_ScheduleDelegate callback)
        {
            Timer timer = null;
            timer = new Timer(_ =>
            {
                lock (_timers) _timers.Remove(timer);
                timer.Dispose();
                lock (SolutionLock)
                {
                    callback?.Invoke(this);
                    NewSolution(false);
                }
            });
            lock (_timers) _timers.Add(timer);
            timer.Change(Math.Max(0, delay), Timeout.Infinite);
        }

        public void ScheduleSolution(int delay) => ScheduleSolution(delay, null);
    }

    /// <summary>What a plug-in assembly tells Grasshopper about itself.</summary>
    public abstract class GH_AssemblyInfo
    {
        public virtual string Name => string.Empty;
        public virtual Bitmap Icon => null;
        public virtual string Description => string.Empty;
        public virtual Guid Id => Guid.Empty;
        public virtual string AuthorName => string.Empty;
        public virtual string AuthorContact => string.Empty;
        public virtual string Version => AssemblyVersion;
        public virtual string AssemblyVersion => GetType().Assembly.GetName().Version?.ToString() ?? string.Empty;
    }

    public class GH_DocumentServer
    {
        private readonly List<GH_Document> _documents = new();

        public int DocumentCount => _documents.Count;
        public GH_Document this[int index] => _documents[index];

        public void AddDocument(GH_Document document)
        {
            if (document != null && !_documents.Contains(document)) _documents.Add(document);
        }
    }
}

namespace Grasshopper
{
    /// <summary>Grasshopper's global objects. There is no editor window here, so no canvas.</summary>
    public static class Instances
    {
        public static GH_Canvas ActiveCanvas => null;
        public static GH_DocumentServer DocumentServer { get; } = new();
    }
}

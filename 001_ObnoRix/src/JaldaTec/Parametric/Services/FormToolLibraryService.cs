using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Rhino;
using Rhino.Geometry;
using Rhino.FileIO;
using JaldaTec.SheetMetal.Engine;
using JaldaTec.SheetMetal.Features;

namespace JaldaTec.Parametric.Services
{
    // User's on-disk library of form tools. Each entry is a (.rift, .3dm) pair so it stays
    // human-readable and hand-testable. Built-ins (FormToolLibrary.Names) are listed first and resolve
    // ahead of any same-named file.
    public static class FormToolLibraryService
    {
        public static string Folder
        {
            get
            {
                // Reading Folder creates the directory on every access, so callers can write into
                // it straight away.
                var dir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "JaldaTec", "FormTools");
                Directory.CreateDirectory(dir);
                return dir;
            }
        }

        // Re-resolves the same saved tool every regen, so a build keeps its shape until the author saves
        // a new one — checked against file time so a re-save is picked up without a restart.
        static readonly Dictionary<string, (DateTime Stamp, FormToolDef Tool)> Cache =
            new Dictionary<string, (DateTime, FormToolDef)>(StringComparer.OrdinalIgnoreCase);

        public static List<string> Names()
        {
            var names = new List<string>(FormToolLibrary.Names);
            try
            {
                names.AddRange(Directory.GetFiles(Folder, "*.rift")
                    .Select(Path.GetFileNameWithoutExtension)
                    .Where(n => n != null && !names.Contains(n)));
            }
            catch (IOException) { }
            catch (UnauthorizedAccessException) { }
            return names;
        }

        // Built-ins resolve first (cheap, in-memory); otherwise the user file.
        public static FormToolDef Load(string name)
        {
            var builtIn = FormToolLibrary.Get(name);
            if (builtIn != null) return builtIn;

            var path = Path.Combine(Folder, name + ".rift");
            try
            {
                if (!File.Exists(path)) return null;
                var stamp = File.GetLastWriteTimeUtc(path);
                lock (Cache)
                {
                    // The cache is keyed by full path and reloaded whenever the file's UTC write
                    // time changes.
                    if (!Cache.TryGetValue(path, out var hit) || hit.Stamp != stamp)
                    {
                        hit = (stamp, SmJson.DeserializeTool(File.ReadAllText(path)));
                        Cache[path] = hit;
                    }
                    // Each caller gets a clone, so a change made to a returned tool never reaches
                    // the cached copy.
                    return hit.Tool.Clone();
                }
            }
            // A bad or unreadable tool file must not kill the regen — fall back to no tool.
            catch (IOException) { return null; }
            catch (UnauthorizedAccessException) { return null; }
            catch (System.Runtime.Serialization.SerializationException) { return null; }
            catch (FormatException) { return null; }
            catch (ArgumentException) { return null; }
        }

        // (.rift, .3dm) pair, body in tool lengths.
        public static void Save(FormToolDef tool, Brep bodyInToolCoordsMm)
        {
            // Characters not allowed in file names become '_', so two different tool names can map
            // to the same pair of files and overwrite each other.
            var safe = new string(tool.Name.Select(c => Path.GetInvalidFileNameChars().Contains(c) ? '_' : c).ToArray());
            if (bodyInToolCoordsMm != null)
            {
                // The .rift stores the bare filename — the host opens it from the library folder.
                tool.BodyFile = safe + ".3dm";
                var doc = new File3dm();
                doc.Objects.AddBrep(bodyInToolCoordsMm);
                doc.Settings.ModelUnitSystem = UnitSystem.Millimeters;
                // The body is written first, so the .rift is saved with BodyFile already set.
                doc.Write(Path.Combine(Folder, tool.BodyFile), 8);
            }
            File.WriteAllText(Path.Combine(Folder, safe + ".rift"), SmJson.SerializeTool(tool));
        }

        public static Brep LoadBody(FormToolDef tool)
        {
            if (string.IsNullOrEmpty(tool.BodyFile)) return null;
            var path = Path.Combine(Folder, tool.BodyFile);
            if (!File.Exists(path)) return null;
            using var doc = File3dm.Read(path);
            // Only the first Brep in the file is used, and it is duplicated before the document is
            // disposed.
            return doc?.Objects.Select(o => o.Geometry).OfType<Brep>().FirstOrDefault()?.DuplicateBrep();
        }
    }
}

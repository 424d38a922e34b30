/*
 * Holds the process-wide trap catalog loaded from a Resources text asset. It keeps every entry
 * with an id, plus the trusted avoid and apply patterns converted to TrapRuntimePattern and sorted
 * by descending priority. The public getters call EnsureLoaded, so the first read triggers a load,
 * and Reload and LoadFromJson clear and rebuild the same static lists. MergeCandidatesIntoJson
 * works only on JSON text and leaves the loaded state alone. TrapRuntimePattern matches a move by
 * actor type and axial delta.
 */
using System;
using System.Collections.Generic;
using TelreVia.Logic;
using UnityEngine;

namespace TelreVia.Ship.Logic.Policy
{
    /// <summary>Carica Resources/TrapBook.json una volta sola.</summary>
    public static class TrapPatternCatalog
    {
        public const string ResourcesName = "TrapBook";
        public const string ExpectedFormat = "TelreVia-TrapBook-1";

        private static readonly object LoadLock = new object();
        /// <summary>
        /// Volatile, so the lock-free check in EnsureLoaded sees a load completed on another
        /// thread.
        /// </summary>
        private static volatile bool _loaded;
        /// <summary>
        /// Set once a load has begun in EnsureLoaded and never reset.
        /// </summary>
        private static bool _loadStarted;
        private static string _sourceBatch = string.Empty;

        /// <summary>
        /// The getters hand out these same lists as IReadOnlyList, not copies, so a later reload
        /// changes what earlier callers see.
        /// </summary>
        private static readonly List<TrapRuntimePattern> AvoidTrusted = new List<TrapRuntimePattern>();
        private static readonly List<TrapRuntimePattern> ApplyTrusted = new List<TrapRuntimePattern>();
        /// <summary>Tutti i pattern dal JSON (trusted + candidate) per edit-time.</summary>
        private static readonly List<TrapPatternEntry> AllEntries = new List<TrapPatternEntry>();

        public static bool IsLoaded => _loaded;

        public static string SourceBatch
        {
            get
            {
                EnsureLoaded();
                return _sourceBatch;
            }
        }

        public static IReadOnlyList<TrapRuntimePattern> TrustedAvoid
        {
            get
            {
                EnsureLoaded();
                return AvoidTrusted;
            }
        }

        public static IReadOnlyList<TrapRuntimePattern> TrustedApply
        {
            get
            {
                EnsureLoaded();
                return ApplyTrusted;
            }
        }

        public static void EnsureLoaded()
        {
            // Fast path without the lock once loading has finished.
            if (_loaded)
                return;
            lock (LoadLock)
            {
                // While a load marked as started has not finished, waits in 50 ms slices,
                // releasing the lock during each wait.
                while (_loadStarted && !_loaded)
                    System.Threading.Monitor.Wait(LoadLock, 50);
                if (_loaded)
                    return;
                _loadStarted = true;
                try
                {
                    Reload();
                }
                finally
                {
                    // Set in finally, so a load that throws still counts as done and EnsureLoaded
                    // will not retry it. Only an explicit Reload or LoadFromJson loads again.
                    _loaded = true;
                    System.Threading.Monitor.PulseAll(LoadLock);
                }
            }
        }

        public static void Reload()
        {
            // The lists are cleared before loading, so a missing or unreadable asset leaves an
            // empty catalog rather than the previous one.
            AvoidTrusted.Clear();
            ApplyTrusted.Clear();
            AllEntries.Clear();
            _sourceBatch = string.Empty;
            TextAsset asset = null;
            try
            {
                // Resources names are given without the file extension.
                asset = Resources.Load<TextAsset>(ResourcesName);
            }
            catch (UnityException e)
            {
                // A UnityException from Resources.Load, such as one raised when it is called off
                // the main thread, yields an empty catalog and a warning instead of propagating.
                Debug.LogWarning($"[TrapBook] Resources.Load fallito ({e.Message}) — catalogo vuoto.");
                return;
            }

            if (asset == null || string.IsNullOrEmpty(asset.text))
            {
                Debug.LogWarning($"[TrapBook] Resources/{ResourcesName}.json non trovato — catalogo vuoto.");
                return;
            }

            LoadFromJson(asset.text);
        }

        /// <summary>Test / tool: carica catalogo da stringa JSON (senza Resources).</summary>
        public static void LoadFromJson(string json)
        {
            AvoidTrusted.Clear();
            ApplyTrusted.Clear();
            AllEntries.Clear();
            _sourceBatch = string.Empty;
            // Marking the catalog loaded here means a direct call from a test or tool also stops
            // EnsureLoaded from loading the Resources asset later.
            _loaded = true;
            if (string.IsNullOrWhiteSpace(json))
                return;

            TrapBookFile file;
            try
            {
                file = JsonUtility.FromJson<TrapBookFile>(json);
            }
            catch (Exception e)
            {
                Debug.LogWarning($"[TrapBook] JSON non valido: {e.Message}");
                return;
            }

            if (file == null)
                return;
            _sourceBatch = file.sourceBatch ?? string.Empty;
            // A wrong format only logs a warning; the patterns are still loaded.
            if (!string.IsNullOrEmpty(file.format) && file.format != ExpectedFormat)
                Debug.LogWarning($"[TrapBook] format '{file.format}' inatteso (atteso {ExpectedFormat}).");

            if (file.patterns == null)
                return;
            for (int i = 0; i < file.patterns.Length; i++)
            {
                TrapPatternEntry e = file.patterns[i];
                // Entries without an id are dropped everywhere. Entries with an id go into
                // AllEntries even when untrusted or incomplete.
                if (e == null || string.IsNullOrEmpty(e.id))
                    continue;
                AllEntries.Add(e);
                if (!e.trusted || e.matcher == null)
                    continue;
                // This Enum.TryParse overload is case-sensitive and also accepts numeric strings;
                // an unparsable actor type or None skips the entry.
                if (!Enum.TryParse(e.matcher.actorType, out ShipType actor) || actor == ShipType.None)
                    continue;
                if (!string.Equals(e.mode, "avoid", StringComparison.OrdinalIgnoreCase)
                    && !string.Equals(e.mode, "apply", StringComparison.OrdinalIgnoreCase))
                    continue;
                var rt = new TrapRuntimePattern(
                    e.id,
                    string.Equals(e.mode, "avoid", StringComparison.OrdinalIgnoreCase)
                        ? TrapPatternMode.Avoid
                        : TrapPatternMode.Apply,
                    e.priority,
                    actor,
                    e.matcher.dq,
                    e.matcher.dr,
                    e.matcher.kind);
                if (rt.Mode == TrapPatternMode.Avoid)
                    AvoidTrusted.Add(rt);
                else
                    ApplyTrusted.Add(rt);
            }

            // Sorted by descending priority. List.Sort is not stable, so equal priorities keep no
            // fixed order.
            AvoidTrusted.Sort((a, b) => b.Priority.CompareTo(a.Priority));
            ApplyTrusted.Sort((a, b) => b.Priority.CompareTo(a.Priority));
        }

        /// <summary>Merge candidati edit-time nel JSON (id esistenti non toccati).</summary>
        public static string MergeCandidatesIntoJson(
            string existingJson,
            IReadOnlyList<TrapPatternCandidate> candidates,
            string sourceBatch)
        {
            TrapBookFile file = null;
            if (!string.IsNullOrWhiteSpace(existingJson))
            {
                try
                {
                    file = JsonUtility.FromJson<TrapBookFile>(existingJson);
                }
                catch
                {
                    // Unparsable existing JSON is treated as empty, so its patterns are not
                    // carried into the result.
                    file = null;
                }
            }

            if (file == null)
                file = new TrapBookFile();
            file.format = ExpectedFormat;
            // A missing or zero version becomes 1; a higher version is kept.
            file.version = Math.Max(1, file.version);
            if (!string.IsNullOrWhiteSpace(sourceBatch))
                file.sourceBatch = sourceBatch;

            var map = new Dictionary<string, TrapPatternEntry>(StringComparer.Ordinal);
            if (file.patterns != null)
            {
                for (int i = 0; i < file.patterns.Length; i++)
                {
                    TrapPatternEntry e = file.patterns[i];
                    // A later duplicate id in the existing file replaces an earlier one.
                    if (e != null && !string.IsNullOrEmpty(e.id))
                        map[e.id] = e;
                }
            }

            if (candidates != null)
            {
                for (int i = 0; i < candidates.Count; i++)
                {
                    TrapPatternCandidate c = candidates[i];
                    // Existing ids always win. Among candidates, the first with a given id wins,
                    // since later ones find it already in the map.
                    if (c == null || string.IsNullOrEmpty(c.Id) || map.ContainsKey(c.Id))
                        continue;
                    // New entries are never trusted, so they stay out of the runtime lists until
                    // trusted is set in the JSON. Priority is 10 when Mode is exactly avoid
                    // (case-sensitive here), otherwise 5.
                    map[c.Id] = new TrapPatternEntry
                    {
                        id = c.Id,
                        mode = c.Mode,
                        trusted = false,
                        priority = c.Mode == "avoid" ? 10 : 5,
                        windowPly = 2,
                        matcher = new TrapMatcherDto
                        {
                            kind = "relMove",
                            actorType = c.ActorType,
                            dq = c.Dq,
                            dr = c.Dr
                        },
                        seen = c.Seen,
                        badOutcomes = c.BadOutcomes,
                        goodOutcomes = c.GoodOutcomes,
                        notes = c.Notes,
                        examples = c.Examples.ToArray()
                    };
                }
            }

            var list = new List<TrapPatternEntry>(map.Values);
            // An ordinal sort by id makes the output order independent of dictionary order and
            // candidate order.
            list.Sort((a, b) => string.CompareOrdinal(a.id, b.id));
            file.patterns = list.ToArray();
            return JsonUtility.ToJson(file, true);
        }
    }

    /// <summary>Pattern runtime minimale per hard filter / SoftBonus.</summary>
    public readonly struct TrapRuntimePattern
    {
        public readonly string Id;
        public readonly TrapPatternMode Mode;
        public readonly int Priority;
        public readonly ShipType ActorType;
        public readonly int Dq;
        public readonly int Dr;
        public readonly string MatcherKind;

        public TrapRuntimePattern(
            string id,
            TrapPatternMode mode,
            int priority,
            ShipType actorType,
            int dq,
            int dr,
            string matcherKind)
        {
            Id = id;
            Mode = mode;
            Priority = priority;
            ActorType = actorType;
            Dq = dq;
            Dr = dr;
            // A null kind becomes relMove, which the avoid guard accepts.
            MatcherKind = matcherKind ?? "relMove";
        }

        public bool MatchesRelMove(ShipType actor, UnityEngine.Vector2Int from, UnityEngine.Vector2Int to)
        {
            // An actor of None never matches, even against a pattern built with None.
            if (actor != ActorType || actor == ShipType.None)
                return false;
            // The x and y coordinates serve as the axial q and r offsets.
            int dq = to.x - from.x;
            int dr = to.y - from.y;
            // The delta matches either the stored offset or its negation. Example with Dq 1 and Dr
            // -1: moves from (0,0) to (1,-1) and to (-1,1) match, while a move to (1,0) does not.
            return (dq == Dq && dr == Dr) || (dq == -Dq && dr == -Dr);
        }
    }
}

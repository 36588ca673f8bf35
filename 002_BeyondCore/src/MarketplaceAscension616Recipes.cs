/*
 * Works out a crafting level for item prefabs from a recipe graph and maps that level to one of
 * eight biome bands. The constructor checks and copies the recipes, material levels, station
 * levels and band thresholds. TryLevel resets a per-query work budget and runs the recursive Level
 * walk. That walk takes the maximum of the station level, the base threshold and every counted
 * ingredient's level. Completed recipe results go into a memo that is kept across queries, and
 * TryDerivedLevel only reads that memo. Any rule violation throws InvalidOperationException, which
 * the Try methods turn into false.
 */
using System;
using System.Collections.Generic;
using System.Globalization;

namespace Beyond.Core
{
    // Only literal, bounded, acyclic game registry/data facts are modelled. Missing or ambiguous facts fail closed.
    public sealed class MarketplaceAscension616Recipes
    {
        /// <summary>
        /// Eight strictly increasing level thresholds, where the index is the biome band;
        /// _levels[0] is the floor for crafted items and _levels[7] is given to every Mold prefab.
        /// </summary>
        private readonly int[] _levels;
        /// <summary>
        /// Counts Level calls within one TryLevel query and is reset at its start, so a single
        /// query fails once it spends more than 262144 calls.
        /// </summary>
        private int _work;
        /// <summary>
        /// Recipes keyed by product prefab, holding the constructor's own copies rather than the
        /// caller's objects.
        /// </summary>
        private readonly Dictionary<string, Recipe> _recipes =
            new Dictionary<string, Recipe>(StringComparer.Ordinal);
        /// <summary>
        /// Fixed material levels; a hit ends the recursion with material depth 0.
        /// </summary>
        private readonly Dictionary<string, int> _materials =
            new Dictionary<string, int>(StringComparer.Ordinal);
        /// <summary>
        /// Station name mapped to the minimum level that crafting at that station imposes.
        /// </summary>
        private readonly Dictionary<string, int> _stations =
            new Dictionary<string, int>(StringComparer.Ordinal);
        /// <summary>
        /// Kept across TryLevel calls: each entry pairs a prefab's level with its longest chain of
        /// counted ingredients below it. Entries are added only once a prefab finishes, so a failed
        /// query still leaves its completed sub-prefabs cached.
        /// </summary>
        private readonly Dictionary<string, (int Level, int MaterialDepth)> _memo =
            new Dictionary<string, (int Level, int MaterialDepth)>(StringComparer.Ordinal);
        /// <summary>
        /// One recipe ingredient; Level skips it when Amount is zero or negative or when Upgrader
        /// is set.
        /// </summary>
        public sealed class Resource
        {
            public string Prefab { get; }
            public int Amount { get; }
            public bool Upgrader { get; }
            public Resource(string prefab, int amount, bool upgrader)
            { Prefab = prefab; Amount = amount; Upgrader = upgrader; }
        }
        public sealed class Recipe
        {
            public string Prefab { get; }
            public bool Enabled { get; }
            public string Station { get; }
            public IReadOnlyList<Resource> Resources { get; }
            public Recipe(string prefab, bool enabled, string station,
                IReadOnlyList<Resource> resources)
            { Prefab = prefab; Enabled = enabled; Station = station; Resources = resources; }
        }
        /// <summary>
        /// Any bound or text check failure throws through Bad, so a half-built instance is never
        /// returned.
        /// </summary>
        public MarketplaceAscension616Recipes(IReadOnlyList<Recipe> recipes,
            IReadOnlyDictionary<string, int> materials,
            IReadOnlyDictionary<string, int> stations,
            IReadOnlyList<int> biomeLevels)
        {
            if (recipes == null || recipes.Count > 8192 || materials == null ||
                materials.Count > 512 || stations == null || stations.Count > 128 ||
                biomeLevels == null || biomeLevels.Count != 8) throw Bad();
            _levels = new int[8];
            for (int i = 0; i < 8; i++)
            {
                int level = biomeLevels[i];
                // A strictly increasing gate table makes every band non-empty and unambiguous.
                if (level < 1 || level > 100000 || (i > 0 && level <= _levels[i - 1])) throw Bad();
                _levels[i] = level;
            }
            foreach (var e in materials)
            {
                if (!Text(e.Key, 96) || e.Value < 1 || e.Value > 100000) throw Bad();
                _materials.Add(e.Key, e.Value);
            }
            foreach (var e in stations)
            {
                if (!Text(e.Key, 128) || e.Value < 1 || e.Value > 100000) throw Bad();
                _stations.Add(e.Key, e.Value);
            }
            // The sum is updated inside the condition, so the running total of resources across
            // all recipes is checked per recipe against 65536.
            int edges = 0;
            foreach (Recipe recipe in recipes)
            {
                // A null Station means no station, and an empty one is accepted; an empty station
                // never matches a station key because Text rejects empty keys.
                if (recipe == null || !Text(recipe.Prefab, 96) ||
                    (recipe.Station != null && !Plain(recipe.Station, 128)) ||
                    recipe.Resources == null || recipe.Resources.Count > 128 ||
                    (edges += recipe.Resources.Count) > 65536) throw Bad();
                var resources = new Resource[recipe.Resources.Count];
                for (int r = 0; r < resources.Length; r++)
                {
                    Resource value = recipe.Resources[r];
                    if (value == null || !Text(value.Prefab, 96)) throw Bad();
                    resources[r] = new Resource(value.Prefab, value.Amount, value.Upgrader);
                }
                var owned = new Recipe(recipe.Prefab, recipe.Enabled, recipe.Station, resources);
                // For a duplicate prefab the first recipe wins unless it is disabled and the new
                // one is enabled. For example, disabled A then enabled A stores the enabled A, and
                // a third enabled A is ignored.
                if (!_recipes.TryGetValue(owned.Prefab, out Recipe old) || (!old.Enabled && owned.Enabled))
                    _recipes[owned.Prefab] = owned;
            }
        }
        /// <summary>
        /// Upgrader prefabs resolve to level 0, so Math.Max raises them to 1. Each call starts with
        /// an empty recursion path.
        /// </summary>
        public bool TryLevel(string prefab, out int level)
        {
            level = 0;
            _work = 0;
            try { level = Math.Max(1, Level(prefab, new HashSet<string>(StringComparer.Ordinal)).Level); return true; }
            catch (InvalidOperationException) { return false; }
        }
        /// <summary>
        /// Takes the highest TryLevel among ingredients with a positive amount whose names do not
        /// start with "Upgrader". Each TryLevel resets the work budget, so every ingredient gets
        /// its own. For example, ingredients at levels 3 and 40 give level 40, which then goes to
        /// BiomeAt.
        /// </summary>
        public bool TryBaseBiome(string prefab, out int index)
        {
            index = 0;
            if (!Text(prefab, 96)) return false;
            // Endgame Forge recipes may prepend cheaper dependency-island upgraders. Classify the
            // deepest authored base material when one exists; otherwise keep using its direct level.
            int level = 0;
            var found = false;
            if (_recipes.TryGetValue(prefab, out Recipe recipe))
                foreach (var resource in recipe.Resources)
                    if (resource.Amount > 0 && !resource.Prefab.StartsWith("Upgrader", StringComparison.Ordinal))
                    {
                        if (!TryLevel(resource.Prefab, out int value)) return false;
                        level = Math.Max(level, value);
                        found = true;
                    }
            // Falls back to the prefab's own level when it has no recipe or no qualifying
            // ingredient.
            if (!found && !TryLevel(prefab, out level)) return false;
            index = BiomeAt(level);
            return true;
        }
        /// <summary>
        /// Returns null for an unknown prefab, and may return an empty string.
        /// </summary>
        public string Station(string prefab)
        {
            return _recipes.TryGetValue(prefab, out Recipe recipe) ? recipe.Station : null;
        }
        /// <summary>
        /// Only reads the memo and never computes, so it returns false until some TryLevel has
        /// resolved this prefab. Its level is not clamped to 1.
        /// </summary>
        public bool TryDerivedLevel(string prefab, out int level)
        {
            if (_memo.TryGetValue(prefab, out (int Level, int MaterialDepth) value))
            { level = value.Level; return true; }
            level = 0;
            return false;
        }
        /// <summary>
        /// Returns the highest band whose threshold is at or below the level; anything below
        /// _levels[0] also falls to band 0. With thresholds 1, 10, 20 and so on, level 15 gives
        /// band 1.
        /// </summary>
        public int BiomeAt(int level)
        {
            for (int i = 7; i >= 0; i--)
                if (level >= _levels[i]) return i;
            return 0;
        }
        /// <summary>
        /// The order matters: a listed material keeps its own level even if its name starts with
        /// Mold or Upgrader, and both prefixes are resolved before the memo and recipe lookup.
        /// </summary>
        private (int Level, int MaterialDepth) Level(string prefab, HashSet<string> active)
        {
            unchecked { _work++; }
            if (_work > 262144 || !Text(prefab, 96)) throw Bad();
            if (_materials.TryGetValue(prefab, out int known))
                return (known, 0);
            if (prefab.StartsWith("Mold", StringComparison.Ordinal))
                return (_levels[7], 0);
            if (prefab.StartsWith("Upgrader", StringComparison.Ordinal))
                return (0, 0);
            if (_memo.TryGetValue(prefab, out var memoized)) return memoized;
            // active holds the current recursion path, so re-entering a prefab on it is a cycle.
            // The count check also limits the path to six recipe prefabs.
            if (active.Count >= 6 || !active.Add(prefab)) throw Bad();
            try
            {
                // A prefab with no recipe and no material entry still gets the lowest gate.
                int result = _levels[0];
                int material = 0;
                if (_recipes.TryGetValue(prefab, out Recipe recipe))
                {
                    // A station missing from _stations adds no level.
                    if (recipe.Station != null && _stations.TryGetValue(recipe.Station, out int station))
                        result = Math.Max(result, station);
                    foreach (Resource resource in recipe.Resources)
                    {
                        if (resource.Amount <= 0 || resource.Upgrader) continue;
                        (int child, int childDepth) = Level(resource.Prefab, active);
                        // A material ingredient gives depth 1, and an ingredient whose own depth
                        // is 2 gives 3; any depth above 5 throws.
                        material = Math.Max(material, childDepth + 1);
                        result = Math.Max(result, child);
                        if (material > 5) throw Bad();
                    }
                }
                var value = (result, material);
                _memo.Add(prefab, value);
                return value;
            }
            finally { active.Remove(prefab); }
        }
        private static bool Plain(string value, int maximum)
        { return value.Length == 0 || Text(value, maximum); }
        /// <summary>
        /// Requires non-empty text within the length limit with no control, surrogate or format
        /// characters, so characters outside the Basic Multilingual Plane are rejected.
        /// </summary>
        private static bool Text(string value, int maximum)
        {
            if (string.IsNullOrEmpty(value) || value.Length > maximum) return false;
            foreach (char c in value)
            {
                UnicodeCategory category = char.GetUnicodeCategory(c);
                if (char.IsControl(c) || char.IsSurrogate(c) ||
                    category == UnicodeCategory.Format) return false;
            }
            return true;
        }
        private static InvalidOperationException Bad()
        { return new InvalidOperationException("The ascension recipe dependency graph is unsupported or ambiguous."); }
    }
}

using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;

namespace CriticalPath
{
    // One making recipe, as the game declares it: which station makes it and at what level,
    // which station piece the player must own first (if any), and what materials it costs.
    public class Making
    {
        public string Station = "";    // CraftingStation prefab name; "" = hand-craftable
        public int Level = 1;          // station level required
        public string Piece = "";      // prefab that builds the station at level 1; "" if none
        public List<string> Materials = new List<string>();
    }

    // The game's recipe data, assembled into plain typed structures so the search code
    // downstream stays free of Unity and game types.
    public class Planner
    {
        public HashSet<string> Known = new HashSet<string>();         // prefab names the player can craft now
        public Dictionary<string, int> StationLevels = new Dictionary<string, int>();
        public HashSet<string> Built = new HashSet<string>();         // station pieces already in reach
        public Dictionary<string, Making> Makings = new Dictionary<string, Making>();
        public Dictionary<string, string> StationPieces = new Dictionary<string, string>(); // station -> its build piece
        public Dictionary<string, List<string>> Extensions = new Dictionary<string, List<string>>(); // station -> level-2 pieces
        public Dictionary<string, string> Gathers = new Dictionary<string, string>(); // raw gather: item -> material it gives

        public const string GatherPrefix = "gather:";   // marks a step that gathers a raw resource
        /// <summary>
        /// Every walk shares this set, so Blocker, Make and Get each clear it first. An id already
        /// on the current path, or a path already MaxDepth (8) deep, counts as impossible and gives
        /// null.
        /// </summary>
        private readonly HashSet<string> visiting = new HashSet<string>();  // cut dependency loops

        const int MaxDepth = 8;

        // Like Make, but reporting what stops the chain: the deepest unmet requirement,
        // or null when nothing is blocked (the item is craftable now, or impossible).
        public string Blocker(string id)
        {
            visiting.Clear();
            return BlockerOf(id);
        }

        string BlockerOf(string id)
        {
            Making r;
            // An unknown recipe, a loop and the depth cap all give null here, which callers read
            // the same as nothing blocked.
            if (!Makings.TryGetValue(id, out r) || visiting.Count >= MaxDepth || !visiting.Add(id))
                return null;
            // Removing the id afterwards limits loop detection to the current path, so two
            // materials that share a prerequisite are both walked.
            try
            {
                string b = StationBlocker(r.Station, r.Level);
                // The station is checked before its piece and the materials, and the first blocker
                // found is the one reported.
                if (b == null && r.Piece.Length > 0 && !Built.Contains(r.Piece)) b = BlockerOf(r.Piece);
                foreach (var mat in r.Materials)
                {
                    if (b != null) break;
                    b = MaterialBlocker(mat);
                }
                return b;
            }
            finally { visiting.Remove(id); }
        }

        string StationBlocker(string station, int level)
        {
            if (station.Length == 0) return null;
            int have;
            StationLevels.TryGetValue(station, out have);
            if (have == 0)
            {
                string p;
                if (StationPieces.TryGetValue(station, out p) && !Built.Contains(p)) { var b = BlockerOf(p); if (b != null) return b; }
                have = 1;
            }
            if (have >= level) return null;
            List<string> exts;
            if (!Extensions.TryGetValue(station, out exts)) return null;
            // An extension that isn't impossible, even one with prerequisites of its own, means
            // the level is reachable, so nothing is reported.
            if (exts.Any(e => PieceStep(e) != null)) return null; // buildable extension can do the level now
            return exts.Select(BlockerOf).FirstOrDefault(b => b != null);
        }

        string MaterialBlocker(string item)
        {
            if (Known.Contains(item)) return null;
            if (Makings.ContainsKey(item)) return BlockerOf(item);
            string raw;
            // With no recipe and no gather source, the item itself is the blocker.
            if (!Gathers.TryGetValue(item, out raw)) return item; // raw gather resource not yet unlocked
            return MaterialBlocker(raw);
        }

        // The next step toward making `id`: "" when nothing is missing, null when it can't be made.
        public string Make(string id)
        {
            visiting.Clear();
            return MakeStep(id);
        }

        public string Get(string item)
        {
            visiting.Clear();
            return MaterialStep(item);
        }

        // What must exist before `id` can be built: its crafting station (levelling
        // it if the piece needs a higher level), that station's own build piece, and
        // then each material. "" when there's nothing to do; null when something in
        // the chain can neither be made nor gathered.
        string MakeStep(string id)
        {
            if (!Makings.TryGetValue(id, out Making r) || visiting.Count >= MaxDepth
                || !visiting.Add(id))
                return null;
            try
            {
                // Every requirement is worked out before one is chosen. One impossible material
                // therefore makes the whole item null even while the station step is still
                // pending. Otherwise the first non-empty step wins, in the order station, piece,
                // materials.
                var steps = new List<string> { StationStep(r.Station, r.Level) };
                if (r.Piece.Length > 0) steps.Add(PieceStep(r.Piece));
                steps.AddRange(r.Materials.Select(MaterialStep));
                return steps.Contains(null) ? null
                    : (steps.FirstOrDefault(step => step != "") ?? "");
            }
            finally { visiting.Remove(id); }
        }

        // The prerequisite to *have* `station` at `level`, walking the station's own
        // upgrade chain: extension pieces that still need building, then crafting a
        // higher station piece.  "" when there's nothing to do; null when nothing
        // buildable gets the station any closer than it already is.
        string StationStep(string station, int level)
        {
            if (station.Length == 0) return "";
            int have;
            StationLevels.TryGetValue(station, out have);
            if (have == 0)
            {
                // No such station in reach yet: build its piece first.
                string built = StationPieces.TryGetValue(station, out var p) ? PieceStep(p) : null;
                // This is null when the station has no known piece or its piece can't be made. A
                // non-empty step is that piece or one of its prerequisites.
                if (built != "") return built;
                have = 1;  // it exists now (being built this step); level 1 is all a plan can assume
            }
            if (have >= level) return "";
            List<string> extensions;
            if (Extensions.TryGetValue(station, out extensions))
                foreach (var e in extensions)
                {
                    var step = PieceStep(e);  // "" = placement possible now, string = prereq; skip on null
                    // The first extension that can be reached is taken and later ones aren't
                    // looked at.
                    if (step != null) return step;
                }
            return null;
        }

        // What must exist before `piece` can be built: nothing when it's already in
        // reach, otherwise all that *it* forces (its own station levels, pieces,
        // materials), or the piece itself when nothing else is missing.
        // null when the piece can't be made.
        string PieceStep(string piece)
        {
            if (Built.Contains(piece)) return "";
            var sub = MakeStep(piece);
            // With nothing missing, building the piece itself is the next step.
            return sub == "" ? piece : sub;
        }

        // What must exist to get `item` into the inventory: nothing if already known,
        // else its recipe and everything it forces, else gathering it from its raw source.
        string MaterialStep(string item)
        {
            if (Known.Contains(item)) return "";
            if (Makings.ContainsKey(item))
            {
                var sub = MakeStep(item);
                return sub == "" ? item : sub;  // nothing missing: make the item itself
            }
            string raw;
            if (Gathers.TryGetValue(item, out raw))
            {
                var sub = MaterialStep(raw);
                // Once the raw source is in hand, the step is gathering, written as "gather:"
                // followed by the item.
                return sub == "" ? GatherPrefix + item : sub;
            }
            return null;
        }
    }

    // The hint logic, kept free of Unity and game types so it can be exercised
    // outside the game with a stub Planner.
    public static class PathRules
    {
        const int MaxPerTier = 2; // cap any one tier's share of the picks
        const int NoGroup = 0;  // pieces that share no comfort group
        const char RecordSeparator = ';';
        const char FieldSeparator = '|';
        const char LevelSeparator = '@';

        // Chooses the displayed suggestions from everything currently possible:
        // latest discoveries lead, then the best of each tier, then whatever is left.
        public static List<Suggestion> Choose(IEnumerable<Suggestion> suggestions, int count)
        {
            // Latest comes first, then lower Tier, Ready, higher Value and Sequence, with ordinal
            // Name breaking ties. GroupBy keeps the first member, so only the highest-ranked
            // suggestion per Id survives.
            var ranked = suggestions.OrderByDescending(s => s.Latest).ThenBy(s => s.Tier)
                .ThenByDescending(s => s.Ready).ThenByDescending(s => s.Value)
                .ThenByDescending(s => s.Sequence).ThenBy(s => s.Name, StringComparer.Ordinal)
                .GroupBy(s => s.Id).Select(sameStep => sameStep.First()).ToList();
            var chosen = ranked.Where(s => s.Latest).Take(count).ToList();
            // The tier cap counts latest picks too and applies only in this pass. With count 5 and
            // three non-latest steps of one tier, the third is skipped unless room is left for the
            // fill pass below.
            foreach (var s in ranked.Where(s => !s.Latest))
                if (chosen.Count < count && chosen.Count(c => c.Tier == s.Tier) < MaxPerTier) chosen.Add(s);
            foreach (var s in ranked)
                if (chosen.Count < count && !chosen.Contains(s)) chosen.Add(s);
            // The picks were added pass by pass, so this restores rank order.
            return chosen.OrderBy(s => ranked.IndexOf(s)).ToList();
        }

        // Discoveries can arrive together; everything that shares the most recent
        // unlock time is the one arrival the suggestions lead with.
        public static HashSet<string> LatestBatch(List<KeyValuePair<string, string>> unlocks)
        {
            var latest = new HashSet<string>();
            var last = unlocks.Count > 0 ? unlocks[unlocks.Count - 1].Value : "";
            // Unlocks must be in arrival order. With [(a,t1),(b,t2),(c,t2)] the batch is {b,c}. An
            // empty last time gives an empty batch.
            for (int n = unlocks.Count - 1; last.Length > 0 && n >= 0 && unlocks[n].Value == last; n--)
                latest.Add(unlocks[n].Key);
            return latest;
        }

        // Cheapest set of armor pieces that meets the remaining need: best armor per
        // material within each slot (so two chest options don't both get picked), then
        // the best of those per material overall, until the shortfall is covered.
        public static List<string> KeyArmor(IEnumerable<ArmorOption> options, float needed)
        {
            // Options with no gain are dropped. Each slot keeps one option, the best gain per
            // material, with the larger gain breaking ties.
            var cheapest = options.Where(option => option.Gain > 0).GroupBy(option => option.Slot)
                .Select(slot => slot.OrderByDescending(option => option.GainPerMaterial)
                    .ThenByDescending(option => option.Gain).First())
                .OrderByDescending(option => option.GainPerMaterial);
            var chosen = new List<string>();
            foreach (var option in cheapest)
            {
                // This is greedy and stops once the shortfall is covered, so it may overshoot. If
                // all slots together fall short, every slot's option is returned. A need of 10
                // with a 6-gain option at 2 per material and an 8-gain option at 1 per material
                // picks both.
                if (needed <= 0) break;
                chosen.Add(option.Id);
                needed -= option.Gain;
            }
            return chosen;
        }

        // The suggestions that are neither armor nor boss steps.
        public static List<Suggestion> WhenReady(IEnumerable<Suggestion> suggestions)
            => suggestions.Where(s => s.Tier != Tier.Armor && s.Tier != Tier.Boss).ToList();

        // Which of a food's effects actually improve over what the player already eats.
        public static string FoodGain(float health, float stamina, float eitr,
            float oldHealth, float oldStamina, float oldEitr, bool magic)
        {
            var gains = new List<string>();
            // Eitr counts only for magic food. When no stat is strictly better, the result is
            // "overall".
            if (magic && eitr > oldEitr) gains.Add("eitr");
            if (health > oldHealth) gains.Add("health");
            if (stamina > oldStamina) gains.Add("stamina");
            return gains.Count > 0 ? string.Join("/", gains.ToArray()) : "overall";
        }

        // How good a single piece's armor number is for its place on the rung.
        public static string ArmorRating(float armor, float minimum)
        {
            if (armor < minimum) return "low";
            // With minimum 10, below 10 is low, 10 to under 13 is min, 13 to under 16 is good, and
            // 16 and up is great.
            if (armor >= minimum * 1.6f) return "great";
            return armor >= minimum * 1.3f ? "good" : "min";
        }

        // Whether a resource list covers every cost.
        public static bool HasAll(IEnumerable<KeyValuePair<string, int>> costs, Dictionary<string, int> stock)
            => costs.All(cost => stock.TryGetValue(cost.Key, out var amount) && amount >= cost.Value);

        // The entry for a station at a level ("Workbench@1").
        public static string StationEntry(string station, int level) => station + LevelSeparator + level;

        // The first entry that is new since last time; a station keeps its level, so each level
        // is an arrival of its own.
        public static string NewDiscovery(HashSet<string> before, HashSet<string> now)
            => now.FirstOrDefault(candidate => !before.Contains(candidate)) ?? "";

        // Comfort pieces worth building: every unbuilt piece outside a group, and in
        // each group the best unbuilt piece when it beats the best one already built.
        public static List<string> ComfortToBuild(IEnumerable<ComfortPiece> pieces)
        {
            var chosen = new List<string>();
            // Pieces with zero or negative comfort are never suggested.
            foreach (var group in pieces.Where(p => p.Comfort > 0).GroupBy(p => p.Group))
            {
                if (group.Key == NoGroup) { chosen.AddRange(group.Where(p => !p.Built).Select(p => p.Id)); continue; }
                // A group with nothing built starts at 0, so its best unbuilt piece is picked.
                int reached = group.Where(p => p.Built).Select(p => p.Comfort).DefaultIfEmpty(0).Max();
                var best = group.Where(p => !p.Built).OrderByDescending(p => p.Comfort).FirstOrDefault();
                if (best != null && best.Comfort > reached) chosen.Add(best.Id);
            }
            return chosen;
        }

        // Config values save as compact strings (";" separates records, "|" the fields).
        /// <summary>
        /// Null text parses as an empty set, and empty ids are dropped.
        /// </summary>
        public static HashSet<string> ParseSet(string text)
            => new HashSet<string>((text ?? "").Split(RecordSeparator).Where(id => id.Length > 0));
        public static string FormatSet(IEnumerable<string> ids) => string.Join(RecordSeparator, ids.ToArray());

        /// <summary>
        /// Ids and times must not contain ';' or '|' or they won't survive a round trip. Records
        /// without exactly two fields, or with an empty id, are dropped.
        /// </summary>
        public static List<KeyValuePair<string, string>> ParseUnlocks(string text)
            => (text ?? "").Split(RecordSeparator).Select(record => record.Split(FieldSeparator)).Where(fields => fields.Length == 2 && fields[0].Length > 0)
                   .Select(fields => new KeyValuePair<string, string>(fields[0], fields[1])).ToList();
        public static string FormatUnlocks(IEnumerable<KeyValuePair<string, string>> unlocks)
            => string.Join(RecordSeparator, unlocks.Select(pair => pair.Key + FieldSeparator + pair.Value).ToArray());
    }
}

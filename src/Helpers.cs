using System;

namespace CriticalPath
{
    /// <summary>
    /// Choose keeps only the highest-ranked suggestion per Id, so the same step offered for several
    /// reasons shows once.
    /// </summary>
    public class Suggestion
    {
        public string Id;          // step to recognize when completed
        public string Name;
        public string Reason;
        public string Detail;
        public Tier Tier;
        public int Sequence;
        public bool Latest;
        public bool Ready;    // can do this step
        public float Value;
        public string For = "";
    }

    // The kinds of suggestion, in the order Candidates gathers them. Choose ranks a lower tier first.
    public enum Tier
    {
        Harvest,
        Journey,
        Food,
        Armor,
        Boss,
        Comfort,
        Station
    }

    // One wearable for Best Armor: which slot it fills, how much of the need it
    // meets on its own, and how many materials it costs.
    public class ArmorOption
    {
        public string Id;
        public int Slot;    // one option per slot can count
        public float Gain;  // the need it meets
        public int Cost;    // how many materials it takes to craft

        /// <summary>
        /// A cost of zero is treated as one, so a 5-gain option costing nothing rates 5.
        /// </summary>
        public float GainPerMaterial => Gain / Math.Max(Cost, 1);
    }

    // One comfort piece: its group (0 = no group), the comfort it gives, and
    // whether it's built.
    public class ComfortPiece
    {
        public string Id;
        public int Group;
        public int Comfort;
        public bool Built;
    }
}

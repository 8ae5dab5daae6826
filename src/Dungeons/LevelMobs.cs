using System.Collections.Generic;

namespace RagnarokJobs.Dungeons
{
    // The mob kinds of one dungeon level: a main kind, two alternates with their shares, and a den kind.
    internal sealed class LevelMobs
    {
        public RoDungeonMobs.Kind Main;
        public RoDungeonMobs.Kind Alt;
        public RoDungeonMobs.Kind Alt2;
        public RoDungeonMobs.Kind Den;
        public float AltShare;
        public float Alt2Share;

        public RoDungeonMobs.Kind[] Kinds()
        {
            var kinds = new List<RoDungeonMobs.Kind>();
            // Missing kinds are skipped; the order is always main, alt, alt2, den.
            foreach (RoDungeonMobs.Kind kind in new[] { Main, Alt, Alt2, Den })
            {
                if (kind != null)
                    kinds.Add(kind);
            }
            return kinds.ToArray();
        }
    }
}

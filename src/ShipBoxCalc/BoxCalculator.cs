using System;
using System.Collections.Generic;

namespace ShipBoxCalc
{
    /// <summary>
    /// Packs boxes into one container, largest first. Each box goes into the first free space that
    /// holds it in one of its six turns, at that space's corner, and the space left beside, in
    /// front of and above it becomes three new free spaces. A box that fits no space, or would take
    /// the container over its weight (when it has one), is not packed.
    /// </summary>
    public class BoxCalculator
    {
        protected List<Box> m_boxesPacked = new List<Box>();
        protected List<Box> m_boxesNotPacked = new List<Box>();
        protected int m_volumeUsed = 0;

        public BoxCalculator(Box container, List<Box> boxes)
        {
            // free spaces as { width, length, depth }
            List<int[]> spaces = new List<int[]>();
            spaces.Add(new int[] { container.Width, container.Length, container.Depth });
            List<Box> sorted = new List<Box>(boxes);
            sorted.Sort(delegate(Box a, Box b) { return b.vol.CompareTo(a.vol); });

            int weight = 0;
            foreach (Box box in sorted)
            {
                int[] turn = null;
                int spaceIndex = 0;
                if (container.Weight <= 0 || weight + box.Weight <= container.Weight)
                    for (int i = 0; turn == null && i < spaces.Count; i++)
                    {
                        turn = fitIn(box, spaces[i]);
                        spaceIndex = i;
                    }
                if (turn == null)
                {
                    m_boxesNotPacked.Add(box);
                    continue;
                }

                int[] space = spaces[spaceIndex];
                spaces.RemoveAt(spaceIndex);
                addSpace(spaces, space[0] - turn[0], space[1], space[2]);
                addSpace(spaces, turn[0], space[1] - turn[1], space[2]);
                addSpace(spaces, turn[0], turn[1], space[2] - turn[2]);

                m_boxesPacked.Add(box);
                weight += box.Weight;
                m_volumeUsed += box.vol;
            }
        }

        public List<Box> BoxesPacked { get { return m_boxesPacked; } }
        public List<Box> BoxesNotPacked { get { return m_boxesNotPacked; } }
        public int VolumeUsed { get { return m_volumeUsed; } }

        protected static int[] fitIn(Box box, int[] space)
        {
            int w = box.Width, l = box.Length, d = box.Depth;
            int[][] turns = { new int[] { w, l, d }, new int[] { w, d, l }, new int[] { l, w, d },
                              new int[] { l, d, w }, new int[] { d, w, l }, new int[] { d, l, w } };
            foreach (int[] turn in turns)
                if (turn[0] <= space[0] && turn[1] <= space[1] && turn[2] <= space[2])
                    return turn;
            return null;
        }

        protected static void addSpace(List<int[]> spaces, int width, int length, int depth)
        {
            if (width > 0 && length > 0 && depth > 0)
                spaces.Add(new int[] { width, length, depth });
        }
    }
}

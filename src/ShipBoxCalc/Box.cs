using System;
using Swaf.BizObj;

namespace ShipBoxCalc
{
    /// <summary>
    /// A box to be packed, measured in hundredths of an inch and in ounces (see Measure), made from
    /// a bizobj with dimensions.width/length/depth and maxWeight amounts and units.
    /// </summary>
    public class Box
    {
        protected IBizObj m_bizObj;
        protected int m_width, m_length, m_depth, m_weight;

        public Box(IBizObj bizObj, int width, int length, int depth, int weight)
        {
            m_bizObj = bizObj;
            m_width = width;
            m_length = length;
            m_depth = depth;
            m_weight = weight;
        }

        public Box(Box box) : this(box.m_bizObj, box.m_width, box.m_length, box.m_depth, box.m_weight)
        {
        }

        /// <summary>
        /// Returns null when a side is missing, zero or in a unit Measure does not know.
        /// </summary>
        public static Box createFromBizObj(IBizObj bizObj)
        {
            int[] dims = readDimensions(bizObj);
            return dims == null ? null : new Box(bizObj, dims[0], dims[1], dims[2], readWeight(bizObj));
        }

        protected static int[] readDimensions(IBizObj bizObj)
        {
            string[] sides = { "width", "length", "depth" };
            int[] dims = new int[3];
            for (int i = 0; i < 3; i++)
            {
                dims[i] = Measure.convertToHundredthsOfInch(Convert.ToDecimal(bizObj["dimensions." + sides[i] + ".amount"]),
                    Convert.ToString(bizObj["dimensions." + sides[i] + ".unit"]));
                if (dims[i] <= 0)
                    return null;
            }
            return dims;
        }

        protected static int readWeight(IBizObj bizObj)
        {
            return Measure.convertToOunces(Convert.ToDecimal(bizObj["maxWeight.amount"]), Convert.ToString(bizObj["maxWeight.unit"]));
        }

        public IBizObj BizObj { get { return m_bizObj; } }
        public int Width { get { return m_width; } }
        public int Length { get { return m_length; } }
        public int Depth { get { return m_depth; } }
        public int Weight { get { return m_weight; } }

        /// <summary>
        /// Volume in cubic inches, rounded up so that every box counts for at least 1.
        /// </summary>
        public int vol
        {
            get { return (int)(((long)m_width * m_length * m_depth + 999999) / 1000000); }
        }

        public int LargestDim
        {
            get { return Math.Max(m_width, Math.Max(m_length, m_depth)); }
        }
    }
}

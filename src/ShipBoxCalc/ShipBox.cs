using System;
using System.Collections;
using System.Collections.Generic;
using Swaf.BizObj;

namespace ShipBoxCalc
{
    /// <summary>
    /// A shipping box option of a provider: its Weight is the most it may carry, and Contents are
    /// the boxes packed into it.
    /// </summary>
    public class ShipBox : Box
    {
        protected int m_priority;
        // No box field holds a minimum fill, so any fill is enough.
        protected int m_minPercentFill = 0;
        protected int m_percentFilled = 0;
        protected List<Box> m_contents = new List<Box>();

        public ShipBox(IBizObj bizObj, int width, int length, int depth, int maxWeight, int priority)
            : base(bizObj, width, length, depth, maxWeight)
        {
            m_priority = priority;
        }

        /// <summary>
        /// Copies the box option with empty contents.
        /// </summary>
        public ShipBox(ShipBox box) : base(box)
        {
            m_priority = box.m_priority;
            m_minPercentFill = box.m_minPercentFill;
        }

        public static new ShipBox createFromBizObj(IBizObj bizObj)
        {
            int[] dims = readDimensions(bizObj);
            return dims == null ? null : new ShipBox(bizObj, dims[0], dims[1], dims[2], readWeight(bizObj), Convert.ToInt32(bizObj["priority"]));
        }

        public int Priority { get { return m_priority; } }
        public int MinPercentFill { get { return m_minPercentFill; } }
        public int PercentFilled { get { return m_percentFilled; } set { m_percentFilled = value; } }
        public List<Box> Contents { get { return m_contents; } set { m_contents = value; } }

        /// <summary>
        /// Copies of one box option are the same box.
        /// </summary>
        public bool IsSameBox(ShipBox box)
        {
            return box != null && box.m_bizObj == m_bizObj;
        }

        /// <summary>
        /// A copy of the box option's bizobj with its sides in linearUnits, the weight of its
        /// contents as maxWeight in weightUnits, and the contents' bizobjs as products.
        /// </summary>
        public IBizObj createBoxBizObj(string linearUnits, string weightUnits)
        {
            IBizObj box = (IBizObj)m_bizObj.Clone();
            box["dimensions.width.amount"] = Measure.convertFromHundredsthOfInch(m_width, linearUnits);
            box["dimensions.length.amount"] = Measure.convertFromHundredsthOfInch(m_length, linearUnits);
            box["dimensions.depth.amount"] = Measure.convertFromHundredsthOfInch(m_depth, linearUnits);
            box["dimensions.width.unit"] = box["dimensions.length.unit"] = box["dimensions.depth.unit"] = linearUnits;

            int weight = 0;
            IList products = (IList)box["products"];
            foreach (Box content in m_contents)
            {
                weight += content.Weight;
                products.Add(content.BizObj);
            }
            box["maxWeight.amount"] = Measure.convertFromOunces(weight, weightUnits);
            box["maxWeight.unit"] = weightUnits;
            return box;
        }
    }
}

using System;
using System.Collections.Generic;

namespace ShipBoxCalc
{
    /// <summary>
    /// Suggests shipping boxes for a list of products. Each pass packs what it can into one box and
    /// hands the leftovers to the next pass; the results collect in SuggestedShipmentBoxes.
    /// </summary>
    public class ShipmentCalculator
    {
        protected List<Box> m_shipmentProducts = null;
        protected List<ShipBox> m_shipmentBoxOptions = null;
        protected List<ShipBox> m_suggestedShipmentBoxes = null;
        protected int m_numBoxCalCalls = 0;

        public ShipmentCalculator(List<ShipBox> boxOptions, List<Box> shipmentProducts)
        {
            m_suggestedShipmentBoxes = new List<ShipBox>();
            List<Box> productsNotPacked = shipmentProducts;
            int lastSize = 0;
            
            ShipBox shipBox;
            
            // loop through priority 1 boxes
            do
            {                
                // Stop when everything is packed or a pass packed nothing new. Comparing with
                // lastSize keeps the loop from running forever on products no box of this priority
                // can take.
                List<Box> leftOverAfterPass = getShipBoxForProducts(boxOptions, productsNotPacked, 1, out shipBox);
                if (leftOverAfterPass == null)
                {
                    break;
                }
                productsNotPacked = leftOverAfterPass;
                if (shipBox != null && shipBox.Contents.Count > 0)
                {
                    m_suggestedShipmentBoxes.Add(shipBox);
                }
                if (productsNotPacked == null || productsNotPacked.Count == 0
                    || lastSize == productsNotPacked.Count)
                {
                    break;
                }
                // lastSize carries over into the priority 2 loop, so that loop's first pass is
                // compared with the last priority 1 count.
                lastSize = productsNotPacked.Count;

            } while (true);

                // loop through priority 2 boxes
            if (productsNotPacked != null) do
                {
                    // Priority 2 boxes only get the products that priority 1 boxes could not hold.
                    productsNotPacked = getShipBoxForProducts(boxOptions, productsNotPacked, 2, out shipBox);
                    if (shipBox != null && shipBox.Contents.Count > 0)
                    {
                        m_suggestedShipmentBoxes.Add(shipBox);
                    }
                    if (productsNotPacked == null || productsNotPacked.Count == 0
                        || lastSize == productsNotPacked.Count)
                    {
                        break;
                    }
                    lastSize = productsNotPacked.Count;

                } while (true);
        }


        public List<ShipBox> SuggestedShipmentBoxes
        {
            get { return m_suggestedShipmentBoxes; }
        }

        public int NumBoxCalcCalls
        {
            get { return m_numBoxCalCalls; }
        }

        /// <summary>
        /// Returns the products left unpacked and sets candidateShipBox to the box used. It returns
        /// null, with a null box, when no box option has this priority.
        /// </summary>
        protected List<Box> getShipBoxForProducts(List<ShipBox> boxOptions, List<Box> shipmentProducts, 
                                    int priority, out ShipBox candidateShipBox)
        {
            // determine volume needed
            int volNeeded = 0;
            int largestSideNeeded = 0;
            // For example, products with volumes 10 and 20 need a box with vol above 30 and a
            // largest side at least as long as the longest product side.
            foreach (Box b in shipmentProducts)
            {
                volNeeded += b.vol;
                if (b.LargestDim > largestSideNeeded) largestSideNeeded = b.LargestDim;
            }

           
            // first find a box that holds all the items
            // if none of the boxes contain it all then find a box with the 
            //  largest volume and use that box
            candidateShipBox = null;
            foreach (ShipBox b in boxOptions)
            {
                // The first box that fits is taken, so this only gives the smallest fit if
                // boxOptions is sorted smallest first.
                if (b.Priority != priority) continue;
                // be sure box is big enough to hold the largest product
                // don't allow boxes with equal vol, we want the smallest fit box
                // smallest fit is the first one satisfying the vol and largest dim constraint
                // smallest is sorted first. don't allow boxes with large vol but small dim
                if (b.vol > volNeeded && b.LargestDim >= largestSideNeeded)
                {
                    // this box fits products, break out of loop
                    candidateShipBox = b;
                    break;
                }
                // If no box fits, the largest box of this priority is kept so that as much as
                // possible still gets packed.
                if (candidateShipBox == null || 
                    (candidateShipBox != null && b.vol > candidateShipBox.vol))
                {
                    // store max vol box in case no boxes fit all the products
                    candidateShipBox = b;
                }
            }
            
            ShipBox nextSmallestBox;
            ShipBox nextLargestBox;
            List<Box> productsLeftOver = null;
            if (candidateShipBox == null) return null;

            // get the copy of the ship box
            candidateShipBox = new ShipBox(candidateShipBox);

            List<Box> boxesLeftOverTemp = null;
            List<Box> productsPacked = shipmentProducts;
            int lastNumPacked = 0;
            bool triedLargerBox = false;
            nextSmallestBox = candidateShipBox;
            while (true)
            {
                // pack the products into the current box, the first left over list is kept
                productsPacked = packInBox(nextSmallestBox, productsPacked, out boxesLeftOverTemp);
                // Only the first leftover list is kept unless a later branch below replaces it.
                if (productsLeftOver == null) productsLeftOver = boxesLeftOverTemp;
                
                // if we have products that can't fit into the boxOption
                // we need to fit them in the next largest boxOption
                if (productsPacked.Count != shipmentProducts.Count)
                {
                    nextLargestBox = getNextLargestBox(nextSmallestBox, boxOptions);
                    if (nextLargestBox != null)
                    {
                        // we have next biggest object as option
                        triedLargerBox = true;
                        nextSmallestBox = nextLargestBox;
                        productsPacked = shipmentProducts;
                        continue;
                    }
                    // If the larger boxes are used up, stop with the leftovers from the last
                    // attempt.
                    if (triedLargerBox)
                    {
                        productsLeftOver = boxesLeftOverTemp;
                        break;
                    }
                }
                else if (triedLargerBox)
                {
                    productsLeftOver = boxesLeftOverTemp;
                    break;
                }

                // stop when the box meets its min percent fill
                if (nextSmallestBox.PercentFilled >= nextSmallestBox.MinPercentFill && (lastNumPacked == 0 || productsPacked.Count == lastNumPacked))
                {
                    productsLeftOver = boxesLeftOverTemp;
                    break;
                }

                // if we are here the smaller box holds fewer products than the last one
                // so go back to the candidate box
                if (lastNumPacked != 0 && productsPacked.Count != lastNumPacked)
                {
                    nextSmallestBox = candidateShipBox;
                    break;
                }
                
                // get the next smallest box
                lastNumPacked = productsPacked.Count;
                nextSmallestBox = getNextSmallestBox(nextSmallestBox, boxOptions);

                // if there are no more ship boxes break out of the loop
                // can't have > 100% in box or small forced box is smaller than products in it already
                if (nextSmallestBox == null || nextSmallestBox.vol < TotalBoxListVol(productsPacked))
                {
                    nextSmallestBox = candidateShipBox;
                    break;
                }
            }
            // The returned box is the last one tried or the candidate box, whichever a branch
            // above chose.
            candidateShipBox = nextSmallestBox;

            return productsLeftOver;
        }

        protected int TotalBoxListVol(List<Box> boxes)
        {
            int vol = 0;
            foreach (Box box in boxes)
            {
                vol += box.vol;
            }
            return vol;
        }

        /// <summary>
        /// Walks backward from the given box, which assumes the list is in ascending size order.
        /// Returns a copy of the first earlier box of the same priority with a smaller vol, or
        /// null.
        /// </summary>
        protected ShipBox getNextSmallestBox(ShipBox box, List<ShipBox> boxOptions)
        {
            bool foundBox = false;
            // find the index of the ShipBox
            for (int i = boxOptions.Count - 1; i >= 0; i--)
            {
                if (boxOptions[i].IsSameBox(box))
                {
                    // found the box
                    foundBox = true;
                }
                else if(foundBox)
                {
                    if (boxOptions[i].vol < box.vol && box.Priority == boxOptions[i].Priority)
                    {
                        // we have the next smallest box return it
                        return new ShipBox(boxOptions[i]);
                    }
                }
            }

            return null; // no more boxes
        }

        /// <summary>
        /// Mirror of getNextSmallestBox: walks forward and returns a copy of the first larger box
        /// of the same priority, or null.
        /// </summary>
        protected ShipBox getNextLargestBox(ShipBox box, List<ShipBox> boxOptions)
        {
            bool foundBox = false;
            // find the index of the ShipBox
            for (int i = 0; i < boxOptions.Count; i++)
            {
                if (boxOptions[i].IsSameBox(box))
                {
                    // found the box
                    foundBox = true;
                }
                else if (foundBox)
                {
                    if ( boxOptions[i].vol > box.vol && box.Priority == boxOptions[i].Priority)
                    {
                        // we have the next largest box return it
                        return new ShipBox(boxOptions[i]);
                    }
                }
            }

            return null; // no more boxes
        }

        // returns the Box objects packed into the container
        // if some are not packed they are returned in the notPacked List<Box>
        protected List<Box> packInBox(ShipBox shipBox, List<Box> shipmentProducts, out List<Box> notPacked)
        {
            m_numBoxCalCalls++;
            BoxCalculator boxCalc = new BoxCalculator(shipBox, shipmentProducts);

            // calculate % filled
            shipBox.Contents = boxCalc.BoxesPacked;
            // Integer percent, rounded down. For example, 45 used of 60 gives 75. A box with vol 0
            // would divide by zero.
            shipBox.PercentFilled = (boxCalc.VolumeUsed * 100) / shipBox.vol;

            notPacked = boxCalc.BoxesNotPacked;
            
            return boxCalc.BoxesPacked;
        }       
    }
}

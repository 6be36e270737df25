/*
 * Tracks free address ranges as start/end pairs, keeping them sorted by start and merging ranges
 * that touch. MemoryHole compares by start alone, so ArrayList.Sort keeps the list in ascending
 * start order. Add first tries to grow an existing hole whose edge meets the new one; otherwise it
 * appends the hole and re-sorts. It then calls MergeAdjacentMemHoles to join any neighbours that
 * now touch. Get, Pop and FindOfSizeAtLeast hand out the list's own objects, so changing a
 * returned hole changes the list. RemoveFilledHoles then drops any hole shrunk to size zero.
 */
using System;
using System.Collections;

namespace Rennenor.RennenorClient.Rex
{
    class MemoryHole : IComparable
    {
        /// <summary>
        /// GetSize is end minus start, so a hole from 100 to 164 has size 64.
        /// </summary>
        public long start, end;

        /// <summary>
        /// Only start is compared, so two holes with equal starts sort as equal whatever their
        /// ends; any other type throws.
        /// </summary>
        public int CompareTo(object rhs)
        {
            if (rhs is MemoryHole)
            {
                return start.CompareTo(((MemoryHole)rhs).start);
            }
            else
            {
                throw new ArgumentException("object is not of type MemoryHole");
            }
        }

        public MemoryHole(long _start, long _end)
        {
            start = _start;
            end = _end;
        }

        public long GetSize()
        {
            return end - start;
        }
    }

    class MemoryHoleManager
    {
        private ArrayList memHoleList = new ArrayList();

        public int GetNumMemoryHoles()
        {
            return memHoleList.Count;
        }

        /// <summary>
        /// Because the list is sorted, this removes the hole with the lowest start; it returns null
        /// when the list is empty.
        /// </summary>
        public MemoryHole Pop()
        {
            if (memHoleList.Count > 0)
            {
                MemoryHole mhTemp = (MemoryHole)memHoleList[0];
                memHoleList.RemoveAt(0);
                return mhTemp;
            }
            else
            {
                return null;
            }
        }

        public MemoryHole Get(int i)
        {
            return (MemoryHole)memHoleList[i];
        }

        public void Add(MemoryHole newMemHole)
        {
            bool addAsNew = true;
            for (int i = 0; i < memHoleList.Count; i++)
            {
                MemoryHole mhTemp = (MemoryHole)memHoleList[i];
                // The new hole ends where this one begins, so this one grows downward: new 50..100
                // with existing 100..164 gives 50..164. Start changed, hence the re-sort.
                if (newMemHole.end == mhTemp.start)
                {
                    mhTemp.start = newMemHole.start;
                    memHoleList.Sort();

                    addAsNew = false;

                    break;
                }
                else if (newMemHole.start == mhTemp.end)
                {
                    mhTemp.end = newMemHole.end;

                    addAsNew = false;

                    break;
                }
                else if (newMemHole.end == mhTemp.end)
                {
                    mhTemp.start = Math.Min(newMemHole.start, mhTemp.start);
                    memHoleList.Sort();

                    addAsNew = false;

                    break;
                }
                else if (newMemHole.start == mhTemp.start)
                {
                    System.Windows.Forms.MessageBox.Show("newMemHole.start == mhTemp.start");

                    break;
                }
            }

            if (addAsNew)
            {
                memHoleList.Add(newMemHole);
                memHoleList.Sort();
            }

            // Growing a hole can make it meet its neighbour. With 0..50 and 100..150, adding
            // 50..100 grows the first to 0..100, and this merge turns it into 0..150.
            MergeAdjacentMemHoles();
        }

        /// <summary>
        /// After each merge the scan restarts from the front, because RemoveAt shifts the later
        /// indexes. The return ends the outer loop so it never reads stale positions.
        /// </summary>
        private void MergeAdjacentMemHoles()
        {
            for (int i = 0; i < memHoleList.Count - 1; i++)
            {
                MemoryHole mh1 = (MemoryHole)memHoleList[i];
                MemoryHole mh2 = (MemoryHole)memHoleList[i + 1];
                if (mh1.end == mh2.start)
                {
                    mh1.end = mh2.end;
                    memHoleList.RemoveAt(i + 1);

                    MergeAdjacentMemHoles();
                    
                    return;
                }
            }
        }

        /// <summary>
        /// First fit in ascending start order; returns null if no hole is large enough.
        /// </summary>
        public MemoryHole FindOfSizeAtLeast(int numBytes)
        {
            for (int i = 0; i < memHoleList.Count; i++)
            {
                MemoryHole mh = (MemoryHole)memHoleList[i];
                if (mh.GetSize() >= numBytes)
                    return mh;
            }

            return null;
        }

        /// <summary>
        /// Restarts the scan after each removal for the same index-shift reason as the merge.
        /// </summary>
        public void RemoveFilledHoles()
        {
            for (int i = 0; i < memHoleList.Count; i++)
            {
                MemoryHole mh = (MemoryHole)memHoleList[i];
                if (mh.GetSize() == 0)
                {
                    memHoleList.RemoveAt(i);

                    RemoveFilledHoles();
                    
                    return;
                }
            }
        }
    }
}

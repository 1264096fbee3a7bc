/*
 * Caches listing rows by 1-based row index and tracks marked rows, each mapped to an item id.
 * GetRowData serves a row from rowCache and, on a miss, calls the callback, which must return 0
 * and leave the row in the cache through CacheRowData. CacheRowData calls ResizeCache before
 * inserting, so the cache stays within cacheLimit unless a single block is larger than the limit.
 * Marked rows are also walked in ascending order through one shared cursor, and every method that
 * changes markedRows rebuilds that cursor.
 */
using System;
using System.Collections.Generic;

namespace Obnevio.RepositoryAccess
{
    [Serializable]
    internal sealed class ScrollingCache
    {
        /// <summary>
        /// GetRowData treats 0 as success; any other return value is thrown as the error code.
        /// </summary>
        public delegate int RowDataCallBackFn(EntryListingBase caller, int rowIndex);

        private int firstRowIndex;
        private int rowCount;
        /// <summary>
        /// Only the constructor can store zero or a negative value here, and ResizeCache then never
        /// evicts.
        /// </summary>
        private int cacheLimit;
        private SortedDictionary<int, EntryListingRow> rowCache;
        /// <summary>
        /// Maps row index to item id; it is sorted by row, so the cursor and GetMarkedRows both run
        /// in ascending row order.
        /// </summary>
        private SortedDictionary<int, int> markedRows;
        /// <summary>
        /// Changing a SortedDictionary invalidates its enumerators, so this cursor must be
        /// recreated after any change to markedRows.
        /// </summary>
        private SortedDictionary<int, int>.Enumerator itorMarkedRow;
        private RowDataCallBackFn cacheCallBack;
        private EntryListingBase caller;

        internal ScrollingCache(int cacheLimit, RowDataCallBackFn callBack, EntryListingBase caller)
        {
            rowCache = new SortedDictionary<int, EntryListingRow>();
            markedRows = new SortedDictionary<int, int>();

            this.cacheLimit = cacheLimit;
            cacheCallBack = callBack.Invoke;
            this.caller = caller;
            firstRowIndex = 1;
            rowCount = 0;
            itorMarkedRow = markedRows.GetEnumerator();
        }

        internal int RowCount
        {
            get
            {
                return rowCount;
            }

            set
            {
                // Negative counts are ignored. Zero lifts the upper bound check in GetRowData.
                if (value < 0)
                {
                    return;
                }

                rowCount = value;
            }
        }

        /// <summary>
        /// Drops rows rowIndex through rowIndex + count - 1. Absent rows are skipped, and marks are
        /// left as they are.
        /// </summary>
        internal void RemoveFromCache(int rowIndex, int count)
        {
            for (int ix = 0; ix < count; ++ix)
            {
                rowCache.Remove(rowIndex + ix);
            }
        }

        internal void Clear()
        {
            // Only cached row data goes; marks and the cursor are kept.
            rowCache.Clear();
        }

        internal int CacheLimit
        {
            get
            {
                return cacheLimit;
            }

            set
            {
                // Zero and negative limits are ignored here.
                if (value > 0)
                {
                    cacheLimit = value;
                }
            }
        }

        internal void CacheRowData(int rowIndex, EntryListingRow[] data)
        {
            int count = data.Length;
            // Evicting first makes room for the whole block. Rows already cached in the block's
            // range are then overwritten, not duplicated.
            ResizeCache(rowIndex, count);

            for (int ix = 0; ix < count; ++ix)
            {
                rowCache[rowIndex + ix] = data[ix];
            }
        }

        internal bool IsRowCached(int rowIndex)
        {
            return rowCache.ContainsKey(rowIndex);
        }

        internal void MarkRow(int rowIndex, int itemId)
        {
            markedRows[rowIndex] = itemId;
        }

        internal bool IsEntryMarked(int entryId)
        {
            // Searches the values one by one, so the cost grows with the number of marked rows.
            return markedRows.ContainsValue(entryId);
        }

        /// <summary>
        /// The cursor is rebuilt at the same position after the removal, so a later
        /// GetNextMarkedRow does not return the removed row.
        /// </summary>
        internal bool UnmarkRow(int rowIndex)
        {
            if (markedRows.ContainsKey(rowIndex))
            {
                // The key is read before Remove, because Remove invalidates the cursor.
                int lastKey = itorMarkedRow.Current.Key;
                bool removed = markedRows.Remove(rowIndex);
                RepositionMarkedRowIterator(lastKey);
                return removed;
            }

            return false;
        }

        private void RepositionMarkedRowIterator(int lastKey)
        {
            // Counts the remaining keys at or below lastKey. With marks {2,5,9} and the cursor on
            // 5, unmarking 5 leaves {2,9}, so passed is 1, the cursor is moved to 2, and the next
            // GetNextMarkedRow returns 9.
            int passed = 0;
            foreach (int key in markedRows.Keys)
            {
                if (key > lastKey)
                {
                    break;
                }
                ++passed;
            }

            itorMarkedRow = markedRows.GetEnumerator();
            for (int ix = 0; ix < passed; ++ix)
            {
                itorMarkedRow.MoveNext();
            }
        }

        internal void UnmarkAllRows()
        {
            markedRows.Clear();
            // Clear invalidates the old enumerator, so a fresh one is made.
            itorMarkedRow = markedRows.GetEnumerator();
        }

        internal int GetMarkedRowCount()
        {
            return markedRows.Count;
        }

        internal bool IsRowMarked(int rowIndex)
        {
            return markedRows.ContainsKey(rowIndex);
        }

        internal int GetMarkedIDByRow(int rowIndex)
        {
            // Throws KeyNotFoundException if the row is not marked.
            return markedRows[rowIndex];
        }

        internal IList<int> GetMarkedRows()
        {
            int[] allVals = new int[markedRows.Count];
            markedRows.Keys.CopyTo(allVals, 0);

            return allVals;
        }

        internal IList<int> GetMarkedEntryIds()
        {
            int[] allVals = new int[markedRows.Count];
            markedRows.Values.CopyTo(allVals, 0);

            return allVals;
        }

        internal void ResetMarkedRowIterator()
        {
            itorMarkedRow = markedRows.GetEnumerator();
        }

        internal bool GetNextMarkedRow(out int rowIndex, out int itemId)
        {
            // Both outputs are 0 once the cursor is exhausted.
            rowIndex = 0;
            itemId = 0;
            if (!itorMarkedRow.MoveNext())
            {
                return false;
            }
            rowIndex = itorMarkedRow.Current.Key;
            itemId = itorMarkedRow.Current.Value;
            return true;
        }

        internal EntryListingRow GetRowData(int rowIndex)
        {
            // With RowCount 10, only rows 1 to 10 pass this check. Row 0 or row 11 throws.
            if (rowIndex < firstRowIndex || (RowCount > 0 && rowIndex >= firstRowIndex + RowCount))
            {
                //out of the range of the cache
                throw new ObnevioRepositoryException("Out of the range of the cache.");
            }

            if (rowCache.ContainsKey(rowIndex))
            {
                return rowCache[rowIndex];
            }

            //fetch data from server
            if (cacheCallBack != null)
            {
                // The callback is expected to fill rowCache for this row, which is checked right
                // after.
                int nReturn = cacheCallBack(caller, rowIndex);
                if (nReturn != 0)
                {
                    throw new ObnevioRepositoryException(nReturn);
                }

                if (rowCache.ContainsKey(rowIndex))
                {
                    return rowCache[rowIndex];
                }
                else
                {
                    //load cache data fail
                    throw new ObnevioRepositoryException("Load data to cache failed.");
                }
            }
            else
            {
                //cache missing
                throw new ObnevioRepositoryException("Cache missing.");
            }
        }

        private void ResizeCache(int rowIndex, int count)
        {
            // A block larger than the limit empties the cache and is still stored whole. With a
            // limit of 100 and 150 incoming rows, the cache holds 150 rows.
            if (cacheLimit > 0 && count > cacheLimit)
            {
                rowCache.Clear();
            }
            else if (cacheLimit > 0 && rowCache.Count + count > cacheLimit)
            {
                //initialize the original variables
                int indexOfSection = rowIndex;
                int countOfSection = count;
                // With 95 cached rows, a limit of 100 and 10 incoming rows, 5 rows must go.
                int numNeed = rowCache.Count + count - cacheLimit;

                List<int> towRemove = new List<int>(rowCache.Keys);

                int ipos = 0;
                int lastIpos = 0;
                int stIpos = 0;
                int endIpos = 0;

                if (ipos != towRemove.Count)
                {
                    ++ipos;
                }

                // Compares each sorted key with the next one; a gap ends a run of consecutive
                // rows. Keys inside the incoming block reduce numNeed, since overwriting them adds
                // no entries. stIpos and endIpos end up framing the run next to the block.
                while (lastIpos != towRemove.Count)
                {
                    if (towRemove[lastIpos] >= rowIndex && towRemove[lastIpos] < rowIndex + count)
                    {
                        numNeed--;
                    }
                    if (ipos == towRemove.Count || (towRemove[lastIpos] + 1 != towRemove[ipos]))
                    {
                        if (towRemove[lastIpos] < indexOfSection - 1)
                        {
                            stIpos = ipos;
                        }
                        if (ipos == towRemove.Count || towRemove[ipos] > indexOfSection + countOfSection + 1)
                        {
                            endIpos = ipos;
                            break;
                        }
                    }
                    lastIpos = ipos;
                    ++ipos;
                }

                // The overlap with the block already covers the excess.
                if (numNeed <= 0)
                {
                    return;
                }

                int originCount = rowCache.Count;
                // Drops every key before stIpos. With cached keys {1,2,8,9,10}, incoming rows 11
                // and 12 and a limit of 5, keys 1 and 2 go, and numNeed reaches 0.
                if (stIpos == towRemove.Count || (towRemove.Count > 0 && stIpos < towRemove.Count && towRemove[stIpos] < indexOfSection))
                {
                    for (int ix = 0; ix < stIpos; ++ix)
                    {
                        rowCache.Remove(towRemove[ix]);
                    }
                    towRemove.RemoveRange(0, stIpos);
                    stIpos = 0;
                }

                // Drops keys from endIpos on. With cached keys {1,2,3,10,11}, incoming rows 4 and
                // 5 and a limit of 5, keys 10 and 11 go.
                if (endIpos == towRemove.Count || (towRemove.Count > 0 && endIpos < towRemove.Count && towRemove[endIpos] > indexOfSection + countOfSection))
                {
                    if (endIpos != towRemove.Count)
                    {
                        for (int ix = endIpos; ix < towRemove.Count; ++ix)
                        {
                            rowCache.Remove(towRemove[ix]);
                        }
                    }
                    towRemove.RemoveRange(endIpos, towRemove.Count - endIpos);
                    endIpos = towRemove.Count;
                }

                // Whole runs are dropped above, so more than numNeed rows can be removed, and
                // numNeed can go negative.
                numNeed -= originCount - rowCache.Count;

                if (numNeed > 0)
                {
                    // Any remaining need is then taken one row at a time from the low end of the
                    // kept run, using only keys below rowIndex.
                    while ((stIpos < towRemove.Count && towRemove[stIpos] < indexOfSection) && numNeed > 0)
                    {
                        --numNeed;
                        ++stIpos;
                    }

                    for (int ix = 0; ix < stIpos; ++ix)
                    {
                        rowCache.Remove(towRemove[ix]);
                    }

                    towRemove.RemoveRange(0, stIpos);

                    if (numNeed > 0)
                    {
                        // After that, rows are taken from the high end of the kept run, moving
                        // back from its last key while the keys are above rowIndex.
                        endIpos -= 1;
                        while ((endIpos < towRemove.Count && towRemove[endIpos] > indexOfSection && endIpos != 0) && numNeed > 0)
                        {
                            --numNeed;
                            --endIpos;
                        }
                        endIpos++;
                        for (int ix = endIpos; ix < towRemove.Count; ++ix)
                        {
                            rowCache.Remove(towRemove[ix]);
                        }
                        if (towRemove.Count - endIpos > 0)
                        {
                            towRemove.RemoveRange(endIpos, towRemove.Count - endIpos);
                        }
                    }
                }
            }
        }
    }
}

/*
 * One page of results plus the count of all matching rows, with the index and size that were asked
 * for. All are set once in the constructor and are read-only after.
 */
using System.Collections.Generic;

namespace Galvelin.CommonModel
{
    public class PagedList<T>
    {
        public PagedList(List<T> items, int totalCount, int pageIndex, int pageSize)
        {
            this.Items = items;
            this.TotalCount = totalCount;
            this.PageIndex = pageIndex;
            this.PageSize = pageSize;
        }
        public List<T> Items { get; }
        public int TotalCount { get; }
        public int PageIndex { get; }
        public int PageSize { get; }
    }
}

/*
 * Request for one page of a caller's SELECT: an extra condition, a search string tried as equal,
 * like or in-list against the named columns, a sort column, and a page index counting from 1.
 */
using System.Collections.Generic;

namespace Galvelin.CommonModel
{
    public class PagedListQueryModel
    {
        public string Select { get; set; }
        public string WhereCondition { get; set; }
        public string SearchString { get; set; }
        public List<string> SearchEqualsColumnNames { get; set; }
        public List<string> SearchLikeColumnNames { get; set; }
        public List<string> SearchInColumnNames { get; set; }
        public string OrderByFieldName { get; set; }
        public int PageIndex { get; set; }
        public int PageSize { get; set; }
    }
}

/*
 * Search request on a caller's query: a condition, one column, an operator (none means like), the
 * search text and a sort column.
 */
namespace Galvelin.CommonModel
{
    public class SearchPostModel
    {
        public string Query { get; set; }
        public string WhereCondition { get; set; }
        public string SearchString { get; set; }
        public string SearchColumnName { get; set; }
        public string SearchOperator { get; set; }
        public string OrderByFieldName { get; set; }
    }
}

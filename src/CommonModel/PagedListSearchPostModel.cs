/*
 * Adds a page index and size to the search request.
 */
namespace Galvelin.CommonModel
{
    public class PagedListSearchPostModel : SearchPostModel
    {
        public int PageIndex { get; set; }
        public int PageSize { get; set; }
    }
}

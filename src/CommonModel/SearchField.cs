/*
 * A column and the operator (=, in or like) to search it with.
 */
namespace Galvelin.CommonModel
{
    public class SearchField
    {
        public string FieldName { get; set; }
        public string SearchOperator { get; set; }
    }
}

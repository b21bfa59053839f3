/*
 * Adds a nullable parent key to a key and value pair.
 */
namespace Galvelin.CommonModel
{
    public class IdnValueParentPair : IdnValuePair
    {
        public int? ParentID { get; set; }
    }
}

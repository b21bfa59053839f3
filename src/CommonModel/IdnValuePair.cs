/*
 * Holds a row's key and one chosen column's value.
 */
namespace Galvelin.CommonModel
{
    public class IdnValuePair
    {
        public int ID { get; set; }
        public string Value { get; set; }
    }
}

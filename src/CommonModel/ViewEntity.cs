/*
 * Empty root of the entity types, below BaseEntity.
 */
namespace Galvelin.CommonModel
{
    public abstract class ViewEntity
    {
    }
}

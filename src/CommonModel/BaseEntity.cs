/*
 * Empty base between ViewEntity and the entities DbContext saves.
 */
namespace Galvelin.CommonModel
{
    public abstract class BaseEntity : ViewEntity
    {
    }
}

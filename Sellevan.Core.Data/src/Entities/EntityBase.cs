/*
 * Integer Id for entities; the generic subclass hides it with T.
 */
namespace Sellevan.Core.Data.Entities
{
    public abstract class EntityBase
    {
        public int Id { get; set; }
    }

    public abstract class EntityBase<T> : EntityBase
    {
        public new T Id { get; set; }
    }
}

/*
 * Row shape for products; ProductId is a string, unlike inherited Id.
 */
using System.ComponentModel.DataAnnotations.Schema;

namespace Sellevan.Core.Data.Entities
{
    [Table("products")]
    public class Product : EntityBase
    {
        public string ProductId { get; set; }
    }
}

/*
 * Row shape for the locations table; LocationId is a column separate from the inherited Id.
 */
using System.ComponentModel.DataAnnotations.Schema;

namespace Sellevan.Core.Data.Entities
{
    [Table("locations")]
    public class Location : EntityBase
    {
        public int LocationId { get; set; }
        public string LocationName { get; set; }
        public int LocationParentId { get; set; }
    }
}

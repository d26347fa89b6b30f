/*
 * Row shape for sipgroups; Extensions is a single string column, not a collection.
 */
using System.ComponentModel.DataAnnotations.Schema;

namespace Sellevan.Core.Data.Entities
{
    [Table("sipgroups")]
    public class SipGroup : EntityBase
    {
        public string Name { get; set; }
        public string Extensions { get; set; }
    }
}

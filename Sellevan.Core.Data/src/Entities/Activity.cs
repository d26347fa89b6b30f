/*
 * Row shape for the activities table; ProductId and DriverId are plain integers here, with no
 * navigation properties or foreign key attributes declared on them.
 */
using System;
using System.ComponentModel.DataAnnotations.Schema;

namespace Sellevan.Core.Data.Entities
{
    [Table("activities")]
    public class Activity : EntityBase
    {
        public DateTime ActivityTime { get; set; }
        public int ActivityType { get; set; }
        public int ProductId { get; set; }
        public string ActivityName { get; set; }
        public string ActivityIcon { get; set; }
        public string ActivityCallbackUrl { get; set; }
        public int DriverId { get; set; }
    }
}

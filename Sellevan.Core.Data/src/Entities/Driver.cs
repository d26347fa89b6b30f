/*
 * Row shape for the drivers table, carrying licence details, room and driver names, an active flag
 * and an integer LicenceType that this class leaves unconstrained.
 */
using System.ComponentModel.DataAnnotations.Schema;

namespace Sellevan.Core.Data.Entities
{
    [Table("drivers")]
    public class Driver : EntityBase
    {
        public string InstanceId { get; set; }
        public int ProductId { get; set; }
        public string LicenceKey { get; set; }
        public string LicenceEndpoint { get; set; }
        public string RoomName { get; set; }
        public string DriverName { get; set; }
        public bool IsActive { get; set; }
        public int LicenceType { get; set; }
    }
}

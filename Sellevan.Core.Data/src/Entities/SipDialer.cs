/*
 * Row shape for the Sipdialer table; LastSeen is stored as a string, not a DateTime.
 */
using System.ComponentModel.DataAnnotations.Schema;

namespace Sellevan.Core.Data.Entities
{
    [Table("Sipdialer")]
    public class SipDialer : EntityBase
    {
        public string InstanceId { get; set; }
        public string Name { get; set; }
        public string LastSeen { get; set; }
        public string Room { get; set; }
        public int RoomId { get; set; }
    }
}

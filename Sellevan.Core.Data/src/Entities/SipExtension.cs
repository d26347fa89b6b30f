/*
 * Row shape for the sipextensions table, holding an address, claim state, room link, capability
 * flags and dialing details for one extension, each column a plain property alongside the
 * inherited integer Id.
 */
using System.ComponentModel.DataAnnotations.Schema;

namespace Sellevan.Core.Data.Entities
{
    [Table("sipextensions")]
    public class SipExtension : EntityBase
    {
        public string Address { get; set; }
        public bool IsClaimed { get; set; }
        public string Name { get; set; }
        public string UidClaim { get; set; }
        public int RoomId { get; set; }
        public bool IsCrestronExtension { get; set; }
        public bool SupportsAutoAnswer { get; set; }
        public string Tsid { get; set; }
        public string Model { get; set; }
        public string Mac { get; set; }
        public bool SupportsPaging { get; set; }
        public string DialerName { get; set; }
        public string DialString { get; set; }
    }
}

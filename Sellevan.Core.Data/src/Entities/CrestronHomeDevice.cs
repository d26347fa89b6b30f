/*
 * Row shape for the table named by the Table attribute, with a string InstanceId alongside integer
 * CrestronId and RoomId columns and Id from EntityBase.
 */
using System.ComponentModel.DataAnnotations.Schema;

namespace Sellevan.Core.Data.Entities
{
    [Table("CrestronHomeDevices")]
    public class CrestronHomeDevice : EntityBase
    {
        public string InstanceId { get; set; }
        public int CrestronId { get; set; }
        public string Name { get; set; }
        public string Make { get; set; }
        public string Model { get; set; }
        public int RoomId { get; set; }
        public string IpAddress { get; set; }
    }
}

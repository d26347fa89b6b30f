/*
 * Row shape for the actions table, named through the Table attribute, with Id inherited from
 * EntityBase and every other column held as a plain property.
 */
using System.ComponentModel.DataAnnotations.Schema;

namespace Sellevan.Core.Data.Entities
{
    [Table("actions")]
    public class Action : EntityBase
    {
        public string PublisherGuid { get; set; }
        public string Description { get; set; }
        public string Image { get; set; }
        public string BrokerActionUri { get; set; }
        public string PublisherActionUri { get; set; }
        public string PublisherStatusUri { get; set; }
        public bool EventMissing { get; set; }
    }
}

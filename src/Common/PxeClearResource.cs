/*
 * Data holder pairing a resource ID with the time stored in When.
 */
using System;

namespace RennoVan.Common
{
    public class PxeClearResource
    {
        public string ResourceId { get; set; }
        public DateTime When { get; set; }
    }
}

/*
 * Audit fields for a row: who added and last edited it, when, and a soft-delete flag.
 */
using System;

namespace Galvelin.CommonModel
{
    public abstract class AuditableBaseEntity : BaseEntity
    {
        public int? AddedBy { get; set; }
        public DateTime? AddedOn { get; set; }
        public int? EditedBy { get; set; }
        public DateTime? EditedOn { get; set; }
        public bool IsDeleted { get; set; }
    }
}

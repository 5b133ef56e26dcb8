namespace Lib.Model
{
    using System;
    using System.ComponentModel.DataAnnotations;

    /// <summary>
    /// One audit row, written by BlogContext in the same save as the change it describes.
    /// </summary>
    public class Audit
    {
        [Key]
        public Guid Id { get; set; }

        public DateTime AuditDateInUTC { get; set; }

        public AuditState AuditState { get; set; }

        public string TableName { get; set; }

        public string RecordID { get; set; }

        public string ColumnName { get; set; }

        public string OriginalValue { get; set; }

        public string NewValue { get; set; }
    }
}

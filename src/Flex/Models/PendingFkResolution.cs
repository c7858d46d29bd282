/*
 * Records a foreign key that could not yet be resolved during sync: the row by table and sync id,
 * its FK column, and the target table and sync id it waits for, with attempt count and timing.
 */
using Flex.Models;
using System;
using System.ComponentModel.DataAnnotations;

namespace Flex.Models
{
    public class PendingFkResolution
    {
        public int Id { get; set; }
        public string TableName { get; set; } = string.Empty;
        public string RowSyncId { get; set; } = string.Empty;
        public string FkColumn { get; set; } = string.Empty;
        public string TargetTable { get; set; } = string.Empty;
        public string TargetSyncId { get; set; } = string.Empty;
        public int Attempts { get; set; }
        public DateTime FirstSeenUtc { get; set; }
        public DateTime LastTryUtc { get; set; }
    }
}

using System;
using System.Collections.Generic;
using Flex.Models;

namespace Flex.ViewModels.Jobs
{
    /// <summary>
    /// Request body for creating a job, with its material items, labor items, custom charges and totals.
    /// </summary>
    public class CreateJobRequest
    {
        public string? JobNumber { get; set; }
        public JobStatus Status { get; set; }
        public int? JobStatusDefinitionId { get; set; }
        public int CustomerId { get; set; }
        public int? CustomerAddressId { get; set; }
        /// <summary>
        /// Defaults to "Installation" when the payload omits it. It is matched by name here, not by
        /// id.
        /// </summary>
        public string JobType { get; set; } = "Installation";
        public string? Description { get; set; }
        public string? Notes { get; set; }
        public int? EstimateChecklistTemplateId { get; set; }
        public DateTime? ScheduledDate { get; set; }
        public int? ScheduledDurationMinutes { get; set; }

        /// <summary>
        /// These totals are taken from the caller as sent. Nothing in this type derives them from
        /// the item, labor or charge lists or checks them against those lists.
        /// </summary>
        public decimal TotalMaterialCost { get; set; }
        public decimal TotalLaborCost { get; set; }
        public decimal TotalMaterialPrice { get; set; }
        public decimal TotalLaborPrice { get; set; }
        public decimal TotalCustomCharges { get; set; }

        /// <summary>
        /// When omitted, these lists start empty rather than null, so a job with no lines still
        /// enumerates safely.
        /// </summary>
        public List<CreateJobItemRequest> Items { get; set; } = new();
        public List<CreateJobLaborRequest> LaborItems { get; set; } = new();
        public List<CreateJobCustomChargeRequest> CustomCharges { get; set; } = new();

        /// <summary>
        /// When <c>true</c>, the job is created as a draft.
        /// </summary>
        public bool IsDraft { get; set; }

        /// <summary>
        /// When <c>true</c>, the job is published as soon as it is created.
        /// </summary>
        public bool PublishImmediately { get; set; }

        /// <summary>Which caller-surface produced this Job.</summary>
        public JobCreationOrigin CreatedAs { get; set; }
    }

    public class CreateJobItemRequest
    {
        public int ItemTemplateId { get; set; }
        /// <summary>
        /// Whole units only, since the type is int.
        /// </summary>
        public int Quantity { get; set; }
        public decimal UnitCost { get; set; }
        public decimal UnitPrice { get; set; }
        public decimal DiscountPercent { get; set; }
        public string? Notes { get; set; }
    }

    public class CreateJobLaborRequest
    {
        public string Description { get; set; }
        public int? TaskTemplateId { get; set; }
        public int? LaborRateId { get; set; }
        public decimal EstimatedHours { get; set; }
        public decimal CustomerRate { get; set; }
        public decimal EmployeeCost { get; set; }
        /// <summary>Per-segment burden ratio; 1.0 = no burden.</summary>
        public decimal OverheadFactor { get; set; }
        public string? Notes { get; set; }
    }

    public class CreateJobCustomChargeRequest
    {
        public string Name { get; set; }
        public string? Description { get; set; }
        public decimal Price { get; set; }
        public decimal Cost { get; set; }
    }
}

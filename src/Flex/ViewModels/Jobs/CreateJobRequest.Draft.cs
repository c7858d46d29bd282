/*
 * Request payload for creating a job. It carries a draft flag, status, customer and address,
 * scheduling, three precomputed total fields and three lists of line items: materials, labor and
 * custom charges. The totals are sent alongside the lists, and nothing in these types computes or
 * checks them against the items.
 */
using Flex.Models;

namespace Flex.ViewModels.Jobs
{
    /// <summary>
    /// Request payload for creating a Job, with its line items.
    /// </summary>
    public class CreateJobRequest
    {
        /// <summary>When true, the job is saved as Draft.</summary>
        public bool IsDraft { get; set; }

        public string? JobNumber { get; set; }

        /// <summary>
        /// The enum status and the nullable JobStatusDefinitionId are both carried; this type does
        /// not choose between them.
        /// </summary>
        public JobStatus Status { get; set; }

        /// <summary>
        /// Preferred status FK.
        /// </summary>
        public int? JobStatusDefinitionId { get; set; }

        public int CustomerId { get; set; }

        /// <summary>Customer service location chosen for install/service visits.</summary>
        public int? CustomerAddressId { get; set; }

        /// <summary>
        /// Defaults to "Installation" when the payload leaves it out.
        /// </summary>
        public string JobType { get; set; } = "Installation";

        public string? Description { get; set; }
        public string? Notes { get; set; }
        public int? EstimateChecklistTemplateId { get; set; }
        public DateTime? ScheduledDate { get; set; }

        /// <summary>Pre-calculated totals from the client-side item composition state.</summary>
        public decimal TotalMaterialCost { get; set; }
        public decimal TotalLaborCost { get; set; }
        public decimal TotalMaterialPrice { get; set; }
        public decimal TotalLaborPrice { get; set; }
        public decimal TotalCustomCharges { get; set; }

        /// <summary>
        /// The three lists default to empty, so a request with no items binds to empty lists rather
        /// than null.
        /// </summary>
        public List<CreateJobItemRequest> Items { get; set; } = new();
        public List<CreateJobLaborRequest> LaborItems { get; set; } = new();
        public List<CreateJobCustomChargeRequest> CustomCharges { get; set; } = new();
    }

    public class CreateJobItemRequest
    {
        public int ItemTemplateId { get; set; }
        /// <summary>
        /// Quantity is a whole number, and neither it nor DiscountPercent has a range limit, so
        /// this type accepts zero or negative values.
        /// </summary>
        public int Quantity { get; set; }
        public decimal UnitCost { get; set; }
        public decimal UnitPrice { get; set; }
        public decimal DiscountPercent { get; set; }
        public string? Notes { get; set; }
    }

    public class CreateJobLaborRequest
    {
        public string? Description { get; set; }
        public int? TaskTemplateId { get; set; }
        public int? LaborRateId { get; set; }
        /// <summary>
        /// Hours, customer rate, employee cost and overhead factor are independent inputs; no line
        /// amount is calculated here.
        /// </summary>
        public decimal EstimatedHours { get; set; }
        public decimal CustomerRate { get; set; }
        public decimal EmployeeCost { get; set; }
        public decimal OverheadFactor { get; set; }
        public string? Notes { get; set; }
    }

    public class CreateJobCustomChargeRequest
    {
        public string? Name { get; set; }
        public string? Description { get; set; }
        /// <summary>
        /// Carries both the price charged and the cost of each custom charge.
        /// </summary>
        public decimal Price { get; set; }
        public decimal Cost { get; set; }
    }
}

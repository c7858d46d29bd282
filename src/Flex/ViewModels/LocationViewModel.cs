/*
 * Location form and display models. LocationViewModel carries the editable fields with validation,
 * plus names, full path, child locations, item count, timestamps and a job link for display.
 * LocationBasicViewModel is the slimmer row used for each child location.
 */
using System.ComponentModel.DataAnnotations;
using Flex.Models;

namespace Flex.ViewModels
{
    public class LocationViewModel
    {
        /// <summary>
        /// Nullable, so the same model can hold a location that has no Id.
        /// </summary>
        public int? Id { get; set; }

        [Required]
        [StringLength(100)]
        [Display(Name = "Location Name")]
        public string Name { get; set; } = null!;

        [StringLength(200)]
        [Display(Name = "Address")]
        public string? Address { get; set; }
        
        [Required]
        [Display(Name = "Location Type")]
        public int LocationTypeId { get; set; }
        
        public string? LocationTypeName { get; set; }
        
        public bool IsTransportVehicle { get; set; }

        [Display(Name = "Parent Location")]
        public int? ParentLocationId { get; set; }
        
        public string? ParentLocationName { get; set; }
        
        [Display(Name = "Full Path")]
        public string? FullPath { get; set; }
        
        /// <summary>
        /// Nullable with no initializer, so it stays null unless a caller fills it.
        /// </summary>
        public List<LocationBasicViewModel>? ChildLocations { get; set; }

        [Required]
        public int OrganizationId { get; set; }

        public string? OrganizationName { get; set; }

        /// <summary>
        /// An enum property defaults to the value whose underlying number is zero until it is
        /// bound.
        /// </summary>
        [Required]
        [Display(Name = "Status")]
        public LocationStatus Status { get; set; }

        /// <summary>
        /// Nullable here but a plain int on LocationBasicViewModel, so only this model can carry
        /// "no count".
        /// </summary>
        public int? ItemCount { get; set; }
        
        [Display(Name = "Created")]
        public DateTime CreatedAt { get; set; }

            

        [Display(Name = "Last Updated")]
        public DateTime? UpdatedAt { get; set; }
        
        // Job assignment fields for managed locations
        public int? JobId { get; set; }
        
        /// <summary>
        /// Formatted job number for display (e.g., "25JOB006")
        /// </summary>
        public string? JobNumber { get; set; }
        
    }

    /// <summary>
    /// Simplified location view model for child locations and hierarchies
    /// </summary>
    public class LocationBasicViewModel
    {
        public int Id { get; set; }
        public string? Name { get; set; }
        public string? LocationTypeName { get; set; }
        public int ItemCount { get; set; }
        public string? FullPath { get; set; }
    }
}

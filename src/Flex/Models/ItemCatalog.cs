/*
 * Describes a catalog item that belongs to an organization and may sit in a category. The item
 * owns a list of named properties, and each property can hold a list of calculations. Both
 * constructors start their collections as empty lists, so callers can add to them without a null
 * check.
 */
using System.ComponentModel.DataAnnotations;

namespace Flex.Models
{
    public class ItemCatalog
    {
        public int Id { get; set; }

        [Required]
        [StringLength(100)]
        [Display(Name = "Item Name")]
        public string Name { get; set; }

        [Display(Name = "Description")]
        public string? Description { get; set; }

        [Display(Name = "Barcode")]
        public string? Barcode { get; set; }

        public int? CategoryId { get; set; }
        public virtual ItemCategory? Category { get; set; }

        public int OrganizationId { get; set; }
        public virtual Organization Organization { get; set; }

        public virtual ICollection<ItemCatalogProperty> Properties { get; set; }

        public DateTime CreatedAt { get; set; }
        public DateTime? UpdatedAt { get; set; }

        [Timestamp]
        public byte[] RowVersion { get; set; }

        /// <summary>
        /// RowVersion starts here as an eight-byte array, whereas ItemCatalogProperty's constructor
        /// leaves its own RowVersion unset.
        /// </summary>
        public ItemCatalog()
        {
            Properties = new List<ItemCatalogProperty>();
            RowVersion = new byte[8];
        }
    }

    public class ItemCatalogProperty
    {
        public int Id { get; set; }

        /// <summary>
        /// Links the property to its owning item by key, alongside the ItemCatalog navigation.
        /// </summary>
        public int ItemCatalogId { get; set; }
        public virtual ItemCatalog ItemCatalog { get; set; }

        [Required]
        [StringLength(100)]
        public string PropertyName { get; set; }

        /// <summary>
        /// The value is free text and may be null even though PropertyName is required.
        /// </summary>
        public string? PropertyValue { get; set; }

        // Navigation property for calculations
        public virtual ICollection<PropertyCalculation> Calculations { get; set; }

        [Timestamp]
        public byte[] RowVersion { get; set; }

        public ItemCatalogProperty()
        {
            Calculations = new List<PropertyCalculation>();
        }
    }
}
